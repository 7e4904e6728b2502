using NuGet.Versioning;
using System.Collections.Generic;

namespace DraftingService.Services {
    /// <summary>
    /// The running service itself is the one module installed here.
    /// </summary>
    public class InstalledModulesProvider : IInstalledModulesProvider {
        public IEnumerable<(string ModuleName, NuGetVersion ModuleVersion)> GetInstalledModules() {
            yield return ("DraftingService", new NuGetVersion(typeof(InstalledModulesProvider).Assembly.GetName().Version));
        }
    }
}
