using System;

namespace CoreService.Models
{
    /// <summary>
    /// Token applicatif + expiration UTC.
    /// </summary>
    public class TokenDto
    {
        public string AccessToken { get; set; }
        public DateTimeOffset ExpiresAtUtc { get; set; }
    }
}
