using System;

namespace BradaRio.Shared.Api.Models
{
    public class DraftingCommandDto
    {
        public long ScheduleId { get; set; }
        public string ScheduleName { get; set; }
        public long CowId { get; set; }
        /// <summary>
        /// CowAnimalNumber and AlertStart are nullable, so consumers must handle values that are
        /// absent.
        /// </summary>
        public int? CowAnimalNumber { get; set; }
        public DateTimeOffset? AlertStart { get; set; }
    }
}
