using System;

namespace BradaRio.Shared.Api.Models
{
    public class DraftingHistoryDto
    {
        /// <summary>
        /// Converted to UTC before sending; null when the stored record has no date.
        /// </summary>
        public DateTime? DraftedAt { get; set; }
        public long TimeId { get; set; }
        public long ScheduleId { get; set; }
        public long AreaId { get; set; }
        public long[] AnimalIds { get; set; }
    }
}
