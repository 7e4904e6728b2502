/*
 * Adds read-only access to the once-per-alert flag and to direction settings, typed by the
 * direction configuration class.
 */
using System.Collections.Generic;

namespace DraftingService.Shared.Export {

    public interface IExportConfiguration<TExportDirectionConfiguration> : IExportConfiguration
        where TExportDirectionConfiguration : IExportDirectionConfiguration {

        bool OncePerAlertEnabled { get; }
        IList<TExportDirectionConfiguration> Directions { get; }
    }
}
