using System.Collections.Generic;

namespace BradaRio.Shared.Api.Models
{
    public class DraftingDataDto
    {
        public IEnumerable<DraftingDataAreaDto> Areas { get; set; }
        public IEnumerable<DraftingDataTimeDto> Times { get; set; }

        public class DraftingDataAreaDto
        {
            public long Id { get; set; }
            public string Name { get; set; }
            public IEnumerable<DraftingDataAreaScheduleDto> Schedules { get; set; }
        }

        public class DraftingDataAreaScheduleDto
        {
            public long Id { get; set; }
            public IEnumerable<DraftingDataAreaScheduleTimeDto> Times { get; set; }
        }

        public class DraftingDataAreaScheduleTimeDto
        {
            public long Id { get; set; }
            public DraftingDataAreaScheduleTimesDaysEnabledDto DaysEnabled { get; set; }
        }

        public class DraftingDataAreaScheduleTimesDaysEnabledDto
        {
            /// <summary>
            /// Nullable for each day, so a missing day stays distinct from an explicit false.
            /// </summary>
            public bool? Sunday { get; set; }
            public bool? Monday { get; set; }
            public bool? Tuesday { get; set; }
            public bool? Wednesday { get; set; }
            public bool? Thursday { get; set; }
            public bool? Friday { get; set; }
            public bool? Saturday { get; set; }
        }

        public class DraftingDataTimeDto
        {
            public long Id { get; set; }
            public string Name { get; set; }
            public DraftingDataTimeTimeDto Times { get; set; }
        }

        public class DraftingDataTimeTimeDto
        {
            /// <summary>
            /// Each day's period may be null.
            /// </summary>
            public DraftingDataTimeTimePeriodDto Sunday { get; set; }
            public DraftingDataTimeTimePeriodDto Monday { get; set; }
            public DraftingDataTimeTimePeriodDto Tuesday { get; set; }
            public DraftingDataTimeTimePeriodDto Wednesday { get; set; }
            public DraftingDataTimeTimePeriodDto Thursday { get; set; }
            public DraftingDataTimeTimePeriodDto Friday { get; set; }
            public DraftingDataTimeTimePeriodDto Saturday { get; set; }
        }

        public class DraftingDataTimeTimePeriodDto
        {
            /// <summary>
            /// Start and Duration are kept as raw strings; their parsing and format are left to the
            /// consumer.
            /// </summary>
            public string Start { get; set; }
            public string Duration { get; set; }
        }
    }
}
