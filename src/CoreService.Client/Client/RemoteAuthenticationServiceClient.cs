/*
 * Keeps the shared authentication state in sync with a server. A SignalR hub pushes individual
 * changes, and a Refit REST client fetches the full state after each connect. The constructor
 * wires hub handlers to the base class subjects and starts a connect loop at once. When the hub
 * closes, the loop runs again, and when it raises Reconnected the state is reloaded. Login and
 * token requests go straight to the REST client.
 */
using System;
using System.Net;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using CoreService.Models;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Refit;

namespace CoreService.Client
{
    public class RemoteAuthenticationServiceClient : BaseAuthenticationServiceClient
    {
        private readonly ILogger<RemoteAuthenticationServiceClient> _logger;
        private readonly HubConnection _authenticationHubConnection;
        private readonly CompositeDisposable _disposables;
        private readonly CancellationTokenSource _cts;
        /// <summary>
        /// Task of the first connect loop, kept so DisposeAsync can wait for it after cancelling.
        /// </summary>
        private readonly Task _reconnectLoop;
        private readonly IAuthApiClient _authApiClient;

        public RemoteAuthenticationServiceClient(ILogger<RemoteAuthenticationServiceClient> logger, IAuthApiClient authApiClient)
        {
            _logger = logger;
            _authApiClient = authApiClient;
            _authenticationHubConnection = new HubConnectionBuilder()
                .WithUrl("http://localhost:12001/hubs/authentication")
                .Build();
            // Each On call returns a handle that removes its handler, so disposing this collection
            // detaches all four at once.
            _disposables = new CompositeDisposable
            {
                _authenticationHubConnection.On<bool>("UserIsLoggedIn", s =>
                {
                    _logger.LogDebug($"Received new value for UserIsLoggedIn: {s}");
                    UserIsLoggedInSubject.OnNext(s);
                }),
                _authenticationHubConnection.On<string>("MasterUsername", s =>
                {
                    _logger.LogDebug("Received new value for MasterUsername: " + s);
                    MasterUsernameSubject.OnNext(s);
                }),
                _authenticationHubConnection.On<string>("CompanyAccountNumber", s =>
                {
                    _logger.LogDebug("Received new value for CompanyAccountNumber: " + s);
                    CompanyAccountNumberSubject.OnNext(s);
                }),
                _authenticationHubConnection.On<string>("ApplicationIdentifier", s =>
                {
                    _logger.LogDebug("Received new value for ApplicationIdentifier: " + s);
                    ApplicationIdentifierSubject.OnNext(s);
                }),
            };
            _cts = new CancellationTokenSource();
            _authenticationHubConnection.Closed += HandleHubClosed;
            _authenticationHubConnection.Reconnected += HandleHubReconnected;
            // The first attempt runs without delay, and the task is stored rather than awaited, so
            // construction does not block on the server.
            _reconnectLoop = TryReconnect(_cts.Token, false);
        }

        private async Task HandleHubReconnected(string c)
        {
            // Hub reconnected, need to refresh the values
            await ReloadAsync().ConfigureAwait(false);
        }

        private async Task HandleHubClosed(System.Exception c)
        {
            // Hub disconnected, we need to reconnect, server might be down
            await TryReconnect(_cts.Token).ConfigureAwait(false);
        }

        private async Task TryReconnect(CancellationToken cancellationToken, bool delay = true)
        {
            // Repeats until StartAsync and the reload complete, or the token is cancelled. Any
            // exception sets delay and retries; a cancelled Task.Delay throws, is caught, and the
            // while check then ends the loop.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (delay)
                    {
                        // Add randomised time to delay before trying to reconnect
                        await Task.Delay(new Random().Next(0, 5) * 1000, cancellationToken).ConfigureAwait(false);
                    }

                    await _authenticationHubConnection.StartAsync(cancellationToken).ConfigureAwait(false);
                    // ReloadAsync catches its own exceptions, so in practice only a failed
                    // StartAsync causes another pass.
                    await ReloadAsync().ConfigureAwait(false);
                }
                catch
                {
                    // ignored
                    delay = true;
                    continue;
                }

