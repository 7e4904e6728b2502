/*
 * Runs one pass of the scheduled drafting exports, then uploads stored drafting history. The
 * handler asks the configuration service for its exports and runs each one whose next export
 * moment has passed, passing that moment's time ID. Failures are logged, not rethrown, both per
 * export and for the loop as a whole, so one failing export does not stop the others. Afterwards
 * it reads the version-1 records from the LiteDB "DraftingHistory" collection and posts them in
 * one batch through the drafting API client. It deletes them only after that post succeeds.
 */
using DraftingService.Utils;
using BradaRio.Shared.Api.Models;
using DraftingService.Data;
using DraftingService.Export;
using DraftingService.Services;
using LiteDB;
using MediatR;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DraftingService.Commands
{
    public class RunDraftingNotification : INotification
    {
    }

    public class RunDraftingNotificationHandler : INotificationHandler<RunDraftingNotification>
    {
        private readonly ILogger<RunDraftingNotificationHandler> _logger;
        private readonly IDraftingConfigurationService _draftingConfigurationService;
        private readonly IDateTimeOffsetProvider _dateTimeOffsetProvider;
        private readonly IDraftingApiClient _draftingApiClient;
        private readonly IDatabase _database;

        public RunDraftingNotificationHandler(ILogger<RunDraftingNotificationHandler> logger, IDraftingConfigurationService draftingConfigurationService, IDateTimeOffsetProvider dateTimeOffsetProvider, IDraftingApiClient draftingApiClient, IDatabase database)
        {
            _logger = logger;
            _draftingConfigurationService = draftingConfigurationService;
            _dateTimeOffsetProvider = dateTimeOffsetProvider;
            _draftingApiClient = draftingApiClient;
            _database = database;
        }

        public async Task Handle(RunDraftingNotification notification, CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogDebug("Start exporting drafting commands");
                var exports = _draftingConfigurationService.Exports;
                _logger.LogDebug($"Found {exports.Count()} configured exports");
                foreach (var export in exports)
                {
                    try
                    {
                        _logger.LogDebug("Checking if export of type " + export.GetType().Name + " is scheduled to run");
                        var nextMoment = export.NextExportMoment;
                        // An export with no next moment is skipped; a due export runs at once. For
                        // example, with a next moment of 10:00 and Now at 10:05, Export is called
                        // with that moment's time ID.
                        if (nextMoment != null && nextMoment.Value.nextMoment < _dateTimeOffsetProvider.Now)
                        {
                            _logger.LogDebug("Export of type " + export.GetType().Name + " is scheduled, starting export");
                            await export.Export(nextMoment.Value.timeId).ConfigureAwait(false);
                            _logger.LogDebug("Export of type " + export.GetType().Name + " is done");
                        }
                        else
                        {
                            _logger.LogDebug("Export of type " + export.GetType().Name + " is not scheduled");
                        }
                    }
                    catch (System.Exception exception)
                    {
                        // The catch is inside the loop, so the remaining exports still get their
                        // check.
                        _logger.LogError(exception, "Exception caught while trying to export export of type {0}", export?.GetType().Name);
                    }
                }
            }
            catch (System.Exception exception)
            {
                _logger.LogError(exception, "Exception caught in export loop");
            }

            // Reached even when the export loop threw, because both catches swallow the exception.
            await TrySendHistory().ConfigureAwait(false);
        }

        private async Task TrySendHistory()
        {
            var historyCollection = _database.GetCollection("DraftingHistory");
            var histories = historyCollection.FindAll();
            // Only documents whose "_dataVerson" field equals 1 are sent. Documents with any other
            // value are neither sent nor deleted. DraftedAt is converted to UTC, and a null value
            // stays null.
            var historiesToSend = histories
                                    .Where(h => h["_dataVerson"] == 1)
                                    .Select(h => new DraftingHistoryDto
                                    {
                                        DraftedAt = ((DateTime?)h["draftedAt"])?.ToUniversalTime(),
                                        TimeId = (long)h["timeId"],
                                        ScheduleId = (long)h["scheduleId"],
                                        AreaId = (long)h["areaId"],
                                        AnimalIds = ((BsonArray)h["animalIds"]).Select(id => (long)id).ToArray()
                                    })
                                    .ToArray();

            // With nothing to send, no API call is made.
            if (historiesToSend.Length == 0)
            {
                return;
            }

            try
            {
                await _draftingApiClient.PostDraftingHistory(new DraftingHistoriesDto
                {
                    Histories = historiesToSend,
                }).ConfigureAwait(false);

                // Deletes the same version-1 filter of documents, so records are only removed
                // after the post call returned without throwing.
                foreach (var history in histories.Where(h => h["_dataVerson"] == 1))
                {
                    historyCollection.Delete(history["_id"]);
                }
            }
            catch
            {
            }
        }
    }
}
