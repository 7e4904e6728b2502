/*
 * Base class for an export that works out which schedule times of its configured directions are
 * still ahead today, reports when the next export is due, and on Export fetches drafting commands
 * for every schedule whose start has passed and hands them, one direction at a time, to a
 * subclass. Directions are matched to areas of the shared drafting data by area id, then to the
 * areas' schedules and to the time periods enabled on the current weekday. Before sending,
 * commands already sent for the same alert, cow and direction are dropped, using a
 * per-configuration state stored in LiteDB that is trimmed to the last hour and updated after each
 * direction. Each export also writes history documents and publishes a metrics summary through the
 * mediator.
 */
using BradaRio.Shared.Api.Models;
using BradaRio.Shared.Commands;
using DraftingService.Commands;
using DraftingService.Data;
using DraftingService.Models;
using DraftingService.Services;
using DraftingService.Shared.Export;
using DraftingService.Utils;
using LiteDB;
using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static BradaRio.Shared.Api.Models.DraftingDataDto;

namespace DraftingService.Export
{
    /// <summary>
    /// Subclasses supply the transport in SendCommandsToDirection. NotifyDelete and the send loop
    /// in Export read Configuration.Id directly, so Configuration must be set before they run.
    /// </summary>
    public abstract class BaseExport<TExportConfiguration, TExportDirectionConfiguration> : IBaseExport
        where TExportConfiguration : IExportConfiguration<TExportDirectionConfiguration>
        where TExportDirectionConfiguration : IExportDirectionConfiguration
    {
        private readonly IDraftingDataService _draftingDataService;
        private readonly IDateTimeOffsetProvider _dateTimeOffsetProvider;
        private readonly ScopedMediatorProxy _scopedMediatorProxy;
        private readonly IOptions<DraftingServiceOptions> _options;
        private readonly IDatabase _database;
        private readonly ILogger<BaseExport<TExportConfiguration, TExportDirectionConfiguration>> _logger;

        protected BaseExport(
            IDraftingDataService draftingDataService,
            IDateTimeOffsetProvider dateTimeOffsetProvider,
            ScopedMediatorProxy scopedMediatorProxy,
            IOptions<DraftingServiceOptions> options,
            IDatabase database,
            ILogger<BaseExport<TExportConfiguration, TExportDirectionConfiguration>> logger
        )
        {
            _draftingDataService = draftingDataService;
            _dateTimeOffsetProvider = dateTimeOffsetProvider;
            _scopedMediatorProxy = scopedMediatorProxy;
            _options = options;
            _logger = logger;
            _database = database;
        }

        /// <summary>
        /// Called once per direction inside Export, between the Begin and End hooks, with the
        /// already deduplicated commands; the array can be empty. An exception stops the loop for
        /// the remaining directions and is passed to EndSendCommandsToDirection.
        /// </summary>
        protected abstract Task SendCommandsToDirection(
            long timeId,
            TExportDirectionConfiguration direction,
            ICollection<DraftingCommandDto> commands
        );

        /// <summary>
        /// Set by Export to the moment that export began, even when sending failed;
        /// NextExportMoment adds the cooldown to it.
        /// </summary>
        public DateTimeOffset? LastExportMoment { get; protected set; }

        /// <summary>
        /// Gets or sets the configuration of this export.
        /// </summary>
        IExportConfiguration IBaseExport.Configuration { get => Configuration; set => Configuration = (TExportConfiguration)value; }

        /// <summary>
        /// Gets or sets the configuration. Setter may be called multiple times.
        /// </summary>
        public TExportConfiguration Configuration { get; set; }

        /// <summary>
        /// One candidate export: a time of one schedule, reached through one direction, with its
        /// absolute window for today.
        /// </summary>
        private class CurrentExportData
        {
            public TExportDirectionConfiguration Direction { get; set; }

            public DraftingDataAreaScheduleDto Schedule { get; set; }

            public long TimeId { get; set; }

            public DateTimeOffset Start { get; set; }
            public DateTimeOffset End { get; set; }
        }

        /// <summary>
        /// Returns today's candidate windows whose End is still after now, earliest Start first.
        /// Times come from DaysEnabled of the schedule's time reference and from PeriodOn of the
        /// matching entry in DraftingData.Times; periods without a Start are dropped.
        /// </summary>
        private IOrderedEnumerable<CurrentExportData> CalculateExportsLeftForToday()
        {
            if (Configuration == null || _draftingDataService.DraftingData == null)
            {
                // Wrapped in OrderBy only so the empty result has the same ordered type as the
                // normal path.
                return Enumerable.Empty<CurrentExportData>().OrderBy(x => x.Start);
            }

            var nowLocal = _dateTimeOffsetProvider.Now;
            var dayOfWeek = nowLocal.DayOfWeek;
            // Midnight of the current day, keeping the offset of the provider's Now.
            var startOfDay = nowLocal.Add(-nowLocal.TimeOfDay);
            // Example: period Start "06:00", Duration "01:30" and an ExportStartOffset of 5
            // minutes give Start 06:05 and End 07:30; at 07:00 it is kept. Without a Duration, End
            // is the period start itself (06:00), so the entry disappears once now passes 06:00.
            // Start and Duration are parsed with TimeSpan.Parse, so a malformed string throws
            // here.
            return Configuration
                .Directions
                .Join(
                    _draftingDataService.DraftingData.Areas,
                    direction => direction.AreaId,
                    area => (long?)area.Id,
                    (direction, area) => (direction, area.Schedules))
                .SelectMany(
                    directionSchedules => directionSchedules.Schedules,
                    (directionSchedules, schedule) => (directionSchedules.direction, schedule)
                )
                .SelectMany(
                    directionSchedule => directionSchedule.schedule.Times,
                    (directionSchedule, timeRef) => (directionSchedule.direction, directionSchedule.schedule, timeRef))
                .Where(directionScheduleTimeRef => directionScheduleTimeRef.timeRef.DaysEnabled.IsEnabledOn(dayOfWeek))
                .Join(
                    _draftingDataService.DraftingData.Times,
                    directionScheduleTimeRef => directionScheduleTimeRef.timeRef.Id,
                    time => time.Id,
                    (directionScheduleTimeRef, time) => (directionScheduleTimeRef.direction, directionScheduleTimeRef.schedule, id: directionScheduleTimeRef.timeRef.Id, periodOnToday: time.Times.PeriodOn(dayOfWeek)))
                .Where(directionScheduleTime => directionScheduleTime.periodOnToday?.Start != null)
                .Select(directionScheduleTime => new CurrentExportData
                {
                    Direction = directionScheduleTime.direction,
                    Schedule = directionScheduleTime.schedule,
                    TimeId = directionScheduleTime.id,
                    Start = startOfDay.Add(TimeSpan.Parse(directionScheduleTime.periodOnToday.Start)).Add(_options.Value.ExportStartOffset),
                    End = directionScheduleTime.periodOnToday.Duration == null
                        ? startOfDay.Add(TimeSpan.Parse(directionScheduleTime.periodOnToday.Start))
                        : startOfDay.Add(TimeSpan.Parse(directionScheduleTime.periodOnToday.Start)).Add(TimeSpan.Parse(directionScheduleTime.periodOnToday.Duration))
                })
                .Where(period => period.End > nowLocal)
                .OrderBy(period => period.Start);
        }

        /// <summary>
        /// Null when nothing is left today; otherwise the start of the earliest remaining window,
        /// pushed back so it is no earlier than the last export plus CooldownInterval.
        /// </summary>
        public virtual (DateTimeOffset nextMoment, long timeId)? NextExportMoment
        {
            get
            {
                var exportsLeftForToday = CalculateExportsLeftForToday();
                var run = exportsLeftForToday.FirstOrDefault();
                if (run is null)
                {
                    return null;
                }
                if (LastExportMoment != null)
                {
                    var triggerTimeBasedOnLastExport = LastExportMoment?.Add(_options.Value.CooldownInterval);
                    // Example: last export 06:00 with a 15 minute cooldown; a run starting 06:10
                    // is moved to 06:15, while a run starting 06:30 keeps 06:30. Equal times also
                    // take the cooldown branch.
                    if (!(triggerTimeBasedOnLastExport < run.Start))
                    {
                        return (LastExportMoment.Value.Add(_options.Value.CooldownInterval), run.TimeId);
                    }
                }
                return (run.Start, run.TimeId);
            }
        }


        /// <summary>
        /// Windows that have started but not yet ended. The same direction can appear once per
        /// schedule, and Export groups those pairs by direction.
        /// </summary>
        public IEnumerable<(TExportDirectionConfiguration InputDirectionConfig, DraftingDataAreaScheduleDto Schedule)> SchedulesToExportNow
        {
            get
            {
                var now = _dateTimeOffsetProvider.Now;
                var exportsLeftForToday = CalculateExportsLeftForToday();
                return exportsLeftForToday.Where(d => d.Start <= now).Select(d => (d.Direction, d.Schedule));
            }
        }

        /// <summary>
        /// Will output a human-readable representation of a direction on the configuration
        /// </summary>
        /// <param name="areaId"></param>
        /// <returns></returns>
        public string GetDirectionName(long areaId)
        {
            // Returns the area's name, or an empty string when no area has that id or when reading
            // the drafting data throws.
            string result = "";
            try
            {
                var dir = _draftingDataService.DraftingData.Areas.FirstOrDefault(item => item.Id == areaId);
                result = dir?.Name ?? "";
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Unfiltered commands per direction from the latest Export, set before the Begin hook so
        /// overrides of the hooks and of SendCommandsToDirection can read it.
        /// </summary>
        protected List<(TExportDirectionConfiguration Direction, DraftingCommandDto[] Commands)> AllCommandsPerDirection { get; private set; }
        /// <summary>
        /// Hook run once before the first direction is sent; an exception here leaves Export
        /// without sending and without updating LastExportMoment.
        /// </summary>
        protected virtual Task BeginSendCommandsToDirection()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Hook run after the send loop, with null on success or with the exception that stopped
        /// the loop.
        /// </summary>
        protected virtual Task EndSendCommandsToDirection(Exception endedWithException = null)
        {
            return Task.CompletedTask;
        }
        /// <summary>
        /// Exports every schedule that SchedulesToExportNow currently returns; timeId is only
        /// passed on to the subclass, the history and the metrics.
        /// </summary>
        public async Task Export(long timeId)
        {
            _logger.LogInformation($"Start exporting for time with id {timeId}");
            // Captured before any work, so LastExportMoment and the metrics timestamp reflect the
            // start of the export, not its end.
            var exportMoment = _dateTimeOffsetProvider.Now;
            // Groups the due schedules by direction configuration, so each direction gets one
            // command request covering all of its schedule ids.
            AllCommandsPerDirection = await SchedulesToExportNow
                .GroupBy(
                    d => d.InputDirectionConfig,
                    d => d.Schedule.Id,
                    (key, elements) => (key, scheduleIds: elements.ToArray())
                )
                .ToAsyncEnumerable()
                .SelectAwait(async data =>
                {
                    // SelectAwait awaits each request before starting the next, so directions are
                    // fetched one after another in group order.
                    var outputCommands = await _scopedMediatorProxy.Send(
                        new GetDraftingCommandsRequest { ScheduleIds = data.scheduleIds }
                    ).ConfigureAwait(false);

                    return (
                        data.key, outputCommands
                    );
                })
                .ToListAsync()
                .ConfigureAwait(false);
            var metrics = new MetricsDto
            {
                // Total number of cows drafted, this is used to calculate the bandwidth we need
                TotalNrCowsDrafted = 0,
                // Total number of areas.
                TotalNrAreas = 0,
                // Timestamp of export. This is discovered right after all directions are sent to the draft gate.
                TimestampOfExport = null,
                // TimeId of export to correlate with the TimeId of the source system
                TimeIdOfSchedule = timeId,
                // Dictionary of cows per area. This is used to display each area seperately
                CowsPerArea = new Dictionary<long, long>()
            };
            // The hook runs outside the try block, so its exceptions propagate to the caller.
            await BeginSendCommandsToDirection().ConfigureAwait(false);

            try
            {
                // Retrieve the output commands
                foreach (var commands in FilterCommands(AllCommandsPerDirection))
                {
                    // Send outputCommands per direction, if there are any commands.
                    await SendCommandsToDirection(timeId, commands.Direction, commands.Commands).ConfigureAwait(false);

                    // Add drafting history
                    foreach (var scheduleIdCommands in commands.Commands
                        .GroupBy(c => c.ScheduleId)
                        .ToDictionary(g => g.Key, g => g.ToList()))
                    {
                        // History is only written for directions bound to an area; their commands
                        // are still sent and recorded in the drafting state.
                        if (commands.Direction.AreaId.HasValue)
                        {
                            AddToHistory(
                                timeId: timeId,
                                scheduleId: scheduleIdCommands.Key,
                                areaId: commands.Direction.AreaId.Value,
                                animalIds: scheduleIdCommands.Value.Select(y => y.CowId)
                            );
                        }
                    }

                    // Update metrics of cows per area
                    if (commands.Direction.AreaId.HasValue)
                    {
                        // Assigned rather than added, so a later direction with the same area id
                        // replaces the earlier count.
                        metrics.CowsPerArea[commands.Direction.AreaId.Value] = commands.Commands.Count();
                    }

                    // Recorded after a successful send, so the next FilterCommands call skips
                    // these alerts for this direction.
                    UpdateDraftingState(commands.Direction, commands.Commands);
                }

                await EndSendCommandsToDirection().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The exception is logged and handed to the End hook but not rethrown;
                // LastExportMoment and metrics are still updated below.
                _logger.LogError(ex, $"Exception while running {nameof(SendCommandsToDirection)}");
                await EndSendCommandsToDirection(ex).ConfigureAwait(false);
            }
            LastExportMoment = exportMoment;
            _logger.LogInformation($"Exporting done");

            // Finish metrics
            metrics.TotalNrCowsDrafted = metrics.CowsPerArea.Sum(x => x.Value);
            // Example: CowsPerArea {1: 4, 2: 3} gives 7 cows drafted and 2 areas.
            metrics.TotalNrAreas = metrics.CowsPerArea.Count();
            metrics.TimestampOfExport = LastExportMoment;

            // Post metrics to HTTP
            await SendMetrics(metrics).ConfigureAwait(false);
        }

        /// <summary>
        /// Lazy iterator: the stored state is loaded once, when the loop in Export asks for the
        /// first direction.
        /// </summary>
        private IEnumerable<(TExportDirectionConfiguration Direction, DraftingCommandDto[] Commands)> FilterCommands(List<(TExportDirectionConfiguration Direction, DraftingCommandDto[] Commands)> commandsPerDirection)
        {
            var state = DraftingStateCollection.FindById(Configuration.Id);

            foreach (var commandsOfDirection in commandsPerDirection)
            {
                // Entries are keyed by the direction's position in Configuration.Directions;
                // reordering the directions makes existing entries match other directions.
                var directionIndex = Configuration.Directions.IndexOf(commandsOfDirection.Direction);

                // A command is kept when it has no AlertStart, when no state exists, or when no
                // stored entry has the same AlertStart, cow and direction index. Example: cow 12
                // sent to index 0 for an alert is dropped from index 0 on the next export but
                // would still go to index 1.
                yield return (
                    Direction: commandsOfDirection.Direction,
                    Commands: commandsOfDirection.Commands
                        .Where(cmd => cmd.AlertStart is null || state is null || !state.Entries
                            .Any(e =>
                                e.AlertStart == cmd.AlertStart &&
                                e.CowId == cmd.CowId &&
                                e.DirectionIndex == directionIndex
                            )
                        )
                        .ToArray()
                );
            }
        }

        /// <summary>
        /// Removes the persisted deduplication state of this configuration.
        /// </summary>
        public void NotifyDelete()
        {
            DraftingStateCollection.Delete(Configuration.Id);
        }

        /// <summary>
        /// Typed LiteDB collection, fetched from the database on every access.
        /// </summary>
        protected ILiteCollection<DraftingState> DraftingStateCollection => _database.GetCollection<DraftingState>("DraftingState");

        /// <summary>
        /// One document per export configuration; Id equals Configuration.Id.
        /// </summary>
        protected class DraftingState
        {
            public Guid Id { get; set; }
            public ICollection<DraftingStateEntry> Entries { get; set; } = new HashSet<DraftingStateEntry>();
        }

        /// <summary>
        /// CommandSentAt drives expiry; AlertStart, CowId and DirectionIndex form the key
        /// FilterCommands compares.
        /// </summary>
        protected class DraftingStateEntry
        {
            public DateTimeOffset CommandSentAt { get; set; }
            public DateTimeOffset AlertStart { get; set; }
            public long CowId { get; set; }
            public int? CowAnimalNumber { get; set; }
            public int DirectionIndex { get; set; }
        }

        /// <summary>
        /// Wraps the metrics as a one-element array of {moduleName, data} and publishes it through
        /// the mediator. Failures are only logged, so metrics never make Export fail.
        /// </summary>
        private async Task SendMetrics(MetricsDto metrics)
        {
            _logger.LogInformation($"totalNrCowsDrafted: {metrics.TotalNrCowsDrafted} at {metrics.TimestampOfExport}");

            var output = new JObject { ["moduleName"] = "DraftingService", ["data"] = JObject.FromObject(metrics) };
            var jArray = new JArray(output);
            _logger.LogInformation("HTTP POST module metrics");

            try
            {
                await _scopedMediatorProxy.Publish(new PostBatchUpdateNotification { Payload = jArray }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogInformation($"Error sending metrics: {ex.Message}");
            }
        }

        /// <summary>
        /// Expire DraftingState entries, per cow/direction
        /// </summary>
        /// <param name="draftingCommands"></param>
        private void UpdateDraftingState(
            TExportDirectionConfiguration direction,
            IReadOnlyCollection<DraftingCommandDto> draftingCommands
        )
        {
            // Same index rule as FilterCommands, so the stored entries match the lookup there.
            var directionIndex = Configuration.Directions.IndexOf(direction);

            var state = DraftingStateCollection.FindById(Configuration.Id) ?? new DraftingState { Id = Configuration.Id };

            // Expire anything older than one hour
            var expireBefore = _dateTimeOffsetProvider.UtcNow.Subtract(TimeSpan.FromMinutes(60));
            _logger.LogInformation("Expiring DraftingState objects before " + expireBefore);

            // Expiry compares against UtcNow minus 60 minutes; DateTimeOffset compares instants,
            // so entries stamped with the local Now expire correctly. Example: at 12:00Z, entries
            // sent before 11:00Z are removed.
            if (state.Entries is null)
            {
                state.Entries = new List<DraftingStateEntry>();
            }
            var removes = state.Entries.RemoveAll(e => e.CommandSentAt < expireBefore);
            _logger.LogInformation("Expired " + removes);

            // Add cow/directions
            _logger.LogInformation("Adding DraftingState for " + draftingCommands.Count + " draftingCommands");
            // Only commands with an AlertStart are recorded, matching the commands FilterCommands
            // can deduplicate.
            foreach (var command in draftingCommands.Where(cmd => cmd.AlertStart.HasValue))
            {
                state.Entries.Add(new DraftingStateEntry
                {
                    AlertStart = command.AlertStart.Value,
                    CowId = command.CowId,
                    CowAnimalNumber = command.CowAnimalNumber,
                    CommandSentAt = _dateTimeOffsetProvider.Now,
                    DirectionIndex = directionIndex,
                });
            }
            _logger.LogInformation("Adding done for this configuration");

            // Inserts the document for a new configuration or replaces the stored one, including
            // the expired-entry removal above.
            DraftingStateCollection.Upsert(state);
        }

        /// <summary>
        /// Appends one untyped document per call to the DraftingHistory collection, with the animal
        /// ids as a BSON array.
        /// </summary>
        public void AddToHistory(long timeId, long scheduleId, long areaId, IEnumerable<long> animalIds)
        {
            var collection = _database.GetCollection("DraftingHistory");
            var doc = new BsonDocument();
            doc["_dataVerson"] = 1;
            // Uses the system clock rather than the injected provider.
            doc["draftedAt"] = DateTime.UtcNow;
            doc["timeId"] = timeId;
            doc["scheduleId"] = scheduleId;
            doc["areaId"] = areaId;
            doc["animalIds"] = new BsonArray(animalIds.Select(id => new BsonValue(id)));

            collection.Insert(doc);
        }
    }
}