                break;
            }
        }

        public override async ValueTask DisposeAsync()
        {
            GC.SuppressFinalize(this);
            // Handlers are detached and the token cancelled before the hub is disposed, so closing
            // the connection here does not start a new reconnect loop.
            _authenticationHubConnection.Closed -= HandleHubClosed;
            _authenticationHubConnection.Reconnected -= HandleHubReconnected;
            _disposables.Dispose();
            if (!_cts.IsCancellationRequested)
                _cts.Cancel();
            _cts.Dispose();
            await _authenticationHubConnection.DisposeAsync().ConfigureAwait(false);
            await _reconnectLoop.ConfigureAwait(false);
            await base.DisposeAsync();
        }

        /// <summary>
        /// Each request has its own try, so a failed identifier fetch still lets login state load.
        /// A 404 from GetLogin means no login exists and resets to logged-out defaults. Other
        /// failures are only logged and leave earlier values in place.
        /// </summary>
        private async Task ReloadAsync()
        {
            {
                try
                {
                    var applicationIdentifierResult = await _authApiClient.GetApplicationIdentifier().ConfigureAwait(false);
                    _logger.LogDebug($"Loaded new value for ApplicationIdentifier: {applicationIdentifierResult.ApplicationIdentifier}");
                    ApplicationIdentifierSubject.OnNext(applicationIdentifierResult.ApplicationIdentifier);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to retrieve application identifier");
                }

                try
                {
                    var loginResult = await _authApiClient.GetLogin().ConfigureAwait(false);
                    _logger.LogDebug($"Loaded new value for MasterUsername: {loginResult.MasterUsername}");
                    MasterUsernameSubject.OnNext(loginResult.MasterUsername);
                    _logger.LogDebug($"Loaded new value for CompanyAccountNumber: {loginResult.CompanyAccountNumber}");
                    CompanyAccountNumberSubject.OnNext(loginResult.CompanyAccountNumber);
                    _logger.LogDebug($"Setting new value for UserIsLoggedIn: {true}");
                    // True is pushed after the username and account number, so a subscriber
                    // reacting to it already finds both in the other streams.
                    UserIsLoggedInSubject.OnNext(true);
                }
                catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    _logger.LogDebug($"No login information found, using default values for for MasterUsername, CompanyAccountNumber and UserIsLoggedIn");
                    MasterUsernameSubject.OnNext(null);
                    CompanyAccountNumberSubject.OnNext(null);
                    UserIsLoggedInSubject.OnNext(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to retrieve login");
                }
            }
        }

        /// <summary>
        /// Only posts the request; the subjects change through hub messages or a reload. Validation
        /// errors are rethrown as a plain Exception carrying the server's detail text, and other
        /// errors propagate unchanged.
        /// </summary>
        public override async Task Login(string masterUsername, string companyAccountNumber)
        {
            try
            {
                await _authApiClient.PostLogin(new AuthLoginDto
                {
                    MasterUsername = masterUsername,
                    CompanyAccountNumber = companyAccountNumber
                }).ConfigureAwait(false);
            }
            catch (ValidationApiException ex)
            {
                throw new Exception(ex.Content.Detail);
            }
        }

        public override async Task<(string AccessToken, DateTimeOffset ExpirationDate)> GetAccessToken()
        {
            try
            {
                var token = await _authApiClient.GetToken().ConfigureAwait(false);
                // ExpiresAtUtc becomes the tuple's ExpirationDate; validation errors are
                // translated as in Login.
                return (token.AccessToken, token.ExpiresAtUtc);
            }
            catch (ValidationApiException ex)
            {
                throw new Exception(ex.Content.Detail);
            }
        }
    }
}
