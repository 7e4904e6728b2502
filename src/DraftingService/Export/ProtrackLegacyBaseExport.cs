/*
 * Writes the animal numbers to draft for a direction into a pipe-separated text file in the
 * configured export folder, rewriting the whole file on each call. In once-per-alert mode it first
 * reads the previous file. It keeps an earlier animal number only if the stored drafting state
 * shows that the animal's latest alert still has a command among all commands for this direction.
 * It then adds the new commands' animal numbers and drops duplicates. Failures are logged with the
 * file path and rethrown.
 */
using BradaRio.Shared.Api.Models;
using BradaRio.Shared.Commands;
using DraftingService.Data;
using BradaRio.Shared.Utils;
using DraftingService.Services;
using DraftingService.Shared.Export;
using DraftingService.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DraftingService.Export
{
    /// <summary>
    /// The generic parameter lets derived exports supply their own settings type derived from
    /// ProtrackLegacyBaseExportConfiguration, while the direction type stays the base direction
    /// configuration.
    /// </summary>
    public class ProtrackLegacyBaseExport<TExportConfiguration> : BaseExport<TExportConfiguration, BaseExportDirectionConfiguration> where TExportConfiguration : ProtrackLegacyBaseExportConfiguration
    {
        private readonly ILogger<ProtrackLegacyBaseExport<TExportConfiguration>> _logger;

        public ProtrackLegacyBaseExport(IDraftingDataService draftingDataService, IDateTimeOffsetProvider dateTimeOffsetProvider, ScopedMediatorProxy scopedMediatorProxy, IOptions<DraftingServiceOptions> options, IDatabase database, ILogger<ProtrackLegacyBaseExport<TExportConfiguration>> logger) : base(draftingDataService, dateTimeOffsetProvider, scopedMediatorProxy, options, database, logger)
        {
            _logger = logger;
        }

        protected override Task BeginSendCommandsToDirection()
        {
            return base.BeginSendCommandsToDirection();
        }

        protected override async Task SendCommandsToDirection(long timeId, BaseExportDirectionConfiguration direction, ICollection<DraftingCommandDto> commands)
        {
            // The file name is fixed, so every call writes to the same path in the export folder
            // whatever the direction.
            var filename = "Heatdetect.txt";

            var filePath = Path.Combine(Configuration.ExportFolder, filename);
            // These are all command batches for this direction, not just the current call's; they
            // decide below which earlier animal numbers are still current.
            var allCommandsForThisDirection = AllCommandsPerDirection.Where(ac => ac.Direction == direction).ToList();
            try
            {
                // The folder is created before any read or write; Directory.CreateDirectory also
                // creates missing parent folders.
                if (!Directory.Exists(Configuration.ExportFolder))
                {
                    _logger.LogInformation("Export directory " + Configuration.ExportFolder + " does not exist, creating it");
                    Directory.CreateDirectory(Configuration.ExportFolder);
                }
                var draftableAnimalNumbers = new List<int>();
                // When the mode is off or no earlier file exists, the new file holds only the
                // current commands' animal numbers.
                if (Configuration.OncePerAlertEnabled && File.Exists(filePath))
                {
                    using (var fileStream = File.OpenRead(filePath))
                    {
                        var reader = new StreamReader(fileStream);
                        var previousAnimalNumbers = new List<int>();
                        string line;
                        while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                        {
                            // Skips the header line that WriteFile puts first.
                            if (!line.Contains("LatestAlertDate"))
                            {
                                // For example, "||123||" splits into five fields and the third,
                                // "123", parses to 123; lines with fewer than three fields or a
                                // non-numeric third field are ignored.
                                var split = line.Split('|');
                                if (split.Length >= 3)
                                {
                                    var animalNumber = split[2];
                                    if (int.TryParse(animalNumber, out var actualAnimalNumber))
                                    {
                                        previousAnimalNumbers.Add(actualAnimalNumber);
                                    }
                                }
                            }
                        }
                        previousAnimalNumbers = previousAnimalNumbers.Distinct().ToList();

                        // The state is looked up by this configuration's id; when none is stored,
                        // no earlier animal numbers are carried over.
                        var state = DraftingStateCollection.FindById(Configuration.Id);
                        if (state != null)
                        {
                            // For each earlier number, the state entry for that animal with the
                            // latest AlertStart is taken. For example, with alerts at 08:00 and
                            // 14:00 the 14:00 entry is used, and the number is kept only if some
                            // command for this direction has the same CowId and that same
                            // AlertStart.
                            var next = previousAnimalNumbers.Where(animalNumber =>
                            {
                                var thisEntry = state.Entries.Where(entry => entry.CowAnimalNumber == animalNumber).MaxByOrDefault(entry => entry.AlertStart);
                                if (thisEntry == null)
                                    return false;
                                if (!allCommandsForThisDirection.Any(ac => ac.Commands.Any(c => c.CowId == thisEntry.CowId && c.AlertStart == thisEntry.AlertStart)))
                                    return false;
                                return true;
                            });
                            draftableAnimalNumbers.AddRange(next);
                        }
                    }
                }
                // Commands without an animal number are left out of the file.
                draftableAnimalNumbers.AddRange(commands.Where(c => c.CowAnimalNumber.HasValue).Select(c => c.CowAnimalNumber.Value));
                // Distinct keeps first occurrences in order, so carried-over numbers come before
                // the new ones.
                draftableAnimalNumbers = draftableAnimalNumbers.Distinct().ToList();
                await WriteFile(filePath, draftableAnimalNumbers).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // The rethrow keeps the original exception and stack for the caller after the path
                // is logged.
                _logger.LogError(e, "Could not write export file " + filePath);
                throw;
            }

        }

        /// <summary>
        /// FileMode.Create empties an existing file or makes a new one. Each animal number goes in
        /// the third pipe-separated field with the other fields empty, which is the layout the
        /// reading loop above parses back.
        /// </summary>
        private static async Task WriteFile(string filePath, List<int> draftableAnimalNumbers)
        {
            using (var fileStream = File.Open(filePath, FileMode.Create))
            {
                using (var writer = new StreamWriter(fileStream))
                {
                    await writer.WriteLineAsync($"LatestAlertDate|LatestAlertTime|animalnumber|alertlevel|alertduration").ConfigureAwait(false);
                    foreach (var animalNumber in draftableAnimalNumbers)
                    {
                        await writer.WriteLineAsync($"||{animalNumber}||").ConfigureAwait(false);
                    }
                    await writer.FlushAsync().ConfigureAwait(false);
                }
            }
        }

        protected override Task EndSendCommandsToDirection(Exception endedWithException = null)
        {
            return base.EndSendCommandsToDirection(endedWithException);
        }
    }
}
