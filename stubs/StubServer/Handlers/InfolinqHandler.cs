// Stand-in for the Infolinq API (008): GET /api/token gives a token to a known X-Code (the one that
// code had before goes stale); GET /api with a known X-Code and a current X-Access-Token returns the
// contact array of the "infolinq" section of the data file. A stale or unknown token gets 401, an
// unknown X-Code 403.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StubServer.Handlers
{
    public class InfolinqHandler : StubHandler
    {
        private readonly Dictionary<string, string> currentTokens = new Dictionary<string, string>();

        private JToken Section => Data["infolinq"];

        public override bool Handles(string host) => Section != null && (string)Section["host"] == host;

        public override StubResponse Handle(StubRequest request)
        {
            var code = request.Headers["X-Code"];
            if (request.Method != "GET" || (request.Path != "/api" && request.Path != "/api/token"))
                return StubResponse.Text(404, "Unknown endpoint");
            if (!Section["xCodes"].Values<string>().Contains(code))
                return StubResponse.Json(new { error = "Unknown X-Code" }, 403);
            lock (currentTokens)
            {
                if (request.Path == "/api/token")
                {
                    currentTokens[code] = NewToken();
                    return StubResponse.Json(new { token = currentTokens[code] });
                }
                if (!currentTokens.TryGetValue(code, out var token) || token != request.Headers["X-Access-Token"])
                    return StubResponse.Json(new { error = "Invalid or expired token" }, 401);
            }
            return StubResponse.Json(Section["contacts"]);
        }
    }
}
