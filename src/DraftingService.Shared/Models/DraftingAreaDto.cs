/*
 * Names a drafting area; its id stays null until assigned.
 */
namespace DraftingService.Shared.Models
{
    public class DraftingAreaDto
    {
        public string Name { get; set; }
        public long? Id { get; set; } = null;
    }
}
