/*
 * Announces startup to the remote core service by posting a "Start" notification with source
 * "DraftingService". It retries every minute until a post succeeds or the host stops. StartAsync
 * launches the attempt loop without awaiting it, and StopAsync cancels the loop and waits for it
 * to finish.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CoreService.Client;
using CoreService.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DraftingService.HostedServices
{
    public class NotifyStartHostedService : IHostedService
    {
        private readonly ILogger<NotifyStartHostedService> _logger;
        private readonly IRemoteCoreServiceClient _remoteCoreServiceClient;

        /// <summary>
        /// Created once in the constructor, so after one stop this instance cannot retry again.
        /// </summary>
        private readonly CancellationTokenSource _cts;

        private Task _task;

        public NotifyStartHostedService(ILogger<NotifyStartHostedService> logger, IRemoteCoreServiceClient remoteCoreServiceClient)
        {
            _logger = logger;
            _remoteCoreServiceClient = remoteCoreServiceClient;
            _cts = new CancellationTokenSource();
        }

        /// <inheritdoc />
        public Task StartAsync(CancellationToken cancellationToken)
        {
            _task = TaskFunc();
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Cancellation interrupts the one-minute wait but not a PostNotify call already in
            // progress, since the call is not given the token.
            _cts.Cancel();
            await _task.ConfigureAwait(false);
        }
        
        private async Task TaskFunc()
        {
            bool sucessfullySent = false;
            // Ends after the first successful post or once cancellation is requested.
            while (!sucessfullySent && !_cts.IsCancellationRequested)
            {
                try
                {
                    _logger.LogInformation("Trying to send Start Notification");
                    await _remoteCoreServiceClient.PostNotify(new CoreNotifyDto
                    {
                        Source = "DraftingService",
                        Type = "Start"
                    }).ConfigureAwait(false);
                    sucessfullySent = true;
                    _logger.LogInformation("Notification sent successfully");
                }
                catch
                {
                    // Every exception type is caught, and the exception itself is not logged.
                    _logger.LogInformation("Notification sent failed, trying again in 1 minute");
                    // The empty continuation absorbs the cancellation of Delay, so the loop
                    // rechecks the token and exits normally instead of TaskFunc faulting.
                    await Task.Delay(TimeSpan.FromMinutes(1), _cts.Token).ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
                }
            }
        }
    }
}
