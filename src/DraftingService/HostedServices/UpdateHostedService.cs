/*
 * Runs a background polling loop that, while a user is logged in, resolves an update handler from
 * the service provider and runs it, then waits one of two configured intervals. Which interval it
 * waits depends on whether the handler returned a positive value. StartAsync launches the loop
 * without awaiting it, and StopAsync cancels the owned token source and then awaits the loop,
 * absorbing the cancellation thrown by the pending delay.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraftingService.Handlers;
using DraftingService.Services;
using DraftingService.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DraftingService.HostedServices
{
    public class UpdateHostedService : IHostedService
    {
        /// <summary>
        /// Owned token source shared by the loop, the handler call and the delay; the host's tokens
        /// passed to StartAsync and StopAsync are not used.
        /// </summary>
        private readonly CancellationTokenSource _cts;
        private Task _task;
        private readonly IOptions<DraftingServiceOptions> _options;
        private readonly IAuthenticationService _authenticationService;
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<UpdateHostedService> _logger;

        public UpdateHostedService(IOptions<DraftingServiceOptions> options, IAuthenticationService authenticationService,
            IServiceProvider serviceProvider, ILogger<UpdateHostedService> logger)
        {
            _cts = new CancellationTokenSource();
            _options = options;
            _authenticationService = authenticationService;
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The loop is kept as a task rather than awaited, so host startup is not blocked and
            // StopAsync can await it later.
            _task = Loop(_cts.Token);
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _cts.Cancel();
            try
            {
                // A delay cancelled by the token throws TaskCanceledException out of Loop, which
                // is caught here.
                await _task;
            }
            catch (TaskCanceledException) { }
        }

        public async Task Loop(CancellationToken token)
        {
            int wait;
            do
            {
                // Reset on every pass, so a logged-out or failed pass falls back to the regular
                // interval.
                wait = 0;
                // FirstAsync reads a single login state from the observable; when it is false, the
                // pass only waits.
                if (await _authenticationService.IsUserLoggedIn.FirstAsync())
                {
                    try
                    {
                        // The handler is resolved on each pass rather than held in a field.
                        var checkUpdateHandler = _serviceProvider.GetRequiredService<FarmNetworkUpdateHandler>();
                        wait = await checkUpdateHandler.HandleAsync(token);
                    }
                    catch (TaskCanceledException)
                    {
                        _logger.LogWarning("Updater canceled, could be updating itself");
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Unhandled error in UpdateHostedService Loop");
                    }
                }

                // For example, a handler result of 1 selects the after-success interval, while 0,
                // a negative value or a caught exception selects the regular interval.
                await Task.Delay(
                    wait > 0 ?
                        _options.Value.SoftwareUpdateCheckIntervalAfterSuccess :
                        _options.Value.SoftwareUpdateCheckInterval,
                    token);
            } while (!token.IsCancellationRequested);
        }
    }
}
