/*
 * Checks how an export works out its next export moment from drafting data. The expected moment is
 * the start of today's period for the schedule of the configured area, moved by ExportStartOffset,
 * and it is paired with the id of the matching time. When no period is left today the result is
 * null. An EvvazoGate export with no schedule instead yields MinValue and -1 at once. Each test
 * builds an export with a fixed clock, fixed data and options, then reads NextExportMoment once.
 */
using System;
using System.Reactive;
using BradaRio.Shared.Api.Models;
using DraftingService.Export;
using DraftingService.Services;
using DraftingService.Shared.Export;
using DraftingService.Utils;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;
using static BradaRio.Shared.Api.Models.DraftingDataDto;

namespace DraftingService.Tests
{
    public class NextExportMomentTests
    {
        // a Wednesday
        private static readonly DateTimeOffset Wednesday = new DateTimeOffset(2026, 12, 9, 0, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// Serves whatever DraftingDataDto is assigned; its change stream is null and sync is
        /// always reported as true.
        /// </summary>
        private class FixedDraftingData : IDraftingDataService
        {
            public DraftingDataDto DraftingData { get; set; }
            public IObservable<Unit> DraftingDataChanged => null;
            public bool SyncStatus => true;
        }

        /// <summary>
        /// Builds area 1 with one schedule time, id 100, enabled on Thursday and, by the flag, on
        /// Wednesday; time 100 defines only a Wednesday period. For example, start "08:00:00" with
        /// duration "02:00:00" spans 08:00 to 10:00.
        /// </summary>
        private static FixedDraftingData Data(bool wednesdayEnabled, string start, string duration)
        {
            return new FixedDraftingData
            {
                DraftingData = new DraftingDataDto
                {
                    Areas = new[]
                    {
                        new DraftingDataAreaDto
                        {
                            Id = 1, Name = "Left pen",
                            Schedules = new[] { new DraftingDataAreaScheduleDto { Id = 10, Times = new[] { new DraftingDataAreaScheduleTimeDto { Id = 100, DaysEnabled = new DraftingDataAreaScheduleTimesDaysEnabledDto { Wednesday = wednesdayEnabled, Thursday = true } } } } }
                        }
                    },
                    Times = new[] { new DraftingDataTimeDto { Id = 100, Name = "Morning", Times = new DraftingDataTimeTimeDto { Wednesday = new DraftingDataTimeTimePeriodDto { Start = start, Duration = duration } } } }
                }
            };
        }

        /// <summary>
        /// The export start offset varies per test, while the cooldown is held at five minutes.
        /// </summary>
        private static IOptions<DraftingServiceOptions> Options(TimeSpan exportStartOffset)
        {
            return Microsoft.Extensions.Options.Options.Create(new DraftingServiceOptions { ExportStartOffset = exportStartOffset, CooldownInterval = TimeSpan.FromMinutes(5) });
        }

        private static DummyExport Dummy(IDraftingDataService data, DateTimeOffset now, TimeSpan exportStartOffset)
        {
            // The single direction targets AreaId 1, which ties this export to the area built by
            // Data.
            return new DummyExport(data, new FixedClock(now), null, Options(exportStartOffset), null, NullLogger<DummyExport>.Instance)
            {
                Configuration = new DummyExportConfiguration { Directions = { new BaseExportDirectionConfiguration { AreaId = 1 } } }
            };
        }

        [Fact]
        public void Next_moment_is_the_start_of_todays_period_plus_the_export_start_offset()
        {
            // The clock reads 07:00 and the period starts at 08:00, so with a 10 minute offset the
            // moment is 08:10, paired with time id 100.
            var export = Dummy(Data(true, "08:00:00", "02:00:00"), Wednesday.AddHours(7), TimeSpan.FromMinutes(10));

            Assert.Equal((Wednesday.AddHours(8).AddMinutes(10), 100L), export.NextExportMoment);
        }

        [Theory]
        [InlineData(false, 7)] // the schedule is not enabled on this day
        [InlineData(true, 11)] // today's period has ended
        public void No_next_moment_without_a_period_left_today(bool wednesdayEnabled, int hour)
        {
            // At 07:00 with Wednesday disabled no period applies; at 11:00 the 08:00 to 10:00
            // period has already ended.
            var export = Dummy(Data(wednesdayEnabled, "08:00:00", "02:00:00"), Wednesday.AddHours(hour), TimeSpan.Zero);

            Assert.Null(export.NextExportMoment);
        }

        [Fact]
        public void EvvazoGate_without_a_schedule_exports_at_once()
        {
            // DraftingData is left unset and the configuration is default, so there is no schedule
            // to read a period from.
            var export = new EvvazoGateExport(new FixedDraftingData(), new FixedClock(Wednesday), null, Options(TimeSpan.Zero), null, null, NullLogger<EvvazoGateExport>.Instance)
            {
                Configuration = new EvvazoGateExportConfiguration()
            };

            Assert.Equal((DateTimeOffset.MinValue, -1L), export.NextExportMoment);
        }
    }
}
