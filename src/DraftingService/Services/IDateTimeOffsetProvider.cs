/*
 * Supplies the current local and UTC time as injectable properties.
 */
using System;

namespace DraftingService.Services {
    public interface IDateTimeOffsetProvider {
        public DateTimeOffset Now { get; }
        public DateTimeOffset UtcNow { get; }
    }
}
