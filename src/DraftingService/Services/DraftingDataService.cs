/*
 * Keeps the latest drafting data in memory, reloading it each time the login state emits and on a
 * fixed interval taken from the options. Reloads run one at a time. Each success or logout
 * replaces DraftingData and emits DraftingDataChanged, while SyncStatus turns true after a
 * successful fetch and false after a failure.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using CoreService.Abstractions;
using BradaRio.Shared.Api.Models;
using BradaRio.Shared.Commands;
using DraftingService.Commands;
using DraftingService.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DraftingService.Services
{
    public class DraftingDataService : IDraftingDataService
    {
        private readonly ILogger<DraftingDataService> _logger;
        private readonly ScopedMediatorProxy _scopedMediatorProxy;
        private readonly IOptions<DraftingServiceOptions> _options;
        private readonly IAuthenticationService _authenticationService;
        public DraftingDataDto? DraftingData { get; private set; }

        private Subject<Unit> DraftingDataChanged { get; } = new Subject<Unit>();
        IObservable<Unit> IDraftingDataService.DraftingDataChanged => DraftingDataChanged.AsObservable();
        public bool SyncStatus { get; private set; }

        public DraftingDataService(IAuthenticationService authenticationService, ISchedulerProvider schedulerProvider,
            ILogger<DraftingDataService> logger, ScopedMediatorProxy scopedMediatorProxy, IOptions<DraftingServiceOptions> options)
        {
            _authenticationService = authenticationService;
            _logger = logger;
            _scopedMediatorProxy = scopedMediatorProxy;
            _options = options;

            // FromAsync starts a reload only when it is subscribed, and Concat subscribes to the
            // next reload only after the previous one completes. Triggers that arrive during a
            // slow request therefore queue up instead of overlapping. The subscription is never
            // disposed, so it lasts as long as the service.
            Observable.Merge(
                    _authenticationService.IsUserLoggedIn.Select(_ => Unit.Default),
                    Observable
                        .Interval(_options.Value.DataRefreshInterval, schedulerProvider.Default)
                        .Select(_ => Unit.Default)
                )
                .Select(_ => Observable.FromAsync(ReloadDataAsync))
                .Concat()
                .Subscribe();
        }

        private async Task<Unit> ReloadDataAsync()
        {
            try
            {
                // Takes the first value IsUserLoggedIn yields to a new subscriber to decide
                // whether to fetch or clear.
                var loggedIn = await _authenticationService.IsUserLoggedIn.FirstAsync();
                if (loggedIn)
                {
                    DraftingData = await _scopedMediatorProxy.Send(new GetDraftingDataRequest()).ConfigureAwait(false);
                    SyncStatus = true;
                }
                else
                {
                    // Logging out clears the data but leaves SyncStatus as it was.
                    DraftingData = null;
                }

                DraftingDataChanged.OnNext(Unit.Default);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Could not load drafting data");
                SyncStatus = false;
            }

            return Unit.Default;
        }
    }
}
