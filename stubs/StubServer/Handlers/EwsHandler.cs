// Stand-in for an Exchange server's EWS and autodiscover endpoints, as the EWS stand-in
// (stubs/Microsoft.Exchange.WebServices) calls them: JSON POSTs with Basic credentials, checked
// against the mailboxes of the "ews" section of the data file (401 when wrong).
// /EWS/Exchange.asmx: {"Operation": "GetFolder" | "FindItems" | "GetItem", "Shape", "Properties",
// "ExtendedProperties", ...}; every answer carries the server's version. Items and folders come
// back with the id and item class, the first-class properties when the shape asks for them, and
// the properties and extended property tags named.
// /autodiscover/autodiscover.svc, on the host or the autodiscover host: {"User", "Settings"}: the
// settings of that user's mailbox.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StubServer.Handlers
{
    public class EwsHandler : StubHandler
    {
        private static readonly string[] FirstClassProperties = { "Subject", "CompleteName", "PhoneNumbers" };

        private JObject Section => (JObject)Data["ews"];

        public override bool Handles(string host) =>
            Section != null && ((string)Section["host"] == host || (string)Section["autodiscoverHost"] == host);

        public override StubResponse Handle(StubRequest request)
        {
            var (user, password) = request.BasicCredentials;
            var mailbox = Section["mailboxes"].FirstOrDefault(m => (string)m["username"] == user && (string)m["password"] == password);
            if (request.Method != "POST")
                return StubResponse.Text(404, "Unknown endpoint");
            if (mailbox == null)
                return StubResponse.Text(401, "Unauthorized");
            var body = JObject.Parse(request.Body);
            switch (request.Path.ToLowerInvariant())
            {
                case "/autodiscover/autodiscover.svc":
                    return Autodiscover(body);
                case "/ews/exchange.asmx":
                    return Ews(body, mailbox);
                default:
                    return StubResponse.Text(404, "Unknown endpoint");
            }
        }

        private StubResponse Autodiscover(JObject body)
        {
            var mailbox = Section["mailboxes"].FirstOrDefault(m => (string)m["username"] == (string)body["User"]);
            if (mailbox == null)
                return StubResponse.Json(new JObject { ["ErrorCode"] = "InvalidUser", ["ErrorMessage"] = "Invalid user: '" + body["User"] + "'", ["Settings"] = new JObject() });
            var settings = new JObject();
            foreach (var name in body["Settings"].Values<string>().Where(name => mailbox["settings"][name] != null))
                settings[name] = mailbox["settings"][name];
            return StubResponse.Json(new JObject { ["ErrorCode"] = "NoError", ["Settings"] = settings });
        }

        private StubResponse Ews(JObject body, JToken mailbox)
        {
            var answer = new JObject { ["ServerVersion"] = Section["serverVersion"] };
            switch ((string)body["Operation"])
            {
                case "GetFolder":
                    var folder = (JArray)mailbox["folders"][(string)body["Folder"]];
                    if (folder == null)
                        return Fault("ErrorFolderNotFound");
                    answer["Folder"] = new JObject { ["Id"] = (string)body["Folder"] };
                    if (body["Properties"].Values<string>().Contains("TotalCount"))
                        answer["Folder"]["TotalCount"] = folder.Count;
                    return StubResponse.Json(answer);
                case "FindItems":
                    var items = (JArray)mailbox["folders"][(string)body["Folder"]];
                    if (items == null)
                        return Fault("ErrorFolderNotFound");
                    int offset = (int)body["Offset"], max = (int)body["MaxEntries"];
                    answer["Items"] = new JArray(items.Skip(offset).Take(max).Select(item => Project((JObject)item, body)));
                    answer["TotalItemsInView"] = items.Count;
                    answer["MoreAvailable"] = offset + max < items.Count;
                    return StubResponse.Json(answer);
                case "GetItem":
                    var found = mailbox["folders"].Values().SelectMany(f => f).FirstOrDefault(item => (string)item["Id"] == (string)body["Id"]);
                    if (found == null)
                        return Fault("ErrorItemNotFound");
                    answer["Item"] = Project((JObject)found, body);
                    return StubResponse.Json(answer);
                default:
                    return Fault("ErrorInvalidOperation");
            }
        }

        private static JObject Project(JObject item, JObject body)
        {
            var names = body["Properties"].Values<string>().ToList();
            if ((string)body["Shape"] == "FirstClassProperties")
                names.AddRange(FirstClassProperties);
            var projected = new JObject { ["Id"] = item["Id"], ["ItemClass"] = item["ItemClass"] };
            foreach (var name in names.Where(name => item[name] != null))
                projected[name] = item[name];
            var extended = new JObject();
            foreach (var tag in body["ExtendedProperties"].Values<string>().Where(tag => item["ExtendedProperties"]?[tag] != null))
                extended[tag] = item["ExtendedProperties"][tag];
            if (extended.Count > 0)
                projected["ExtendedProperties"] = extended;
            return projected;
        }

        /// <summary>
        /// Errors come back as HTTP 500 here; EWS reports ErrorFolderNotFound and ErrorItemNotFound
        /// in a response message of an HTTP 200 answer.
        /// </summary>
        private static StubResponse Fault(string responseCode) =>
            StubResponse.Json(new JObject { ["ResponseCode"] = responseCode }, 500);
    }
}
