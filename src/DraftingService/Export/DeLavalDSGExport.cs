/*
 * Exports drafting commands by writing the distinct cow animal numbers to a temporary spreadsheet
 * and handing that file to an external ISO driver program, whose path is read from the local
 * machine registry. SendCommandsToDirection first finds the program, then builds the rows and
 * saves them with ExcelMapper. It then runs the program, waits for it to exit and finally deletes
 * the temporary file. The begin and end hooks only defer to the base export.
 */
using Ganss.Excel;
using DraftingService.Shared.Export;
using BradaRio.Shared.Api.Models;
using DraftingService.Services;
using BradaRio.Shared.Commands;
using Microsoft.Extensions.Options;
using DraftingService.Utils;
using Microsoft.Extensions.Logging;
using System;
using DraftingService.Data;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using BradaRio.Shared.Utils;

namespace DraftingService.Export
{
    public class DeLavalDSGExport : BaseExport<DeLavalDSGExportConfiguration, BaseExportDirectionConfiguration>
    {
        /// <summary>
        /// Kept so LogFileLocation is read from the current options at export time.
        /// </summary>
        private readonly IOptions<DraftingServiceOptions> _options;
        private readonly ILogger _logger;

        public DeLavalDSGExport(IDraftingDataService draftingDataService, IDateTimeOffsetProvider dateTimeOffsetProvider, 
            ScopedMediatorProxy scopedMediatorProxy, IOptions<DraftingServiceOptions> options, IDatabase database, ILogger<DeLavalDSGExport> logger) :
            base (draftingDataService, dateTimeOffsetProvider, scopedMediatorProxy, options, database, logger)
        {
            _options = options;
            _logger = logger;
        }

        protected override Task BeginSendCommandsToDirection()
        {
            return base.BeginSendCommandsToDirection();
        }

        /// <summary>
        /// Puts a new GUID-named file in the system temp folder, for example a random name followed
        /// by ".xls", so separate exports do not share a file.
        /// </summary>
        private static string GetTempFilePathWithExtension(string extension)
        {
            var path = Path.GetTempPath();
            var fileName = Guid.NewGuid().ToString() + extension;
            return Path.Combine(path, fileName);
        }

        /// <summary>
        /// Each instance is one spreadsheet row. ExcelMapper uses each Column attribute's name as
        /// that column's header.
        /// </summary>
        private class ExportObject
        {
            [Column("300001", MappingDirections.Both)]
            public int CowNumber { get; set; }

            /// <summary>
            /// Every row carries 1 in this column, because nothing in the export assigns it.
            /// </summary>
            [Column("300096", MappingDirections.Both)]
            public int SortOnce { get; set; } = 1;
        }

        protected override async Task SendCommandsToDirection(long timeId, BaseExportDirectionConfiguration direction, ICollection<DraftingCommandDto> commands)
        {
            // The program is looked up before any file is created, so a missing registry entry
            // fails the direction without touching disk.
            if (!TryFindISOApplication(out var isoPath))
            {
                throw new Exception("Could not find location of dlisodriver.exe");
            }

            FileInfo exportFileInfo = null;
            try
            {
                exportFileInfo = new FileInfo(GetTempFilePathWithExtension(".xls"));

                // Commands without an animal number are dropped and repeats collapse, so commands
                // for cows 12, 12 and null give a single row for cow 12.
                var exportCowNumbers = commands.Where(c => c.CowAnimalNumber != null).Select(c => c.CowAnimalNumber.Value)
                                                .Distinct()
                                                .Select(c => new ExportObject
                                                {
                                                    CowNumber = c
                                                })
                                                .ToList();


                // With no numbered cows, nothing is written and the external program is not
                // started.
                if (exportCowNumbers.Any())
                {
                    using (var writeFileStream = exportFileInfo.OpenWrite())
                    {
                        new ExcelMapper().Save(writeFileStream, exportCowNumbers);
                        // Closing here flushes the spreadsheet and releases the handle before the
                        // external program opens the file.
                        writeFileStream.Close();

                        // Both logs go to the configured LogFileLocation under fixed names, so
                        // every run writes to the same two paths.
                        var logFile = new FileInfo(Path.Combine(_options.Value.LogFileLocation, "IsoOut.txt"));
                        var isoLog = new FileInfo(Path.Combine(_options.Value.LogFileLocation, "IsoLog.txt"));

                        using var process = Process.Start(isoPath, $"-f \"{exportFileInfo.FullName}\" -o \"{logFile.FullName}\" -l \"{isoLog.FullName}\"");

                        // Awaiting exit keeps the temp file in place until the program has
                        // finished with it. Any nonzero exit code becomes an exception.
                        await process.WaitForExitAsync().ConfigureAwait(false);
                        if (process.ExitCode != 0)
                        {
                            throw new Exception("dlisodriver.exe did not exit with success exit code");
                        }                     
                    }                               
                }                
            }
            catch (Exception e)
            {                
                // Any failure in the try block, including the nonzero exit code, reaches the
                // caller wrapped in this one exception, with the cause as its inner exception.
                throw new Exception("Could not write export file", e);
            }
            finally
            {
                // Runs on success and on failure. The null check covers an exception thrown before
                // the FileInfo was assigned.
                if (exportFileInfo != null && exportFileInfo.Exists)
                {
                    exportFileInfo.Delete();
                }
            }

        }

        /// <summary>
        /// Reads ISOApplication under the same subkey, first in the 32-bit registry view and then
        /// in the 64-bit one, and returns the first subkey found. The out path is null only when
        /// neither view has the subkey.
        /// </summary>
        private bool TryFindISOApplication(out string path)
        {
            using (var localMachineBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {

                if (localMachineBase != null)
                {
                    using (var key = localMachineBase.OpenSubKey(@"SOFTWARE\DeLaval\Farm Management\ISO"))
                    {
                        if (key != null)
                        {
                            path = key.GetValue("ISOApplication").ToString();
                            return true;
                        }
                    }
                }
            }

            using (var localMachineBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                if (localMachineBase != null)
                {
                    using (var key = localMachineBase.OpenSubKey(@"SOFTWARE\DeLaval\Farm Management\ISO"))
                    {
                        if (key != null)
                        {
                            path = key.GetValue("ISOApplication").ToString();
                            return true;
                        }
                    }
                }
            }

            path = null; 
            return false;
        }

        protected override Task EndSendCommandsToDirection(Exception endedWithException = null)
        {
            return base.EndSendCommandsToDirection(endedWithException);
        }
    }
}
