/*
 * Writes each direction's commands as a CSV file in the configured export folder: one header line,
 * then one line per command. The begin and end hooks are left to the base export.
 */
using BradaRio.Shared.Api.Models;
using DraftingService.Services;
using DraftingService.Shared.Export;
using BradaRio.Shared.Commands;
using Microsoft.Extensions.Options;
using DraftingService.Utils;
using Microsoft.Extensions.Logging;
using System;
using DraftingService.Data;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;

namespace DraftingService.Export
{
    public class DummyExport : BaseExport<DummyExportConfiguration, BaseExportDirectionConfiguration>
    {
        public DummyExport(IDraftingDataService draftingDataService, IDateTimeOffsetProvider dateTimeOffsetProvider, ScopedMediatorProxy scopedMediatorProxy, IOptions<DraftingServiceOptions> options, IDatabase database, ILogger<DummyExport> logger) : 
            base(draftingDataService, dateTimeOffsetProvider, scopedMediatorProxy, options, database,  logger)
        {
        }

        protected override Task BeginSendCommandsToDirection()
        {
            return base.BeginSendCommandsToDirection();
        }

        protected override async Task SendCommandsToDirection(
            long timeId,
            BaseExportDirectionConfiguration direction,
            ICollection<DraftingCommandDto> commands)
        {
            // The name joins local time to the second with the direction's position in
            // Configuration.Directions, giving DummyExport_<yyyyMMddTHHmmss>_1.csv for the second
            // direction. Two sends to one direction within the same second get the same name.
            var filename = $"DummyExport_{DateTimeOffset.Now.ToString("yyyyMMddTHHmmss")}_{Configuration.Directions.IndexOf(direction)}.csv";
            var filePath = Path.Combine(Configuration.ExportFolder, filename);        

            using (var fileStream = File.OpenWrite(filePath))
            using (var writer = new StreamWriter(fileStream))
            {
                await writer.WriteLineAsync("ScheduleName,CowId,CowAnimalNumber,AlertStart").ConfigureAwait(false);
                foreach (var c in commands)
                {
                    // Fields are written unquoted, and a null CowAnimalNumber or AlertStart
                    // becomes an empty field.
                    await writer.WriteLineAsync($"{c.ScheduleName},{c.CowId},{c.CowAnimalNumber},{c.AlertStart}").ConfigureAwait(false);
                }
                await writer.FlushAsync().ConfigureAwait(false);
            }
            
        }

        protected override Task EndSendCommandsToDirection(Exception endedWithException = null)
        {
            return base.EndSendCommandsToDirection(endedWithException);
        }
    }
}
