/*
 * Holds the latest authentication state as four replayed streams that subclasses feed and
 * consumers subscribe to. The constructor seeds them with logged-out defaults. The string streams
 * turn blank or whitespace values into null. Subclasses push updates through the protected
 * subjects and supply login and token retrieval.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using CoreService.Abstractions;

namespace CoreService.Client
{
    public abstract class BaseAuthenticationServiceClient : IAsyncDisposable, IAuthenticationService
    {
        /// <summary>
        /// Buffer size 1 means a subscriber receives only the last value pushed; e.g. after
        /// OnNext(false) then OnNext(true), a new subscriber sees just true.
        /// </summary>
        protected readonly ReplaySubject<bool> UserIsLoggedInSubject = new ReplaySubject<bool>(1);
        protected readonly ReplaySubject<string> MasterUsernameSubject = new ReplaySubject<string>(1);
        protected readonly ReplaySubject<string> CompanyAccountNumberSubject = new ReplaySubject<string>(1);
        protected readonly ReplaySubject<string> ApplicationIdentifierSubject = new ReplaySubject<string>(1);
        private bool _disposed;

        protected BaseAuthenticationServiceClient()
        {
            // Seeding here means every subscriber gets an initial value right away instead of
            // waiting for the first update from a subclass.
            UserIsLoggedInSubject.OnNext(false);
            MasterUsernameSubject.OnNext(null);
            CompanyAccountNumberSubject.OnNext(null);
            ApplicationIdentifierSubject.OnNext(null);

            UserIsLoggedIn = UserIsLoggedInSubject.AsObservable();
            // Consumers need only a null check: an empty string or "  " is emitted as null.
            MasterUsername = MasterUsernameSubject.Select(x => string.IsNullOrWhiteSpace(x) ? null : x).AsObservable();
            CompanyAccountNumber = CompanyAccountNumberSubject.Select(x => string.IsNullOrWhiteSpace(x) ? null : x).AsObservable();
            ApplicationIdentifier = ApplicationIdentifierSubject.Select(x => string.IsNullOrWhiteSpace(x) ? null : x).AsObservable();
        }

        public IObservable<bool> UserIsLoggedIn { get; }
        public IObservable<string> MasterUsername { get; }
        public IObservable<string> CompanyAccountNumber { get; }
        public IObservable<string> ApplicationIdentifier { get; }

        public virtual async ValueTask DisposeAsync()
        {
            // Repeated calls return early, so the subjects are disposed once.
            if (_disposed)
                return;

            _disposed = true;
            UserIsLoggedInSubject.Dispose();
            MasterUsernameSubject.Dispose();
            CompanyAccountNumberSubject.Dispose();
            ApplicationIdentifierSubject.Dispose();

            await Task.CompletedTask.ConfigureAwait(false);
        }

        public abstract Task<(string AccessToken, DateTimeOffset ExpirationDate)> GetAccessToken();
        public abstract Task Login(string masterUsername, string companyAccountNumber);
    }
}
