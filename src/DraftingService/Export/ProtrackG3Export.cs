/*
 * Sends drafting commands to an HTTP endpoint as draft-schedule requests, with one POST per
 * schedule name. For the given time it looks up the configured time entry and its milking session.
 * It maps the direction to "Left" or "Right" by comparing it with the configuration's two
 * directions. It then groups the commands by schedule name and posts a JSON body listing each
 * group's animal numbers. A non-success status throws and stops the remaining schedules.
 */
using DraftingService.Services;
using DraftingService.Shared.Export;
using BradaRio.Shared.Api.Models;
using BradaRio.Shared.Commands;
using DraftingService.Data;
using DraftingService.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace DraftingService.Export
{
    public class ProtrackG3Export : BaseExport<ProtrackG3ExportConfiguration, BaseExportDirectionConfiguration>
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<ProtrackG3Export> _logger;

        public ProtrackG3Export(IDraftingDataService draftingDataService, IDateTimeOffsetProvider dateTimeOffsetProvider, ScopedMediatorProxy scopedMediatorProxy, IOptions<DraftingServiceOptions> options, IHttpClientFactory httpClientFactory, IDatabase database, ILogger<ProtrackG3Export> logger) : base(draftingDataService, dateTimeOffsetProvider, scopedMediatorProxy, options, database, logger)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        protected override async Task SendCommandsToDirection(long timeId, BaseExportDirectionConfiguration direction, ICollection<DraftingCommandDto> commands)
        {
            // A time id that is not configured, or a time with no milking session, skips every
            // command in this call and no request is made.
            var time = Configuration.Times.FirstOrDefault(t => t.TimeId == timeId);
            if (time == null || !time.MilkingSession.HasValue)
            {
                _logger.LogWarning($"The time with id {timeId} does not have a milking session configured, commands are skipped");
                return;
            }

            string directionName;
            // With reference equality, the direction must be the same instance held in
            // Configuration.Left or Configuration.Right; any other object ends in the skip branch
            // below.
            if (direction == Configuration.Left)
                directionName = "Left";
            else if (direction == Configuration.Right)
                directionName = "Right";
            else
            {
                _logger.LogWarning("The direction argument is not one of either Left or Right, commands are skipped");
                return;
            }

            // For example, commands with schedule names A, A and B give two entries, A with two
            // commands and B with one, so two POSTs are sent.
            var commandsPerSchedule = commands.GroupBy(c => c.ScheduleName).ToDictionary(g => g.Key, g => g.ToList());
            // The count is zero only when the commands collection itself is empty.
            if (commandsPerSchedule.Count == 0)
            {
                _logger.LogWarning($"Export called with empty commands list, no commands are exported");
                return;
            }

            // One client from the factory is reused for every schedule's POST in the loop.
            var httpClient = _httpClientFactory.CreateClient();
            foreach (var commandsInSchedule in commandsPerSchedule)
            {
                _logger.LogWarning($"Exporting {commandsInSchedule.Value.Count} commands for schedule '{commandsInSchedule.Key}'");
                // startDate is the local current date as yyyy-MM-dd, startSession is the milking
                // session's string form, and reason carries the schedule name. animals has one
                // object per command with its animal number as the tag, so a command without an
                // animal number produces a null tag.
                var body = new JObject()
                {
                    ["name"] = "CowManager",
                    ["type"] = "thirdparty",
                    ["direction"] = directionName,
                    ["startDate"] = DateTimeOffset.Now.ToString("yyyy-MM-dd"),
                    ["startSession"] = time.MilkingSession.ToString(),
                    ["source"] = "ThirdParty",
                    ["applicationName"] = "CowManager DraftingTool",
                    ["reason"] = commandsInSchedule.Key,
                    ["animals"] = new JArray(commandsInSchedule.Value.Select(c => new JObject() { ["tag"] = c.CowAnimalNumber }))
                };

                var bodyAsString = body.ToString(Formatting.Indented);

                _logger.LogInformation($"HTTP POST to {Configuration.DraftScheduleApiEndpoint}");
                _logger.LogInformation($"With content: {bodyAsString}");
                // Replacing the content type sets the body's declared media type to
                // application/json instead of StringContent's default text/plain.
                var content = new StringContent(bodyAsString);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                (await httpClient.PostAsync(Configuration.DraftScheduleApiEndpoint, content).ConfigureAwait(false)).EnsureSuccessStatusCode();
                // Reached only when the POST returned a success status; otherwise
                // EnsureSuccessStatusCode throws, so later schedules are not sent while earlier
                // ones stay posted.
                _logger.LogWarning($"Commands for schedule {commandsInSchedule.Value.Count} are exported");
            }
        }
    }
}
