// Stand-in for Zoho CRM (013) at the "zoho" section's domain suffix: the accounts server's token
// endpoint (accounts.zoho{domain}/oauth/v2/token, refresh_token grant for a client and one of its
// refresh tokens; a new access token each time) and the CRM v2 API (www.zohoapis{domain}/crm/v2/
// {module}: the section's modules (Contacts, Leads, Accounts), names case-insensitive, `page` and
// `per_page` (at most 200), 204 past the last page), which takes only the access tokens it issued
// in the `Zoho-oauthtoken` Authorization header.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StubServer.Handlers
{
    public class ZohoHandler : StubHandler
    {
        private readonly HashSet<string> accessTokens = new HashSet<string>();

        private JObject Section => (JObject)Data["zoho"];

        public override bool Handles(string host) =>
            Section != null && (host == "accounts.zoho" + (string)Section["domain"] || host == "www.zohoapis" + (string)Section["domain"]);

        public override StubResponse Handle(StubRequest request)
        {
            if (request.Host.StartsWith("accounts."))
                return request.Method == "POST" && request.Path == "/oauth/v2/token" ? Token(request) : StubResponse.Text(404, "Unknown endpoint");
            const string prefix = "/crm/v2/";
            if (request.Method != "GET" || !request.Path.StartsWith(prefix))
                return StubResponse.Text(404, "Unknown endpoint");

            var header = request.Headers["Authorization"] ?? "";
            bool known;
            // Tokens this stub issues stay valid for its whole life, unlike Zoho access tokens,
            // which expire after an hour.
            lock (accessTokens)
                known = header.StartsWith("Zoho-oauthtoken ") && accessTokens.Contains(header.Substring(16));
            if (!known)
                return StubResponse.Json(new { code = "INVALID_TOKEN", details = new { }, message = "invalid oauth token", status = "error" }, 401);

            var module = ((JObject)Section["modules"]).Properties().FirstOrDefault(p =>
                string.Equals(p.Name, request.Path.Substring(prefix.Length), StringComparison.OrdinalIgnoreCase));
            if (module == null)
                return StubResponse.Json(new { code = "INVALID_MODULE", details = new { }, message = "the module name given seems to be invalid", status = "error" }, 400);

            int page = int.Parse(request.Query["page"] ?? "1");
            int perPage = Math.Min(int.Parse(request.Query["per_page"] ?? "200"), 200);
            var records = (JArray)module.Value;
            var data = records.Skip((page - 1) * perPage).Take(perPage).ToList();
            if (data.Count == 0)
                return StubResponse.Text(204, "");
            bool more = page * perPage < records.Count;
            return StubResponse.Json(new JObject(
                new JProperty("data", new JArray(data)),
                new JProperty("info", new JObject(
                    new JProperty("per_page", perPage), new JProperty("count", data.Count),
                    new JProperty("page", page), new JProperty("more_records", more)))));
        }

        private StubResponse Token(StubRequest request)
        {
            var form = request.Form;
            var client = Section["clients"].FirstOrDefault(c =>
                (string)c["clientId"] == form["client_id"] && (string)c["secret"] == form["client_secret"]);
            if (client == null)
                return StubResponse.Json(new { error = "invalid_client" }, 401);
            if (form["grant_type"] != "refresh_token" || !client["refreshTokens"].Values<string>().Contains(form["refresh_token"]))
                return StubResponse.Json(new { error = "invalid_code" }, 400);
            var accessToken = NewToken();
            lock (accessTokens)
                accessTokens.Add(accessToken);
            return StubResponse.Json(new { access_token = accessToken, api_domain = "https://www.zohoapis" + (string)Section["domain"], token_type = "Bearer", expires_in_sec = 3600 });
        }
    }
}
