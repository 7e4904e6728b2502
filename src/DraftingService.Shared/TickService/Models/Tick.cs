using System;

namespace DraftingService.Shared.TickService.Models
{
    public class Tick
    {
        public TimeSpan Uptime { get; set; }
    }

    public enum HubMetodNames
    {
        Tick
    }
}
