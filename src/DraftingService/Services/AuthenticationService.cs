using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CoreService.Client;

namespace DraftingService.Services {
    /// <summary>
    /// Authentication through CoreService, with the latest values of its streams at hand.
    /// </summary>
    public class AuthenticationService : IAuthenticationService, IDisposable {
        private readonly CoreService.Abstractions.IAuthenticationService _coreAuthenticationService;
        private readonly IAuthApiClient _authApiClient;
        private readonly CompositeDisposable _subscriptions;

        public AuthenticationService(CoreService.Abstractions.IAuthenticationService coreAuthenticationService, IAuthApiClient authApiClient) {
            _coreAuthenticationService = coreAuthenticationService;
            _authApiClient = authApiClient;
            // The three values stay null until their stream first emits, then hold the last value
            // seen.
            _subscriptions = new CompositeDisposable {
                _coreAuthenticationService.MasterUsername.Subscribe(value => CurrentMasterUsername = value),
                _coreAuthenticationService.CompanyAccountNumber.Subscribe(value => CurrentCompanyAccountNumber = value),
                _coreAuthenticationService.ApplicationIdentifier.Subscribe(value => ApplicationIdentifier = value),
            };
        }

        /// <summary>
        /// Passed through unchanged; what a new subscriber receives depends on CoreService's
        /// stream.
        /// </summary>
        public IObservable<bool> IsUserLoggedIn => _coreAuthenticationService.UserIsLoggedIn;
        public string CurrentMasterUsername { get; private set; }
        public string CurrentCompanyAccountNumber { get; private set; }
        public string ApplicationIdentifier { get; private set; }

        public async Task<(string AccessToken, DateTimeOffset TokenExpirationDate)> GetAccessTokenAsync() {
            return await _coreAuthenticationService.GetAccessToken().ConfigureAwait(false);
        }

        /// <summary>
        /// Throws TimeoutException if no logged-in value of true arrives within 10 seconds after
        /// Login returns.
        /// </summary>
        public async Task LoginAsync(string masterUsername, string companyAccountNumber) {
            await _coreAuthenticationService.Login(masterUsername, companyAccountNumber).ConfigureAwait(false);
            // CoreService announces the names before the login itself: once it is seen, they are at hand
            await IsUserLoggedIn.FirstAsync(loggedIn => loggedIn).Timeout(TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Logout goes through the auth API client, not through the CoreService service used for
        /// login.
        /// </summary>
        public Task Logout() {
            return _authApiClient.DeleteLogin();
        }

        /// <summary>
        /// Ends the updates; the Current values keep their last values.
        /// </summary>
        public void Dispose() {
            _subscriptions.Dispose();
        }
    }
}
