using System.Collections.Generic;
using NuGet.Versioning;

namespace DraftingService.Models
{
    /// <summary>
    /// One version of a module, with its download location, MD5 checksum and the module ranges it
    /// depends on.
    /// </summary>
    public class FarmNetworkModuleVersionDto
    {
        public long ModuleId { get; set; }
        public NuGetVersion Version { get; set; }
        public string DownloadUrl { get; set; }
        public string Md5Checksum { get; set; }
        public IEnumerable<FarmNetworkModuleVersionDependencyDto> Dependencies { get; set; }
    }
}
