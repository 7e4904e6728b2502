/*
 * Export configuration with a fixed type name and a single Left direction, with once-per-alert
 * disabled by default.
 */
using System;
using System.Collections.Generic;

namespace DraftingService.Shared.Export {

    public class DeLavalDSGExportConfiguration : IExportConfiguration<BaseExportDirectionConfiguration> {

        public string ExportType => "DeLavalDSGExport";
        public bool OncePerAlertEnabled { get; set; } = false;

        public Guid Id { get; set; } = Guid.NewGuid();
        
        public BaseExportDirectionConfiguration Left { get; set; } = new BaseExportDirectionConfiguration();
        /// <summary>
        /// Wraps Left in a new one-element array on every read, so adding to this list throws
        /// NotSupportedException.
        /// </summary>
        IList<BaseExportDirectionConfiguration> IExportConfiguration<BaseExportDirectionConfiguration>.Directions => new[] { Left };
    }

}
