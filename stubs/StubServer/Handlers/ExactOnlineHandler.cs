// Stand-in for the ExactOnline REST API (007), for the server hosts of the "exactonline" section of the
// data file: the refresh_token grant at /api/oauth2/token (client id and secret of that host's entry;
// new tokens each time, a handed-out refresh token is good once, those in the data file stay good),
// /api/v1/current/Me, /api/v1/{division}/hrm/Divisions and /api/v1/{division}/bulk/crm/Accounts and
// /Contacts, honouring $select, the bulk lists paged with __next links; Bearer tokens it handed out,
// 401 for any other.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace StubServer.Handlers
{
    public class ExactOnlineHandler : StubHandler
    {
        private readonly HashSet<string> accessTokens = new HashSet<string>();
        private readonly HashSet<string> refreshTokens = new HashSet<string>();

        private JObject Section => (JObject)Data["exactonline"];

        private JToken ServerFor(string host) => Section?["servers"].FirstOrDefault(s => (string)s["host"] == host);

        public override bool Handles(string host) => ServerFor(host) != null;

        public override StubResponse Handle(StubRequest request)
        {
            if (request.Method == "POST" && request.Path == "/api/oauth2/token")
                return Token(request);
            lock (accessTokens)
                if (request.BearerToken == null || !accessTokens.Contains(request.BearerToken))
                    return StubResponse.Text(401, "Unauthorized");

            if (request.Path == "/api/v1/current/Me")
                return Results(new[] { Section["me"] }, request, null);
            var match = Regex.Match(request.Path, @"^/api/v1/(\d+)/(hrm/Divisions|bulk/crm/Accounts|bulk/crm/Contacts)$");
            var division = match.Success ? Section["divisions"].FirstOrDefault(d => (string)d["Code"] == match.Groups[1].Value) : null;
            if (division == null)
                return StubResponse.Text(404, "Unknown endpoint");
            switch (match.Groups[2].Value)
            {
                case "hrm/Divisions":
                    return Results(Section["divisions"].Select(d => new JObject(((JObject)d).Properties().Where(p => p.Value.Type != JTokenType.Array))), request, null);
                case "bulk/crm/Accounts":
                    return Results(division["accounts"], request, request.Host + request.Path);
                default:
                    return Results(division["contacts"], request, request.Host + request.Path);
            }
        }

        private StubResponse Token(StubRequest request)
        {
            var form = request.Form;
            var server = ServerFor(request.Host);
            if ((string)server["clientId"] != form["client_id"] || (string)server["clientSecret"] != form["client_secret"])
                return StubResponse.Json(new { error = "invalid_client" }, 401);
            lock (accessTokens)
            {
                var refreshToken = form["refresh_token"];
                if (form["grant_type"] != "refresh_token" ||
                    !(refreshTokens.Remove(refreshToken) || Section["refreshTokens"].Values<string>().Contains(refreshToken)))
                    return StubResponse.Json(new { error = "invalid_grant" }, 400);
                var answer = new { access_token = NewToken(), token_type = "bearer", expires_in = "600", refresh_token = NewToken() };
                accessTokens.Add(answer.access_token);
                refreshTokens.Add(answer.refresh_token);
                return StubResponse.Json(answer);
            }
        }

        /// <summary>
        /// {"d": {"results": [...]}} with the $select fields of the rows; with a next link base, one page
        /// of pageSize rows from $skiptoken on, and __next when more follow.
        /// </summary>
        private StubResponse Results(IEnumerable<JToken> rows, StubRequest request, string nextBase)
        {
            var select = request.Query["$select"]?.Split(',');
            var list = rows.ToList();
            var d = new JObject();
            if (nextBase != null)
            {
                int skip = int.TryParse(request.Query["$skiptoken"], out var s) ? s : 0;
                int size = (int)Section["pageSize"];
                if (skip + size < list.Count)
                    d["__next"] = "https://" + nextBase + "?" + (select == null ? "" : "$select=" + request.Query["$select"] + "&") + "$skiptoken=" + (skip + size);
                list = list.Skip(skip).Take(size).ToList();
            }
            d["results"] = new JArray(list.Select(row => select == null ? row
                : new JObject(((JObject)row).Properties().Where(p => select.Contains(p.Name)))));
            return StubResponse.Json(new JObject { ["d"] = d });
        }
    }
}
