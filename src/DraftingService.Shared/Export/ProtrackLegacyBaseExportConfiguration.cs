/*
 * Abstract base for two legacy export types sharing an export folder and a single Left direction.
 * Subclasses set ExportType in their constructors, and once-per-alert starts disabled.
 */
using System;
using System.Collections.Generic;

namespace DraftingService.Shared.Export {

    public abstract class ProtrackLegacyBaseExportConfiguration : IExportConfiguration<BaseExportDirectionConfiguration> {

        public string ExportType { get ; set ; }
        public bool OncePerAlertEnabled { get; set; } = false;
        /// <summary>
        /// Wraps Left in a new one-element array on each read, so adding items throws.
        /// </summary>
        IList<BaseExportDirectionConfiguration> IExportConfiguration<BaseExportDirectionConfiguration>.Directions => new[] { Left };
        public Guid Id { get; set; } = Guid.NewGuid();

        public string ExportFolder { get; set; } = "C:\\BradaRioExport";
        public BaseExportDirectionConfiguration Left { get; set; } = new BaseExportDirectionConfiguration();
    }
}
