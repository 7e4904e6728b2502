namespace DraftingService.Models
{
    /// <summary>
    /// Module Id and Name as the update API returns them.
    /// </summary>
    public class FarmNetworkModuleDto
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
