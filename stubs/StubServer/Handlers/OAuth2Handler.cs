// Stand-in for an OAuth2 token endpoint (002's Process): the authorization_code and refresh_token
// grants, checked against the "oauth2" section of the data file.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StubServer.Handlers
{
    public class OAuth2Handler : StubHandler
    {
        private readonly HashSet<string> refreshTokens = new HashSet<string>();

        private JObject Section => (JObject)Data["oauth2"];

        public override bool Handles(string host) => Section != null && (string)Section["host"] == host;

        public override StubResponse Handle(StubRequest request)
        {
            var form = request.Form;
            var client = Section["clients"].FirstOrDefault(c =>
                (string)c["clientId"] == form["client_id"] && (string)c["secret"] == form["client_secret"]);
            if (request.Method != "POST" || request.Path != (string)Section["tokenPath"])
                return StubResponse.Text(404, "Unknown endpoint");
            if (client == null)
                return StubResponse.Json(new { error = "invalid_client" }, 401);
            bool granted;
            lock (refreshTokens)
            {
                switch (form["grant_type"])
                {
                    case "authorization_code":
                        // An authorization code here grants any number of times; RFC 6749 lets a
                        // code be used once only.
                        granted = client["codes"].Values<string>().Contains(form["code"]);
                        break;
                    case "refresh_token":
                        granted = refreshTokens.Remove(form["refresh_token"]);
                        break;
                    default:
                        granted = false;
                        break;
                }
                if (!granted)
                    return StubResponse.Json(new { error = "invalid_grant" }, 400);
                var refreshToken = NewToken();
                refreshTokens.Add(refreshToken);
                return StubResponse.Json(new { access_token = NewToken(), token_type = "bearer", expires_in = 3600, refresh_token = refreshToken });
            }
        }
    }
}
