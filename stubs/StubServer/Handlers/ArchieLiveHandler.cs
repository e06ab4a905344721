// Stand-in for the ArchieLIVE API (006): POST /api/authenticate?api_key=KEY with the user's Basic
// credentials, checked against the "archieLive" section of the data file; 401 when either is wrong.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StubServer.Handlers
{
    public class ArchieLiveHandler : StubHandler
    {
        private JToken Section => Data["archieLive"];

        public override bool Handles(string host) => Section != null && (string)Section["host"] == host;

        public override StubResponse Handle(StubRequest request)
        {
            if (request.Method != "POST" || request.Path != "/api/authenticate")
                return StubResponse.Text(404, "Unknown endpoint");
            var (user, password) = request.BasicCredentials;
            bool known = Section["users"].Any(u => (string)u["username"] == user && (string)u["password"] == password);
            if (request.Query["api_key"] != (string)Section["apiKey"] || !known)
                return StubResponse.Json(new { error = "Invalid credentials" }, 401);
            return StubResponse.Json(new { token = NewToken() });
        }
    }
}
