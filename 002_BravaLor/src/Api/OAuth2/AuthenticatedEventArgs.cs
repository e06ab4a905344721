/*
 * Event arguments carrying the refresh token from a completed token exchange; a failed exchange
 * passes null arguments instead.
 */
using System;

namespace BravaLor.Api.OAuth2
{
    public class AuthenticatedEventArgs : EventArgs
    {
        private readonly string _refreshtoken;

        public AuthenticatedEventArgs(string RefreshToken)
        {
            _refreshtoken = RefreshToken;
        }

        public string RefreshToken { get { return _refreshtoken; } }
    }
}
