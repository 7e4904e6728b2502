/*
 * Refit interface for the module update endpoints, all sending Api-Version 1. Three calls read the
 * module, module-version and installed-module lists, and a batch update posts and returns raw JSON
 * arrays.
 */
using Newtonsoft.Json.Linq;
using Refit;
using System.Collections.Generic;
using System.Threading.Tasks;
using DraftingService.Models;

namespace DraftingService.Utils {
    public interface IUpdateApiClient {
        [Get("/bradario/private/farmnetwork/modules")]
        [Headers("Api-Version: 1")]
        Task<IEnumerable<FarmNetworkModuleDto>> GetFarmNetworkModules();

        [Get("/bradario/private/farmnetwork/moduleversions")]
        [Headers("Api-Version: 1")]
        Task<IEnumerable<FarmNetworkModuleVersionDto>> GetFarmNetworkModuleVersions();

        [Get("/bradario/private/farmnetwork/installedmodules")]
        [Headers("Api-Version: 1")]
        Task<IEnumerable<FarmNetworkInstalledModuleDto>> GetFarmNetworkInstalledModules();

        /// <summary>
        /// Payload and reply stay untyped JArray, so this interface does not fix their shape.
        /// </summary>
        [Post("/bradario/private/farmnetwork/installedmodules/batchupdate")]
        [Headers("Api-Version: 1")]
        Task<JArray> PostBatchUpdate(JArray payload);
    }
}
