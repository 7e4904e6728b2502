/*
 * Names a drafting time; its id stays null until assigned.
 */
namespace DraftingService.Shared.Models
{
    public class DraftingTimeDto
    {
        public string Name { get; set; }
        public long? Id { get; set; } = null;
    }
}
