// Stand-in for the ScibuLIVE token endpoint (010): POST /token with the password grant on the
// tenant's host; username, password, client_id, client_secret, grant_type and device are checked
// against the "scibuLive" section of the data file (400 invalid_grant / 401 invalid_client).
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StubServer.Handlers
{
    public class ScibuLiveHandler : StubHandler
    {
        private JToken Tenant(string host) =>
            Data["scibuLive"]?["tenants"]?.FirstOrDefault(t => (string)t["host"] == host);

        public override bool Handles(string host) => Tenant(host) != null;

        public override StubResponse Handle(StubRequest request)
        {
            var tenant = Tenant(request.Host);
            var form = request.Form;
            if (request.Method != "POST" || request.Path != "/token")
                return StubResponse.Text(404, "Unknown endpoint");
            if (form["client_id"] != (string)tenant["clientId"] || form["client_secret"] != (string)tenant["clientSecret"])
                return StubResponse.Json(new { error = "invalid_client" }, 401);
            if (form["grant_type"] != "password" || string.IsNullOrEmpty(form["device"]) ||
                form["username"] != (string)tenant["username"] || form["password"] != (string)tenant["password"])
                return StubResponse.Json(new { error = "invalid_grant" }, 400);
            return StubResponse.Json(new { access_token = NewToken(), token_type = "bearer", expires_in = 3600 });
        }
    }
}
