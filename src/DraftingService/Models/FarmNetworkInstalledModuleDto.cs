using NuGet.Versioning;

namespace DraftingService.Models
{
    /// <summary>
    /// Installed and target NuGetVersion per module, read through NuGetVersionConverter.
    /// </summary>
    public class FarmNetworkInstalledModuleDto
    {
        public long ModuleId { get; set; }
        public NuGetVersion CurrentVersion { get; set; }
        public NuGetVersion TargetVersion { get; set; }
    }
}
