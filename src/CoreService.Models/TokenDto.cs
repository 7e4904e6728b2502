using System;

namespace CoreService.Models
{
    /// <summary>
    /// Application token + UTC expiry.
    /// </summary>
    public class TokenDto
    {
        public string AccessToken { get; set; }
        /// <summary>
        /// Returned unchanged as the expiry from GetAccessToken.
        /// </summary>
        public DateTimeOffset ExpiresAtUtc { get; set; }
    }
}
