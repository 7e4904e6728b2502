/*
 * Holds one export direction's area id, which stays null until assigned.
 */
namespace DraftingService.Shared.Export {

    public class BaseExportDirectionConfiguration : IExportDirectionConfiguration {

        public long? AreaId { get; set; } = null;
    }
}
