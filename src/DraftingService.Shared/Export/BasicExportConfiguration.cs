/*
 * Mutable id-and-type export configuration with no directions; Id stays Guid.Empty until set.
 */
using System;

namespace DraftingService.Shared.Export {

    public class BasicExportConfiguration : IExportConfiguration {

        public Guid Id { get; set; }
        public string ExportType { get; set; }
    }

}
