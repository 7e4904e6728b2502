/*
 * Shared ODonnel/Mistro configuration whose constructor stamps the type name MistroExport.
 */
namespace DraftingService.Shared.Export {

    public class MistroExportConfiguration : ODonnelAndMistroBaseExportConfiguration {

        public MistroExportConfiguration() : base() {
            ExportType = "MistroExport";
        }
    }
}
