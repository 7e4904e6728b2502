/*
 * Base-class configuration that adds a settable export folder and stamps its type name in the
 * constructor.
 */
namespace DraftingService.Shared.Export {
    public class DummyExportConfiguration : BaseExportConfiguration<BaseExportDirectionConfiguration> {

        public string ExportFolder { get; set; } = "C:\\BradaRioExport";

        public DummyExportConfiguration() : base() {
            ExportType = "DummyExport";
        }
    }
}
