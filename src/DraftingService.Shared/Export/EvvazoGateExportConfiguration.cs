/*
 * Export configuration built around a single Right direction plus an IP address string. Directions
 * and OncePerAlertEnabled are exposed only through explicit interface members, and the flag always
 * reads false.
 */
using System;
using System.Collections.Generic;

namespace DraftingService.Shared.Export {

    public class EvvazoGateExportConfiguration : IExportConfiguration<BaseExportDirectionConfiguration> {

        public string ExportType => "EvvazoGateExport";
        /// <summary>
        /// Rebuilt from Right on every read, so replacing Right shows up here but adding items
        /// throws.
        /// </summary>
        IList<BaseExportDirectionConfiguration> IExportConfiguration<BaseExportDirectionConfiguration>.Directions => new[] { Right };
        bool IExportConfiguration<BaseExportDirectionConfiguration>.OncePerAlertEnabled => false;
        public Guid Id { get; set; } = Guid.NewGuid();
        public string IpAddress { get; set; } = "";

        public BaseExportDirectionConfiguration Right { get; set; } = new BaseExportDirectionConfiguration();

    }
}
