/*
 * Holds the token reply deserialized from the token endpoint's JSON, and works out the expiry from
 * the local time at which the object was created.
 */
using System;

namespace BravaLor.Api.OAuth2.Authentication
{
    public class AuthenticationResult
    {
        private readonly DateTime _aquiredAt;

        public AuthenticationResult()
        {
            // Stamped at construction, which for a JSON reply is the moment of deserialization
            // rather than when the server issued the token.
            _aquiredAt = DateTime.UtcNow;
        }

        public string access_token { get; set; }
        public string token_type { get; set; }

        public int expires_in { get; set; }

        public string refresh_token { get; set; }

        public DateTime AquiredAt
        {
            get { return _aquiredAt; }
        }

        public DateTime ExpiresAt
        {
            // expires_in counts seconds from AquiredAt, e.g. 3600 gives AquiredAt plus one hour; 0
            // makes IsExpired true as soon as the clock passes AquiredAt.
            get { return _aquiredAt + TimeSpan.FromSeconds(expires_in); }
        }

        public bool IsExpired
        {
            get { return DateTime.UtcNow > ExpiresAt; }
        }
    }
}
