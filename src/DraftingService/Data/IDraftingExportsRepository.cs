/*
 * Storage contract for export configurations: read them all, save one, or delete one, each
 * operation taking the configuration object.
 */
using DraftingService.Shared.Export;
using System.Collections.Generic;

namespace DraftingService.Data
{
    public interface IDraftingExportsRepository
    {
        IEnumerable<IExportConfiguration> GetConfigurations();

        void SaveConfiguration(IExportConfiguration configuration);

        void DeleteConfiguration(IExportConfiguration configuration);
    }
}
