/*
 * Export configuration with both Left and Right directions, an API endpoint for draft schedules,
 * and a collection of time entries. Each time entry pairs a time id with an optional milking
 * session. Once-per-alert starts disabled.
 */
using System;
using System.Collections.Generic;

namespace DraftingService.Shared.Export {

    public class ProtrackG3ExportConfiguration : IExportConfiguration<BaseExportDirectionConfiguration> {

        public string ExportType => "ProtrackG3Export";
        public bool OncePerAlertEnabled { get; set; } = false;
        /// <summary>
        /// Always yields two entries, Left first and Right second, in a new array on each read, so
        /// adding items throws.
        /// </summary>
        IList<BaseExportDirectionConfiguration> IExportConfiguration<BaseExportDirectionConfiguration>.Directions => new[] { Left, Right };
        public Guid Id { get; set; } = Guid.NewGuid();
        public string DraftScheduleApiEndpoint { get; set; } = "http://drafting.example/drafting/api/draftschedule/";

        public BaseExportDirectionConfiguration Left { get; set; } = new BaseExportDirectionConfiguration();
        public BaseExportDirectionConfiguration Right { get; set; } = new BaseExportDirectionConfiguration();

        /// <summary>
        /// Starts as an empty list rather than null, so callers can add entries straight away.
        /// </summary>
        public ICollection<ProtrackG3ExportTimeConfiguration> Times { get; set; } = new List<ProtrackG3ExportTimeConfiguration>();

    }

    public enum ProtrackG3MilkingSession {
        AM, PM, MD, Both
    }

    public class ProtrackG3ExportTimeConfiguration {
        public long TimeId { get; set; }
        /// <summary>
        /// Nullable, so a time entry may carry no milking session at all.
        /// </summary>
        public ProtrackG3MilkingSession? MilkingSession { get; set; }
    }
}
