/*
 * Legacy Protrack configuration whose constructor stamps the type name ProtrackG2Export.
 */
namespace DraftingService.Shared.Export {

    public class ProtrackG2ExportConfiguration : ProtrackLegacyBaseExportConfiguration {

        public ProtrackG2ExportConfiguration() : base() {
            ExportType = "ProtrackG2Export";
        }
    }
}
