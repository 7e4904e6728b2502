/*
 * Contract for a direction's settings: a read-only, optional area id.
 */
namespace DraftingService.Shared.Export {

    public interface IExportDirectionConfiguration {

        long? AreaId { get; }
    }
}
