/*
 * Legacy Protrack configuration whose constructor stamps the type name ProtrackG1Export.
 */
namespace DraftingService.Shared.Export {

    public class ProtrackG1ExportConfiguration : ProtrackLegacyBaseExportConfiguration {

        public ProtrackG1ExportConfiguration() : base() {
            ExportType = "ProtrackG1Export";
        }
    }
}
