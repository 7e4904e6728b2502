/*
 * Declares the auth REST endpoints that Refit turns into HTTP calls: reading the application
 * identifier and the token, and reading, posting and deleting the login.
 */
using System.Threading.Tasks;
using CoreService.Models;
using Refit;

namespace CoreService.Client
{
    public interface IAuthApiClient
    {
        [Get("/auth/applicationIdentifier")]
        Task<AuthApplicationIdentifierResponse> GetApplicationIdentifier();

        [Get("/auth/login")]
        Task<AuthLoginDto> GetLogin();

        [Post("/auth/login")]
        Task PostLogin(AuthLoginDto dto);
        
        [Delete("/auth/login")]
        Task DeleteLogin();

        [Get("/auth/token")]
        Task<TokenDto> GetToken();
    }
}
