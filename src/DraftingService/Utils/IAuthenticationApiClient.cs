/*
 * Refit interface for the authentication HTTP API, with every call sending Api-Version 1. It has a
 * URL-encoded token request, plus credential test and login calls that pass the access token in
 * the Authorization header.
 */
using System.Threading.Tasks;
using Refit;
using DraftingService.Models;

namespace DraftingService.Utils {
    public interface IAuthenticationApiClient {
        [Post("/auth/token")]
        [Headers("Api-Version: 1")]
        Task<TokenResponseDto> RequestAccessToken([Body(BodySerializationMethod.UrlEncoded)] TokenRequestDto dto);

        [Put("/auth/testpcappaccount")]
        [Headers("Api-Version: 1")]
        Task TestCredentials([Header("Authorization")] string accessToken, PcApplicationAccountDto dto);

        [Put("/auth/pcappaccount")]
        [Headers("Api-Version: 1")]
        Task<PcApplicationAccountDto> LoginCredentials([Header("Authorization")] string accessToken, PcApplicationAccountDto dto);
    }
}
