/*
 * Carries drafting totals and export timing as JSON; the JsonProperty names fix the wire format
 * independently of the C# property names.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DraftingService.Models
{
    public class MetricsDto
    {
        [JsonProperty("totalNrCowsDrafted")]
        public long TotalNrCowsDrafted { get; set; }

        [JsonProperty("totalNrAreas")]
        public long TotalNrAreas { get; set; }

        /// <summary>
        /// Json.NET writes the long keys as JSON property-name strings.
        /// </summary>
        [JsonProperty("cowsPerArea")]
        public Dictionary<long, long> CowsPerArea { get; set; }

        [JsonProperty("timestampOfExport")]
        public DateTimeOffset? TimestampOfExport { get; set; }

        [JsonProperty("timeIdOfSchedule")]
        public long TimeIdOfSchedule { get; set; }
    }
}
