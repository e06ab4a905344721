/*
 * Immutable holders for the server endpoints and client credentials; Process copies them into its
 * own properties once, in its constructor. Values are stored as given, without validation, and
 * nulls are accepted.
 */
namespace BravaLor.Api.OAuth2.Authentication
{
    public class Settings
    {
        public Settings(ServerAuthenticationSettings server, ClientAuthenticationSettings client)
        {
            Server = server;
            Client = client;
        }

        public ServerAuthenticationSettings Server { get; private set; }
        public ClientAuthenticationSettings Client { get; private set; }
    }

    public class ServerAuthenticationSettings
    {
        /// <summary>
        /// Process joins BaseUri directly with each endpoint string and adds no separator, e.g.
        /// base 'B' with token endpoint '/t' gives 'B/t'.
        /// </summary>
        private readonly string _baseUri;
        /// <summary>
        /// Sent both in the authorization query and in the code exchange body.
        /// </summary>
        private readonly string _redirectUri;
        private readonly string _tokenEndPoint;
        private readonly string _approvalEndPoint;
        private readonly string _authenticationEndPoint;

        public ServerAuthenticationSettings(string baseUri, string redirectUri, string tokenEndPoint, string approvalEndPoint, string authenticationEndPoint)
        {
            _baseUri = baseUri;
            _redirectUri = redirectUri;
            _tokenEndPoint = tokenEndPoint;
            _approvalEndPoint = approvalEndPoint;
            _authenticationEndPoint = authenticationEndPoint;
        }

        public string BaseUri { get { return _baseUri; } }
        public string RedirectUri { get { return _redirectUri; } }
        public string TokenEndPoint { get { return _tokenEndPoint; } }
        public string ApprovalEndPoint { get { return _approvalEndPoint; } }
        public string AuthenticationEndPoint { get { return _authenticationEndPoint; } }
    }

    public class ClientAuthenticationSettings
    {
        private readonly string _clientId;
        /// <summary>
        /// Goes into the authorization query string, where, like the other query values, it must be
        /// non-null because escaping throws on null.
        /// </summary>
        private readonly string _scope;
        /// <summary>
        /// Sent as client_secret in the body of both the code exchange and the refresh request.
        /// </summary>
        private readonly string _secret;

        public ClientAuthenticationSettings(string clientId, string scope, string secret)
        {
            _clientId = clientId;
            _scope = scope;
            _secret = secret;
        }

        public string ClientId { get { return _clientId; } }
        public string Scope { get { return _scope; } }
        public string Secret { get { return _secret; } }
    }
}
