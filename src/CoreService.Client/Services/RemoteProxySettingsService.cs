/*
 * Keeps a local copy of proxy settings held by a remote gRPC service and lets callers change them.
 * The constructor starts a background loop that reads a server stream. For each value, the loop
 * replaces CurrentProxySettings and then raises OnCurrentProxySettingsChanged. When the stream
 * ends or fails, the loop opens it again until DisposeAsync cancels it. SetProxySettings only
 * sends new values; the local copy changes when the stream delivers one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CoreService.Grpc;
using BradaRio.Shared.Api;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Empty = Google.Protobuf.WellKnownTypes.Empty;

namespace CoreService.Client
{
    public class RemoteProxySettingsService : IProxySettingsService, IAsyncDisposable
    {
        private readonly ILogger<RemoteProxySettingsService> _log;
        private readonly ProxySettingsService.ProxySettingsServiceClient _proxySettingsServiceClient;
        private readonly CancellationTokenSource _cts;
        private readonly Task _runTask;

        /// <summary>
        /// Raised from the background loop's thread after each received value, with
        /// EventArgs.Empty; handlers read CurrentProxySettings to get the data.
        /// </summary>
        public event EventHandler? OnCurrentProxySettingsChanged;

        /// <summary>
        /// Null until the first stream message arrives; after construction it is set only inside
        /// Run.
        /// </summary>
        public IProxySettingsService.ProxySettings? CurrentProxySettings { get; private set; }
        
        private bool _disposed = false;

        public RemoteProxySettingsService(
            ILogger<RemoteProxySettingsService> log,
            ProxySettingsService.ProxySettingsServiceClient proxySettingsServiceClient)
        {
            _log = log;
            _proxySettingsServiceClient = proxySettingsServiceClient;

            CurrentProxySettings = null;
            _cts = new CancellationTokenSource();
            _runTask = Task.Run(() => Run(_cts.Token));
        }

        /// <summary>
        /// A repeated call does nothing, because the flag is already set.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (!_disposed)
            {
                _disposed = true;
                _cts.Cancel();
                _cts.Dispose();
                await _runTask.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Only writes to the server; CurrentProxySettings is not changed here and is updated only
        /// when the stream sends a value.
        /// </summary>
        public async Task SetProxySettings(IProxySettingsService.ProxySettings proxySettings)
        {
            await _proxySettingsServiceClient.SetProxySettingsAsync(new ProxySettingsValue()
            {
                IsActive = proxySettings.IsActive,
                Host = proxySettings.Host,
                Port = proxySettings.Port,
            });
        }
        

        private async Task Run(CancellationToken cancellationToken)
        {
            _log.LogDebug("Starting");
            while (!cancellationToken.IsCancellationRequested)
            {
                // A per-round linked source: cancelling it ends this round's stream call, while
                // the outer token still governs the loop.
                using var innerCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var taskList = new List<Task>();
                try
                {
                    var innerToken = innerCts.Token;

                    taskList.Add(Task.Run(async () =>
                    {
                        _log.LogDebug("Invoking StreamProxySettings");
                        using var stream = _proxySettingsServiceClient.StreamProxySettings(new Empty(), cancellationToken: innerToken);
                        await foreach (var remoteValue in stream.ResponseStream.ReadAllAsync(innerToken))
                        {
                            // Host and port are logged only when the received settings are active.
                            _log.LogInformation("Received CurrentProxySettings with value: " + (remoteValue.IsActive ? remoteValue.ToString() : "Not active"));
                            // Each message replaces the whole object, so readers see either the
                            // old or the new settings. The ushort cast of the port is unchecked by
                            // default, so 70000 would become 4464.
                            CurrentProxySettings = new IProxySettingsService.ProxySettings()
                            {
                                IsActive = remoteValue.IsActive,
                                Host = remoteValue.Host,
                                Port = (ushort)remoteValue.Port,
                            };
                            OnCurrentProxySettingsChanged?.Invoke(this, EventArgs.Empty);
                        }
                    }));

                    // With one task, WhenAny simply waits for the stream to end. Awaiting it
                    // rethrows a failure into the catches below, and a normal end makes the loop
                    // reconnect at once.
                    var task = await Task.WhenAny(taskList).ConfigureAwait(false);
                    innerCts.Cancel();
                    await task.ConfigureAwait(false);

                }
                catch (TaskCanceledException)
                {
                    // Rethrowing leaves the loop after the finally block runs, which ends Run.
                    innerCts.Cancel();
                    _log.LogDebug("Run is cancelled");
                    throw;
                }
                catch (global::Grpc.Core.RpcException e) when (e.Status.StatusCode == global::Grpc.Core.StatusCode.Cancelled)
                {
                    // Cancelled statuses, like the other gRPC errors below, are retried right away
                    // with no pause.
                    _log.LogInformation("gRPC request was cancelled");
                }
                catch (global::Grpc.Core.RpcException e)
                {
                    _log.LogWarning(e, "gRPC Exception occured");
                }
                catch (Exception e)
                {
                    innerCts.Cancel();
                    // Other failures pause 5 seconds before reconnecting.
                    _log.LogWarning(e, "StreamProxySettings has errored, starting again in 5 seconds");
                    await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                }
                finally
                {
                    _log.LogDebug("Waiting for other tasks to finish");
                    // Waits at most 5 seconds for the stream task before the next round; its
                    // outcome is ignored.
                    await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(5)), Task.WhenAll(taskList))
                        .ContinueWith(_ => { }, TaskScheduler.Default)
                        .ConfigureAwait(false);
                    _log.LogDebug("All tasks finished");
                }
            }
        }
    }
}
