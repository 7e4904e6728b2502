using System;
using System.Threading.Tasks;

namespace CoreService.Abstractions
{
    public interface IAuthenticationService
    {
        IObservable<bool> UserIsLoggedIn { get; }
        IObservable<string> MasterUsername { get; }
        IObservable<string> CompanyAccountNumber { get; }
        IObservable<string> ApplicationIdentifier { get; }

        /// <summary>
        /// Returns the token with its expiry; the remote client passes the server's UTC expiry
        /// through unchanged.
        /// </summary>
        Task<(string AccessToken, DateTimeOffset ExpirationDate)> GetAccessToken();
        Task Login(string masterUsername, string companyAccountNumber);
    }
}
