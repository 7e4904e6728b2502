using System;

namespace DraftingService.Services {
    /// <summary>
    /// Now carries the local offset and UtcNow a zero offset.
    /// </summary>
    public class DateTimeOffsetProvider : IDateTimeOffsetProvider {
        public DateTimeOffset Now => DateTimeOffset.Now;
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    }
}
