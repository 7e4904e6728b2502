/*
 * Broadcasts the service's uptime to every connected SignalR client once a second. StartAsync
 * records the start time and subscribes to a one-second timer whose async handler sends a Tick
 * message, and StopAsync disposes that subscription to stop the ticks.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraftingService.Hubs;
using DraftingService.Shared.TickService.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DraftingService.HostedServices
{
    public class UptimeHostedService : IHostedService
    {
        private readonly IHubContext<UptimeHub> _hubContext;
        private readonly ILogger<UptimeHostedService> _logger;
        /// <summary>
        /// Set in StartAsync, so uptime is measured from host start rather than from construction.
        /// </summary>
        private DateTimeOffset _startTime;
        private IDisposable _subscription;

        public UptimeHostedService(IHubContext<UptimeHub> hubContext, ILogger<UptimeHostedService> logger)
        {
            _hubContext = hubContext;
            _logger = logger;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _startTime = DateTimeOffset.UtcNow;
            // SelectMany runs each async send as its own task, so a slow send does not hold back
            // the next tick and sends can overlap.
            _subscription = Observable.Interval(TimeSpan.FromSeconds(1))
                .SelectMany(async time =>
                {
                    var uptime = DateTimeOffset.UtcNow - _startTime;
                    _logger.LogDebug($"Sending 'Tick' with uptime {uptime}");
                    try
                    {
                        await _hubContext.Clients.All.SendAsync(nameof(HubMetodNames.Tick), new Tick
                        {
                            Uptime = uptime
                        });
                    }
                    catch (Exception exception)
                    {
                        // Catching here keeps a failed send from ending the timer subscription.
                        _logger.LogError(exception, "Sending 'Tick' failed");
                    }
                    return Unit.Default;
                }).Subscribe();
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // This requires StartAsync to have run first, because otherwise the subscription is
            // null.
            _subscription.Dispose();

            return Task.CompletedTask;
        }
    }
}
