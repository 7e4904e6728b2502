/*
 * Rebuilds one CSV file in the export folder, with animal number, direction name and reason, on
 * every send. When OncePerAlertEnabled is set, animals listed in the previous file are carried
 * over if the stored drafting state shows their latest alert among this direction's recorded
 * commands. Animals from the incoming commands are always added. The file is then overwritten with
 * every recorded command for the direction whose animal is in that combined set. The two derived
 * classes only supply the configuration type.
 */
using BradaRio.Shared.Api.Models;
using DraftingService.Services;
using DraftingService.Shared.Export;
using Microsoft.Extensions.Options;
using DraftingService.Utils;
using Microsoft.Extensions.Logging;
using System;
using DraftingService.Data;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using BradaRio.Shared.Commands;
using BradaRio.Shared.Utils;
using LiteDB;

namespace DraftingService.Export
{
    public class MistroAndODonnelBaseExport<TExportConfiguration> : BaseExport<TExportConfiguration, BaseExportDirectionConfiguration> where TExportConfiguration : ODonnelAndMistroBaseExportConfiguration
    {
        private readonly ILogger<MistroAndODonnelBaseExport<TExportConfiguration>> _logger;
        private readonly IDraftingDataService _draftingDataService;
        public MistroAndODonnelBaseExport(IDraftingDataService draftingDataService, 
            IDateTimeOffsetProvider dateTimeOffsetProvider, ScopedMediatorProxy scopedMediatorProxy, IOptions<DraftingServiceOptions> options,
            IDatabase database, ILogger<MistroAndODonnelBaseExport<TExportConfiguration>> logger) : base(draftingDataService, dateTimeOffsetProvider, scopedMediatorProxy, options, database, logger)
        {
            _logger = logger;
            _draftingDataService = draftingDataService;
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
            // The name is fixed, so each send replaces the previous file, which is also the file
            // read back for carry-over below.
            var filename = "BradarioDraftingExport.csv";
            var filePath = Path.Combine(Configuration.ExportFolder, filename);
            // Collects every command recorded for this direction. Both the carry-over check and
            // the final row filter use this list, not just the incoming commands.
            var allCommandsForThisDirection = AllCommandsPerDirection.Where(ac => ac.Direction == direction).ToList();

            try
            {
                if (!Directory.Exists(Configuration.ExportFolder))
                {
                    _logger.LogInformation($"Export directory {Configuration.ExportFolder} does not exist, creating it");
                    Directory.CreateDirectory(Configuration.ExportFolder);
                }
                var draftableAnimalNumbers = new List<int>();
                // Carry-over happens only when the option is on and a previous file exists.
                // Otherwise the incoming commands alone decide which animals are written.
                if (Configuration.OncePerAlertEnabled)
                {
                    if (File.Exists(filePath))
                    {
                        using (var fileStream = File.OpenRead(filePath))
                        using (var reader = new StreamReader(fileStream))
                        {
                            var previousAnimalNumbers = new List<int>();
                            string line;
                            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                            {
                                // A line must have at least three fields and an integer first
                                // field to count. That way the header this class writes,
                                // "AnimalNumber,Direction,Reason", is dropped by the parse, and a
                                // row such as "1042,Left,Lame" yields 1042.
                                if (line.Contains("LatestAlertDate")) continue;
                                var fields = line.Split(',');
                                if (fields.Length < 3) continue;
                                var animalNumberText = fields[0];
                                if (int.TryParse(animalNumberText, out var animalNumber))
                                {
                                    previousAnimalNumbers.Add(animalNumber);
                                }
                            }

                            previousAnimalNumbers = previousAnimalNumbers.Distinct().ToList();

                            // Without stored state for this configuration's Id, no earlier animal
                            // is carried over.
                            var state = DraftingStateCollection.FindById(Configuration.Id);
                            if (state != null)
                            {
                                // An animal is kept only if its newest state entry matches, by
                                // CowId and a non-null AlertStart, some recorded command for this
                                // direction. For example, with entries at alerts A1 and A2, the
                                // animal stays only when a command carries A2.
                                var newAnimalNumbersThatShouldBeDrafted = previousAnimalNumbers.Where(animalNumber =>
                                {
                                    var thisEntry = state.Entries.Where(entry => entry.CowAnimalNumber == animalNumber).MaxByOrDefault(entry => entry.AlertStart); // We only care about the latest AlertStart for this animal
                                    if (thisEntry == null) return false;

                                    // if entry not in all the commands for this direction:
                                    if (!allCommandsForThisDirection.Any(ac => ac.Commands.Any(c => 
                                        c.CowId == thisEntry.CowId && 
                                        (c.AlertStart != null && c.AlertStart == thisEntry.AlertStart))))
                                    {
                                        return false; // then this entry was not sent to this direction
                                    }

                                    return true;
                                });
                                draftableAnimalNumbers.AddRange(newAnimalNumbersThatShouldBeDrafted);
                            }
                        }
                    }
                }

                // Incoming commands always add their animal numbers, whether or not the option is
                // on.
                draftableAnimalNumbers.AddRange(commands.Where(c => c.CowAnimalNumber.HasValue).Select(c => c.CowAnimalNumber.Value));
                
                // A direction without an AreaId is looked up as area 0.
                var areaId = direction.AreaId ?? 0;
                var directionName = GetDirectionName(areaId);
                draftableAnimalNumbers = draftableAnimalNumbers.Distinct().ToList();

                // Rows come from all recorded commands for the direction, so an animal with
                // several commands gets several lines. Animals outside the combined set are left
                // out.
                await WriteFile(allCommandsForThisDirection.SelectMany(ac => ac.Commands).Where(c => c.CowAnimalNumber.HasValue && draftableAnimalNumbers.Contains(c.CowAnimalNumber.Value)).ToList(), filePath, directionName).ConfigureAwait(true);

            }
            catch (Exception e)
            {
                // Logs with the path and rethrows the original exception, so the base export still
                // sees the failure.
                _logger.LogError(e, $"Could not write export file {filePath}");
                throw;
            }
        }

        /// <summary>
        /// Each line holds the animal number, the one direction name shared by all lines, and the
        /// command's ScheduleName as the reason.
        /// </summary>
        private static async Task WriteFile(ICollection<DraftingCommandDto> directionsCows, string filePath, string directionName)
        {
            using (var fileStream = File.Open(filePath, FileMode.Create)) // We are overwriting so Create instead of OpenOrCreate is correct
            using (var writer = new StreamWriter(fileStream))
            {
                await writer.WriteLineAsync("AnimalNumber,Direction,Reason").ConfigureAwait(false);
                foreach (var c in directionsCows)
                {
                    await writer.WriteLineAsync($"{c.CowAnimalNumber},{directionName},{c.ScheduleName}").ConfigureAwait(false);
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
