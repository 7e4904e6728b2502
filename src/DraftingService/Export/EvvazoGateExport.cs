/*
 * Gathers drafting commands during an export run and sends them as a single JSON array in one HTTP
 * POST when the run ends. BeginSendCommandsToDirection empties the shared buffer `_idsToSend`,
 * SendCommandsToDirection adds each command to it keyed by CowId, and EndSendCommandsToDirection
 * serializes the buffered commands and posts them to port 5000 of the configured address. The
 * buffer is emptied only at the begin step, so the three overrides share state across one run.
 * NextExportMoment supplies a cooldown-based schedule when the base class gives none.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using BradaRio.Shared.Api.Models;
using BradaRio.Shared.Commands;
using DraftingService.Data;
using DraftingService.Services;
using DraftingService.Shared.Export;
using DraftingService.Utils;
using System.Linq;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace DraftingService.Export
{
    public class EvvazoGateExport:BaseExport<EvvazoGateExportConfiguration, BaseExportDirectionConfiguration>
    {
        private readonly IOptions<DraftingServiceOptions> _options;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<EvvazoGateExport> _logger;
        /// <summary>
        /// One entry per CowId, so a later command for the same cow replaces the earlier one.
        /// Example: two commands for cow 7 in one run leave only the one added last.
        /// </summary>
        private IDictionary<long, DraftingCommandDto> _idsToSend = new Dictionary<long, DraftingCommandDto>();
        
        public EvvazoGateExport(IDraftingDataService draftingDataService, IDateTimeOffsetProvider dateTimeOffsetProvider, ScopedMediatorProxy scopedMediatorProxy, IOptions<DraftingServiceOptions> options, IDatabase database, IHttpClientFactory httpClientFactory, ILogger<EvvazoGateExport> logger) : base(draftingDataService, dateTimeOffsetProvider, scopedMediatorProxy, options, database, logger)
        {
            _options = options;
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        public override (DateTimeOffset nextMoment, long timeId)? NextExportMoment
        {
            get
            {
                // Uses the base schedule when it has one. Otherwise, with no previous export, it
                // returns DateTimeOffset.MinValue, which is already due. After an export it
                // returns the last export time plus CooldownInterval, with timeId -1. Example:
                // last export 10:00 with a 5-minute cooldown gives 10:05.
                return base.NextExportMoment ??
                       (!LastExportMoment.HasValue
                           ? (DateTimeOffset.MinValue, -1)
                           : (LastExportMoment.Value + _options.Value.CooldownInterval, -1));
            }
        }

        protected override Task BeginSendCommandsToDirection()
        {
            // Clearing here keeps commands buffered in the previous run from being posted again.
            _idsToSend.Clear();
            return base.BeginSendCommandsToDirection();
        }

        protected override async Task EndSendCommandsToDirection(Exception endedWithException = null)
        {
            using HttpClient httpClient = _httpClientFactory.CreateClient();
            // Only the buffered commands are serialized, not their CowId keys. An empty buffer
            // still posts "[]". The post happens even when endedWithException is set.
            var jsonObject = JsonConvert.SerializeObject(_idsToSend.Values);
            _logger.LogInformation("HTTP POST to " + Configuration.IpAddress);
            _logger.LogInformation("With content: " + jsonObject);
            using var httpContent = new StringContent(jsonObject);
            httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // EnsureSuccessStatusCode throws on a non-success status, so
            // base.EndSendCommandsToDirection is reached only after a successful post. The
            // response is disposed through the using.
            using var _ = (await httpClient.PostAsync("http://" + Configuration.IpAddress + ":5000/draftingserviceExport", httpContent).ConfigureAwait(false)).EnsureSuccessStatusCode();
            await base.EndSendCommandsToDirection(endedWithException).ConfigureAwait(false);
        }
        
        protected override Task SendCommandsToDirection(long timeId, BaseExportDirectionConfiguration direction, ICollection<DraftingCommandDto> commands)
        {
            // Grouping by ScheduleName only shapes the log output. All schedules feed the same
            // CowId-keyed buffer, so a cow appearing in two schedules keeps whichever command is
            // added later.
            var commandsBySchedule = commands.GroupBy(c => c.ScheduleName)
                .ToDictionary(g => g.Key, g => g.ToList());
            
            // An empty commands collection yields no groups, and the buffer is left as it was.
            if (commandsBySchedule.Count == 0)
            {
                _logger.LogWarning("Export called with empty commands list, no commands are exported");
                return Task.CompletedTask;
            }

            foreach (var kvPair in commandsBySchedule)
            {
                _logger.LogWarning($"Exporting {kvPair.Value.Count} commands for schedule '{kvPair.Key}'");
                foreach (var c in kvPair.Value)
                {
                    _idsToSend[c.CowId] = c;
                }
                
                _logger.LogWarning($"Commands for schedule {kvPair.Value.Count} are exported");
            }

            return Task.CompletedTask;
        }
    }
}
