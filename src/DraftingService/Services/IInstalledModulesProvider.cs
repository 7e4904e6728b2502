/*
 * Lists installed modules as pairs of name and NuGet semantic version.
 */
using NuGet.Versioning;
using System.Collections.Generic;

namespace DraftingService.Services {
    public interface IInstalledModulesProvider {
        IEnumerable<(string ModuleName, NuGetVersion ModuleVersion)> GetInstalledModules();
    }
}
