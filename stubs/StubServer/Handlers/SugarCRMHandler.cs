// Stand-in for a SugarCRM instance's REST API v11 (011): rest/v11/oauth2/token (password and
// refresh_token grants, JSON body), rest/v11/{Module} (fields, max_num, offset; next_offset -1 at
// the end) and rest/v11/{Module}/count, from the "sugarcrm" section of the data file. The
// OAuth-Token header is checked; an access token serves "tokenUses" data calls, then answers 401.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StubServer.Handlers
{
    public class SugarCRMHandler : StubHandler
    {
        private const string Prefix = "/rest/v11/";
        private readonly Dictionary<string, int> accessTokens = new Dictionary<string, int>();
        private readonly HashSet<string> refreshTokens = new HashSet<string>();

        private JObject Section => (JObject)Data["sugarcrm"];

        public override bool Handles(string host) => Section != null && (string)Section["host"] == host;

        public override StubResponse Handle(StubRequest request)
        {
            if (!request.Path.StartsWith(Prefix))
                return StubResponse.Text(404, "Unknown endpoint");
            var parts = request.Path.Substring(Prefix.Length).Split('/');
            if (request.Method == "POST" && request.Path == Prefix + "oauth2/token")
                return Token(JObject.Parse(request.Body));
            var records = Section["modules"][parts[0]] as JArray;
            if (request.Method != "GET" || records == null || parts.Length > 2 || (parts.Length == 2 && parts[1] != "count"))
                return StubResponse.Text(404, "Unknown endpoint");
            lock (accessTokens)
            {
                var token = request.Headers["OAuth-Token"] ?? "";
                // Here an access token stops working after the section's tokenUses data calls,
                // whatever expires_in says. SugarCRM instead lets access tokens expire by time.
                if (!accessTokens.TryGetValue(token, out int uses) || uses == 0)
                    return StubResponse.Json(new { error = "invalid_grant", error_message = "The access token provided is invalid." }, 401);
                accessTokens[token] = uses - 1;
            }
            if (parts.Length == 2)
                return StubResponse.Json(new { record_count = records.Count });

            int maxNum = int.Parse(request.Query["max_num"] ?? "20");
            int offset = int.Parse(request.Query["offset"] ?? "0");
            var fields = (request.Query["fields"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var page = records.Skip(offset).Take(maxNum).Select(r =>
            {
                var record = new JObject { ["id"] = r["id"], ["_module"] = parts[0] };
                foreach (var property in ((JObject)r).Properties().Where(p => fields.Length == 0 || fields.Contains(p.Name)))
                    record[property.Name] = property.Value;
                return record;
            });
            int next = offset + maxNum < records.Count ? offset + maxNum : -1;
            return StubResponse.Json(new JObject { ["next_offset"] = next, ["records"] = new JArray(page) });
        }

        private StubResponse Token(JObject body)
        {
            if ((string)body["client_id"] != (string)Section["clientId"])
                return StubResponse.Json(new { error = "invalid_client", error_message = "Unknown client" }, 400);
            lock (accessTokens)
            {
                switch ((string)body["grant_type"])
                {
                    case "password":
                        if (!Section["users"].Any(u => (string)u["username"] == (string)body["username"] && (string)u["password"] == (string)body["password"]))
                            return StubResponse.Json(new { error = "need_login", error_message = "You must specify a valid username and password." }, 401);
                        break;
                    case "refresh_token":
                        if (!refreshTokens.Remove((string)body["refresh_token"] ?? ""))
                            return StubResponse.Json(new { error = "invalid_grant", error_message = "Invalid refresh token" }, 400);
                        break;
                    default:
                        return StubResponse.Json(new { error = "unsupported_grant_type" }, 400);
                }
                string access = NewToken(), refresh = NewToken();
                accessTokens[access] = (int)Section["tokenUses"];
                refreshTokens.Add(refresh);
                return StubResponse.Json(new { access_token = access, expires_in = 3600, token_type = "bearer", refresh_token = refresh });
            }
        }
    }
}
