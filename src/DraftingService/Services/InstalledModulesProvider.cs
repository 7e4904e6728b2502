using NuGet.Versioning;
using System.Collections.Generic;

namespace DraftingService.Services {
    /// <summary>
    /// The running service itself is the one module installed here.
    /// </summary>
    public class InstalledModulesProvider : IInstalledModulesProvider {
        public IEnumerable<(string ModuleName, NuGetVersion ModuleVersion)> GetInstalledModules() {
            var version = typeof(InstalledModulesProvider).Assembly.GetName().Version;
            yield return ("DraftingService", new NuGetVersion(version.Major, version.Minor, version.Build, version.Revision));
        }
    }
}
