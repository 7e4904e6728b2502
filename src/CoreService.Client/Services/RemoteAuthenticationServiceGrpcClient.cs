/*
 * Mirrors authentication state held by a remote gRPC service and forwards login and access-token
 * requests to it. The constructor starts a background loop that opens four server streams and
 * pushes every value it receives into the matching subject of the base class. When any stream ends
 * or fails, the loop cancels the others, waits briefly for them, and opens all four again. This
 * repeats until disposal cancels the outer token. The token and login calls are plain unary calls
 * that do not depend on that loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CoreService.Grpc;
using BradaRio.Shared.Api;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Empty = Google.Protobuf.WellKnownTypes.Empty;

namespace CoreService.Client
{
    public class RemoteAuthenticationServiceGrpcClient : BaseAuthenticationServiceClient
    {
        private readonly ILogger<RemoteAuthenticationServiceGrpcClient> _log;
        private readonly AuthenticationService.AuthenticationServiceClient _authenticationServiceClient;
        /// <summary>
        /// Stops the background loop; it is created in the constructor and cancelled and disposed
        /// only by DisposeAsync.
        /// </summary>
        private readonly CancellationTokenSource _cts;
        /// <summary>
        /// The loop's task, kept so that disposal can wait for the loop to stop.
        /// </summary>
        private readonly Task _runTask;

        private bool _disposed = false;

        public RemoteAuthenticationServiceGrpcClient(
            ILogger<RemoteAuthenticationServiceGrpcClient> log,
            AuthenticationService.AuthenticationServiceClient authenticationServiceClient)
        {
            _log = log;
            _authenticationServiceClient = authenticationServiceClient;
            _cts = new CancellationTokenSource();
            // The loop starts on the thread pool as soon as the object is built, so no separate
            // start call is needed.
            _runTask = Task.Run(() => Run(_cts.Token));
        }

        public override async ValueTask DisposeAsync()
        {
            // The flag makes a second call skip the cancellation, so the already disposed token
            // source is not touched again; base disposal still runs on every call.
            if (!_disposed)
            {
                _disposed = true;
                _cts.Cancel();
                _cts.Dispose();
                // Waits for Run to leave its loop, including its finally block, which can take up
                // to 5 seconds.
                await _runTask.ConfigureAwait(false);
            }

            await base.DisposeAsync();
        }

        private async Task Run(CancellationToken cancellationToken)
        {
            _log.LogDebug("Starting");
            while (!cancellationToken.IsCancellationRequested)
            {
                // A fresh linked source for each round lets one finished stream cancel its
                // siblings without cancelling the outer loop; cancelling the outer token also
                // cancels this one.
                using var innerCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var taskList = new List<Task>();
                try
                {
                    var innerToken = innerCts.Token;

                    // Each stream runs in its own task and feeds one subject; the four blocks
                    // differ only in the RPC they call and the subject they feed.
                    taskList.Add(Task.Run(async () =>
                    {
                        _log.LogDebug("Invoking StreamUserIsLoggedIn");
                        using var stream = _authenticationServiceClient.StreamUserIsLoggedIn(new Empty(), cancellationToken: innerToken);
                        await foreach (var remoteValue in stream.ResponseStream.ReadAllAsync(innerToken))
                        {
                            _log.LogDebug("Received UserIsLoggedIn with value: " + remoteValue.Value);
                            UserIsLoggedInSubject.OnNext(remoteValue.Value);
                        }
                    }));
                    
                    taskList.Add(Task.Run(async () =>
                    {
                        _log.LogDebug("Invoking StreamCompanyAccountNumber");
                        using var stream = _authenticationServiceClient.StreamCompanyAccountNumber(new Empty(), cancellationToken: innerToken);
                        await foreach (var remoteValue in stream.ResponseStream.ReadAllAsync(innerToken))
                        {
                            _log.LogDebug("Received CompanyAccountNumber with value: " + remoteValue.Value);
                            CompanyAccountNumberSubject.OnNext(remoteValue.Value);
                        }
                    }));
                    
                    taskList.Add(Task.Run(async () =>
                    {
                        _log.LogDebug("Invoking StreamMasterUsername");
                        using var stream = _authenticationServiceClient.StreamMasterUsername(new Empty(), cancellationToken: innerToken);
                        await foreach (var remoteValue in stream.ResponseStream.ReadAllAsync(innerToken))
                        {
                            _log.LogDebug("Received MasterUsername with value: " + remoteValue.Value);
                            MasterUsernameSubject.OnNext(remoteValue.Value);
                        }
                    }));
                    
                    taskList.Add(Task.Run(async () =>
                    {
                        _log.LogDebug("Invoking StreamApplicationIdentifier");
                        using var stream = _authenticationServiceClient.StreamApplicationIdentifier(new Empty(), cancellationToken: innerToken);
                        await foreach (var remoteValue in stream.ResponseStream.ReadAllAsync(innerToken))
                        {
                            _log.LogDebug("Received ApplicationIdentifier with value: " + remoteValue.Value);
                            ApplicationIdentifierSubject.OnNext(remoteValue.Value);
                        }
                    }));

                    // WhenAny returns the first stream task to end, whether the server closed it
                    // or it failed. Cancelling then stops the other three, and awaiting the
                    // finished task rethrows its exception so the catches below decide what
                    // happens. For example, if the master username stream ends normally, no catch
                    // runs, the finally waits, and the loop reopens all four streams at once.
                    var task = await Task.WhenAny(taskList).ConfigureAwait(false);
                    innerCts.Cancel();
                    await task.ConfigureAwait(false);

                }
                catch (TaskCanceledException)
                {
                    // Rethrowing ends Run: the finally block still waits for the stream tasks,
                    // then the exception leaves the while loop.
                    innerCts.Cancel();
                    _log.LogDebug("Run is cancelled");
                    throw;
                }
                catch (global::Grpc.Core.RpcException e) when (e.Status.StatusCode == global::Grpc.Core.StatusCode.Cancelled)
                {
                    // A Cancelled status is only logged, and the loop reconnects without any
                    // delay.
                    _log.LogInformation("gRPC request was cancelled");
                }
                catch (global::Grpc.Core.RpcException e)
                {
                    // Other gRPC errors are also retried at once, without the 5-second pause used
                    // below.
                    _log.LogWarning(e, "gRPCs Exception occured");
                }
                catch (Exception e)
                {
                    // Any other failure waits 5 seconds before the next round.
                    innerCts.Cancel();
                    _log.LogWarning(e, "RunUserIsLoggedInStream has errored, starting again in 5 seconds");
                    await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                }
                finally
                {
                    _log.LogDebug("Waiting for other tasks to finish");
                    // Gives the cancelled streams at most 5 seconds to finish so the next round
                    // does not overlap them for long. The outcome is ignored, so faults of the
                    // other tasks are not rethrown here.
                    await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(5)), Task.WhenAll(taskList))
                        .ContinueWith(_ => { }, TaskScheduler.Default)
                        .ConfigureAwait(false);
                    _log.LogDebug("All tasks finished");
                }
            }
        }

        public override async Task<(string, DateTimeOffset)> GetAccessToken()
        {
            // Unary call; ExpiresAt is converted to a DateTimeOffset with ToDateTimeOffset.
            var response = await _authenticationServiceClient.GetAccessTokenAsync(new Empty());
            return (response.AccessToken, response.ExpiresAt.ToDateTimeOffset());
        }

        public override async Task Login(string masterUsername, string companyAccountNumber)
        {
            // Sends both values in one LoginRequest; nothing is returned, and a failed call
            // surfaces to the caller as an exception.
            await _authenticationServiceClient.LoginAsync(new LoginRequest()
            {
                MasterUsername = masterUsername,
                CompanyAccountNumber = companyAccountNumber,
            });
        }
    }
}
