/*
 * Generic base for export configurations whose directions form a freely editable list. Only
 * subclasses can set ExportType, each new instance gets a fresh Guid, and once-per-alert starts
 * enabled.
 */
using System;
using System.Collections.Generic;

namespace DraftingService.Shared.Export {

    public class BaseExportConfiguration
        <TExportDirectionConfiguration> : IExportConfiguration<TExportDirectionConfiguration>
        where TExportDirectionConfiguration : IExportDirectionConfiguration
        { 

        public string ExportType { get; protected set; }
        public Guid Id { get; set; } = Guid.NewGuid();
        public IList<TExportDirectionConfiguration> Directions { get; set; } = new List<TExportDirectionConfiguration>();
        public bool OncePerAlertEnabled { get; set; } = true;

        /// <summary>
        /// Returns the same list object as the public Directions property, so changes made through
        /// either view are shared.
        /// </summary>
        IList<TExportDirectionConfiguration> IExportConfiguration<TExportDirectionConfiguration>.Directions { get => Directions; }
    }

}
