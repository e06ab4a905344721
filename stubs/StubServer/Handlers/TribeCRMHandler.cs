// Stand-in for TribeCRM (012): the token endpoint auth.tribecrm.nl/oauth2/token (refresh_token grant,
// the client id and secret checked; each answer brings a new refresh token and spends the one sent)
// and the OData sets api.tribecrm.nl/v1/odata/Relation_Person and /Relation_Organization ($top and
// $skip, the Bearer token checked), from the "tribecrm" section of the data file. The section's
// refreshTokens stand for the ones given out for the settings and stay valid; its accessTokens are
// accepted as issued ones are.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StubServer.Handlers
{
    public class TribeCRMHandler : StubHandler
    {
        private readonly HashSet<string> refreshTokens = new HashSet<string>();
        private readonly HashSet<string> accessTokens = new HashSet<string>();

        private JObject Section => (JObject)Data["tribecrm"];

        public override bool Handles(string host) => Section != null && (host == "auth.tribecrm.nl" || host == "api.tribecrm.nl");

        public override StubResponse Handle(StubRequest request)
        {
            if (request.Host == "auth.tribecrm.nl")
                return request.Method == "POST" && request.Path == "/oauth2/token" ? Token(request) : StubResponse.Text(404, "Unknown endpoint");

            var set = request.Path == "/v1/odata/Relation_Person" ? "persons" : request.Path == "/v1/odata/Relation_Organization" ? "organizations" : null;
            if (request.Method != "GET" || set == null)
                return StubResponse.Text(404, "Unknown endpoint");
            bool known;
            lock (accessTokens)
                known = accessTokens.Contains(request.BearerToken ?? "") || Section["accessTokens"].Values<string>().Contains(request.BearerToken);
            if (!known)
                return StubResponse.Json(new { error = "invalid_token" }, 401);

            int.TryParse(request.Query["$top"], out int top);
            int.TryParse(request.Query["$skip"], out int skip);
            var records = Section[set].Skip(skip).Take(top > 0 ? top : 100);
            return StubResponse.Json(new JObject { ["value"] = new JArray(records) });
        }

        private StubResponse Token(StubRequest request)
        {
            var form = request.Form;
            if (form["client_id"] != (string)Section["clientId"] || form["client_secret"] != (string)Section["clientSecret"])
                return StubResponse.Json(new { error = "invalid_client" }, 401);
            lock (accessTokens)
            {
                var sent = form["refresh_token"];
                if (form["grant_type"] != "refresh_token" ||
                    !(refreshTokens.Remove(sent) || Section["refreshTokens"].Values<string>().Contains(sent)))
                    return StubResponse.Json(new { error = "invalid_grant" }, 400);
                var accessToken = NewToken();
                var refreshToken = NewToken();
                accessTokens.Add(accessToken);
                refreshTokens.Add(refreshToken);
                return StubResponse.Json(new { access_token = accessToken, token_type = "bearer", expires_in = 3600, refresh_token = refreshToken });
            }
        }
    }
}
