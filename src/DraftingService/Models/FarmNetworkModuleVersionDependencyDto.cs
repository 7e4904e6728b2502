using NuGet.Versioning;

namespace DraftingService.Models
{
    /// <summary>
    /// Dependency on another module. Any version inside the VersionRange satisfies it; the range is
    /// parsed by VersionRangeConverter.
    /// </summary>
    public class FarmNetworkModuleVersionDependencyDto
    {
        public long ModuleId { get; set; }
        public VersionRange Version { get; set; }
    }
}
