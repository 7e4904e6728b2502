/*
 * Runs drafting repeatedly in the background for the life of the host. Each pass publishes a
 * RunDraftingNotification, then sleeps until a RefreshInterval timer fires, the configuration
 * reports a refresh, or cancellation is requested. StartAsync creates the cancellation source and
 * starts RunLoop without awaiting it; StopAsync cancels that source and waits for the loop to
 * finish. A failing pass is logged and the loop continues, but an exception outside a pass ends
 * the loop for good.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using BradaRio.Shared.Commands;
using DraftingService.Commands;
using DraftingService.Services;
using DraftingService.Utils;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DraftingService.HostedServices
{
    public class DraftingExportService: IHostedService
    {
        private readonly IDraftingDataService _draftingDataService;
        private readonly ScopedMediatorProxy _scopedMediator;
        private readonly ILogger<DraftingExportService> _logger;
        private readonly IDraftingConfigurationService _draftingConfigurationService;
        private readonly IOptions<DraftingServiceOptions> _options;
        /// <summary>
        /// Both are set by StartAsync, so StopAsync assumes StartAsync has already run.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private Task _task;

        public DraftingExportService(ILogger<DraftingExportService> logger, IDraftingConfigurationService draftingConfigurationService, IDraftingDataService draftingDataService,  ScopedMediatorProxy scopedMediator, IOptions<DraftingServiceOptions> options)
        {
            _draftingDataService = draftingDataService;
            _scopedMediator = scopedMediator;
            _logger = logger;
            _draftingConfigurationService = draftingConfigurationService;
            _options = options;
            _logger.LogDebug("Constructed");
        }

        /// <inheritdoc />
        public Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogDebug("Starting");
            _cancellationTokenSource = new CancellationTokenSource();
            // RunLoop runs synchronously until its first await that does not complete at once, and
            // only then does StartAsync return.
            _task = RunLoop(_cancellationTokenSource.Token);
            _logger.LogDebug("Started");
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogDebug("Stopping");
            _cancellationTokenSource.Cancel();
            // Publish is not given the token, so stopping waits for any drafting pass in progress
            // to finish. RunLoop catches its own exceptions.
            await _task.ConfigureAwait(false);
            _logger.LogDebug("Stopped");
        }


        public async Task RunLoop(CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogDebug("Initializing");
                // because Observables don't support cancellation tokens we create this subject which completes when cancellation is requested
                var cancelledSubject = new Subject<Unit>();
                // The callback emits and completes the subject so that TakeUntil ends the current
                // sleep.
                cancellationToken.Register(() =>
                {
                    cancelledSubject.OnNext(Unit.Default);
                    cancelledSubject.OnCompleted();
                    cancelledSubject.Dispose();
                });
                _logger.LogDebug("Entering run loop");
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Errors from a single pass are logged below and the loop goes on to
                        // sleep, so one failed pass does not stop later ones.
                        await _scopedMediator.Publish(new RunDraftingNotification()).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Drafting run failed with exception");
                    }
                    // A new timer is created after each pass, so passes are spaced by
                    // RefreshInterval plus the pass duration. Example: a 30 s interval with a 10 s
                    // pass starts passes 40 s apart. Take(1) ends the wait on the first signal,
                    // and on cancellation the sequence completes empty, so FirstOrDefaultAsync
                    // gives null.
                    _logger.LogDebug("Going to sleep");
                    // either the cooldown expires, we received a cancellation request or the configuration changes
                    var wakeUpReason = await
                        _draftingConfigurationService
                            .Refreshed.Select(_ => "ConfigurationReload")
                            .Merge(Observable.Timer(_options.Value.RefreshInterval).Select(_ => "Timer"))
                            .TakeUntil(cancelledSubject)
                            .Take(1)
                            .FirstOrDefaultAsync();

                    // The token is checked instead of wakeUpReason because the reason is null on
                    // cancellation. The while condition then exits.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _logger.LogDebug("Woke up because of Cancellation");
                    }
                    else
                    {
                        _logger.LogTrace("Woke up because of " + wakeUpReason);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only for failures outside a single pass, such as in the wait itself.
                // After this, no further passes run.
                _logger.LogError(ex, "Run loop crashed with exception");
            }
            _logger.LogDebug("Exiting run loop");
        }
    }
}
