/*
 * Describes sign-in state: an observable login flag, the current account fields, the application
 * identifier, access token retrieval with its expiry, and login and logout operations.
 */
using System;
using System.Threading.Tasks;

namespace DraftingService.Services {
    public interface IAuthenticationService {
        IObservable<bool> IsUserLoggedIn { get; }
        string CurrentMasterUsername { get; }
        string CurrentCompanyAccountNumber { get; }
        string ApplicationIdentifier { get; }
        Task<(string AccessToken, DateTimeOffset TokenExpirationDate)> GetAccessTokenAsync();
        Task LoginAsync(string masterUsername, string companyAccountNumber);
        Task Logout();
    }
}
