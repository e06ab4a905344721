// Stand-in for a PipeDrive company's API v1 (009): /v1/persons, /v1/deals and /v1/leads paged by
// start and limit, and /v1/users, from the "pipedrive" section of the data file; api_token checked.
// Persons and deals carry additional_data.pagination and give data null past the end; leads carry
// start, limit and more_items_in_collection in additional_data and give an empty list there.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StubServer.Handlers
{
    public class PipeDriveHandler : StubHandler
    {
        private JObject Section => (JObject)Data["pipedrive"];

        public override bool Handles(string host) => Section != null && (string)Section["host"] == host;

        public override StubResponse Handle(StubRequest request)
        {
            if (request.Query["api_token"] != (string)Section["apiToken"])
                return StubResponse.Json(new { success = false, error = "unauthorized access", errorCode = 401 }, 401);
            string collection = request.Method == "GET" && request.Path.StartsWith("/v1/") ? request.Path.Substring(4) : null;
            if (collection == "users")
                return StubResponse.Json(new JObject { ["success"] = true, ["data"] = Section["users"] });
            if (collection != "persons" && collection != "deals" && collection != "leads")
                return StubResponse.Text(404, "Unknown endpoint");

            var items = (JArray)Section[collection];
            int start = int.TryParse(request.Query["start"], out var s) ? s : 0;
            int limit = int.TryParse(request.Query["limit"], out var l) ? l : 100;
            var page = new JArray(items.Skip(start).Take(limit));
            bool more = start + page.Count < items.Count;
            var pagination = new JObject { ["start"] = start, ["limit"] = limit, ["more_items_in_collection"] = more };
            if (collection == "leads")
                return StubResponse.Json(new JObject { ["success"] = true, ["data"] = page, ["additional_data"] = pagination });
            if (more)
                pagination["next_start"] = start + page.Count;
            return StubResponse.Json(new JObject
            {
                ["success"] = true,
                ["data"] = page.Count > 0 ? (JToken)page : JValue.CreateNull(),
                ["additional_data"] = new JObject { ["pagination"] = pagination }
            });
        }
    }
}
