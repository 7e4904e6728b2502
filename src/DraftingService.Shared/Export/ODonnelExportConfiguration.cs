/*
 * Shared ODonnel/Mistro configuration whose constructor stamps the type name ODonnelExport.
 */
namespace DraftingService.Shared.Export {

    public class ODonnelExportConfiguration : ODonnelAndMistroBaseExportConfiguration {

        public ODonnelExportConfiguration() : base() {
            ExportType = "ODonnelExport";
        }
    }
}
