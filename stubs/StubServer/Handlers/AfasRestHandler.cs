// Stand-in for the AFAS Profit REST services (005): per environment host, "metainfo" lists the
// GetConnectors and "connectors/{id}?skip=&take=" pages a connector's rows, from the "afasRest"
// section of the data file. Every call needs "Authorization: AfasToken <base64 of the token XML>"
// with the environment's token; else 401.
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace StubServer.Handlers
{
    public class AfasRestHandler : StubHandler
    {
        private const string ServicesPath = "/profitrestservices/";

        private JToken Environment(string host) =>
            Data["afasRest"]?["environments"]?.FirstOrDefault(e => (string)e["host"] == host);

        public override bool Handles(string host) => Environment(host) != null;

        public override StubResponse Handle(StubRequest request)
        {
            var environment = Environment(request.Host);
            var header = request.Headers["Authorization"] ?? "";
            string token = null;
            if (header.StartsWith("AfasToken "))
            {
                try { token = Encoding.ASCII.GetString(Convert.FromBase64String(header.Substring(10))); }
                catch (FormatException) { }
            }
            if (token != (string)environment["token"])
                return StubResponse.Json(new { externalMessage = "Unauthorized" }, 401);

            var path = request.Path.ToLowerInvariant();
            if (request.Method != "GET" || !path.StartsWith(ServicesPath))
                return StubResponse.Text(404, "Unknown endpoint");
            var resource = request.Path.Substring(ServicesPath.Length);
            if (resource.Equals("metainfo", StringComparison.OrdinalIgnoreCase))
                return StubResponse.Json(new JObject(
                    new JProperty("updateConnectors", new JArray()),
                    new JProperty("getConnectors", new JArray(environment["connectors"].Select(c => new JObject(
                        new JProperty("id", c["id"]), new JProperty("description", c["id"])))))));

            if (!resource.StartsWith("connectors/", StringComparison.OrdinalIgnoreCase))
                return StubResponse.Text(404, "Unknown endpoint");
            var connector = environment["connectors"].FirstOrDefault(c => (string)c["id"] == resource.Substring("connectors/".Length));
            if (connector == null)
                return StubResponse.Json(new { externalMessage = "Unknown connector" }, 404);
            int skip = int.TryParse(request.Query["skip"], out var s) ? s : 0;
            int take = int.TryParse(request.Query["take"], out var t) ? t : 100;
            var rows = connector["rows"].Skip(skip);
            if (take >= 0) rows = rows.Take(take);
            return StubResponse.Json(new JObject(new JProperty("skip", skip), new JProperty("take", take), new JProperty("rows", new JArray(rows))));
        }
    }
}
