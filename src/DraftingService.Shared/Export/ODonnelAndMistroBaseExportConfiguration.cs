/*
 * Abstract base for two export types sharing an export folder, a Left direction and a separate
 * list of areas. Subclasses only set ExportType, which stays publicly settable afterwards.
 */
using System;
using System.Collections.Generic;

namespace DraftingService.Shared.Export {

    public abstract class ODonnelAndMistroBaseExportConfiguration : IExportConfiguration<BaseExportDirectionConfiguration> {

        public string ExportType { get; set; }
        /// <summary>
        /// No initializer, so this is false unless set.
        /// </summary>
        public bool OncePerAlertEnabled { get; set; }
        /// <summary>
        /// Only Left is reported here, in a fresh array per read; ListedAreas is not part of this
        /// view.
        /// </summary>
        IList<BaseExportDirectionConfiguration> IExportConfiguration<BaseExportDirectionConfiguration>.Directions => new[] { Left };
        public Guid Id { get; set; } = Guid.NewGuid();
        
        public string ExportFolder { get; set; } = "C:\\BradaRioExport";
        public List<BaseExportDirectionConfiguration> ListedAreas { get; set; } = new List<BaseExportDirectionConfiguration>();
        public BaseExportDirectionConfiguration Left { get; set; } = new BaseExportDirectionConfiguration();

    }


}
