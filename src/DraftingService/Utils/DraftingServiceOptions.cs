using System;

namespace DraftingService.Utils
{
    /// <summary>
    /// Nothing here supplies defaults: an unset interval stays TimeSpan.Zero and an unset path
    /// stays null.
    /// </summary>
    public class DraftingServiceOptions
    {
        public string ApiBaseAddress { get; set; }
        public TimeSpan DataRefreshInterval { get; set; }
        public TimeSpan RefreshInterval { get; set; }
        public TimeSpan ExportStartOffset { get; set; }
        public TimeSpan CooldownInterval { get; set; }
        public TimeSpan SoftwareUpdateCheckInterval { get; set; }
        public TimeSpan SoftwareUpdateCheckIntervalAfterSuccess { get; set; }
        public string UpdaterFileLocation { get; set; }
        public string LogFileLocation { get; set; }
    }
}
