// Stand-in for the Salesforce partner SOAP API (003's SforceService, API 37.0), from the "salesforce"
// section of the data file: login checks the user and its password plus token and answers a
// serverUrl on this stub and a session id; describeGlobal, describeSObject, query ("select f1,f2 from
// Object" or "select COUNT() from Object"), queryMore (batchSize records a batch, a locator while not
// done) and logout need a live session. Anything refused gets a SOAP fault.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace StubServer.Handlers
{
    public class SalesforceHandler : StubHandler
    {
        private static readonly XNamespace Env = StubResponse.SoapEnvelope;
        private static readonly XNamespace Partner = "urn:partner.soap.sforce.com";
        private static readonly XNamespace SObject = "urn:sobject.partner.soap.sforce.com";
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        private readonly HashSet<string> sessions = new HashSet<string>();
        private readonly Dictionary<string, (string Object, string[] Fields, int Offset)> cursors =
            new Dictionary<string, (string, string[], int)>();

        private JObject Section => (JObject)Data["salesforce"];
        private JObject Objects => (JObject)Section["objects"];

        public override bool Handles(string host) =>
            Section != null && (host == (string)Section["loginHost"] || host == (string)Section["instanceHost"]);

        public override StubResponse Handle(StubRequest request)
        {
            if (request.Method != "POST" || !request.Path.StartsWith("/services/Soap/u/"))
                return StubResponse.Text(404, "Unknown endpoint");
            var envelope = XDocument.Parse(request.Body).Root;
            var call = envelope.Element(Env + "Body").Elements().First();
            string Arg(string name) => (string)call.Elements().FirstOrDefault(e => e.Name.LocalName == name);
            var sessionId = (string)envelope.Descendants().FirstOrDefault(e => e.Name.LocalName == "sessionId");
            lock (sessions)
            {
                if (call.Name.LocalName == "login")
                    return Login(Arg("username"), Arg("password"));
                if (sessionId == null || !sessions.Contains(sessionId))
                    return Fault("INVALID_SESSION_ID", "Invalid Session ID found in SessionHeader: Illegal Session");
                switch (call.Name.LocalName)
                {
                    case "logout":
                        sessions.Remove(sessionId);
                        return Result("logout");
                    case "describeGlobal":
                        return Result("describeGlobal", Objects.Properties().Select(o => new XElement(Partner + "sobjects",
                            new XElement(Partner + "name", o.Name),
                            new XElement(Partner + "queryable", (bool?)o.Value["queryable"] ?? true))));
                    case "describeSObject":
                        var name = Arg("sObjectType");
                        if (!(Objects[name] is JObject described))
                            return Fault("INVALID_TYPE", "sObject type '" + name + "' is not supported.");
                        return Result("describeSObject", ((JObject)described["fields"]).Properties().Select(f => new XElement(Partner + "fields",
                                new XElement(Partner + "name", f.Name), new XElement(Partner + "type", (string)f.Value))),
                            new XElement(Partner + "name", name));
                    case "query":
                        return Query(Arg("queryString"));
                    case "queryMore":
                        if (!cursors.TryGetValue(Arg("queryLocator") ?? "", out var cursor))
                            return Fault("INVALID_QUERY_LOCATOR", "invalid query locator");
                        cursors.Remove(Arg("queryLocator"));
                        return Page("queryMore", cursor.Object, cursor.Fields, cursor.Offset);
                    default:
                        return Fault("UNKNOWN_EXCEPTION", "Unknown operation " + call.Name.LocalName);
                }
            }
        }

        private StubResponse Login(string username, string password)
        {
            var user = Section["users"].FirstOrDefault(u =>
                (string)u["username"] == username && (string)u["password"] + (string)u["token"] == password);
            if (user == null)
                return Fault("INVALID_LOGIN", "Invalid username, password, security token; or user locked out.");
            var sessionId = NewToken();
            sessions.Add(sessionId);
            return Result("login",
                new XElement(Partner + "serverUrl", Server.BaseAddress + Section["instanceHost"] + "/services/Soap/u/37.0"),
                new XElement(Partner + "sessionId", sessionId));
        }

        private StubResponse Query(string soql)
        {
            // Only a bare select list and object name parse here; the partner API also takes
            // where, order by and limit clauses, which this stub faults as malformed.
            var match = Regex.Match(soql ?? "", @"^\s*select\s+(.+?)\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                return Fault("MALFORMED_QUERY", "unexpected token in: " + soql);
            var name = match.Groups[2].Value;
            if (!(Objects[name] is JObject queried))
                return Fault("INVALID_TYPE", "sObject type '" + name + "' is not supported.");
            if (Regex.IsMatch(match.Groups[1].Value, @"^count\(\s*\)$", RegexOptions.IgnoreCase))
                return Result("query", new XElement(Partner + "done", true),
                    new XElement(Partner + "queryLocator", new XAttribute(Xsi + "nil", true)),
                    new XElement(Partner + "size", ((JArray)queried["records"]).Count));
            var fields = match.Groups[1].Value.Split(',').Select(f => f.Trim()).ToArray();
            // Object and field names must match the data file's case exactly here, whereas SOQL
            // treats them case-insensitively.
            var unknown = fields.FirstOrDefault(f => queried["fields"][f] == null);
            if (unknown != null)
                return Fault("INVALID_FIELD", "No such column '" + unknown + "' on entity '" + name + "'.");
            return Page("query", name, fields, 0);
        }

        /// <summary>One batch from offset on; while records are left, a locator that queryMore takes.</summary>
        private StubResponse Page(string operation, string name, string[] fields, int offset)
        {
            var records = (JArray)Objects[name]["records"];
            // The batch size comes from the data file; a QueryOptions batchSize header in the
            // request is ignored here, though the partner API honours it.
            var batch = records.Skip(offset).Take((int)Section["batchSize"]).ToList();
            bool done = offset + batch.Count >= records.Count;
            string locator = null;
            if (!done)
            {
                locator = NewToken() + "-" + (offset + batch.Count);
                cursors[locator] = (name, fields, offset + batch.Count);
            }
            // As the partner API answers: the Id element, then each selected field in order (Id again
            // when it is selected), a missing value as nil.
            return Result(operation,
                new XElement(Partner + "done", done),
                new XElement(Partner + "queryLocator", locator ?? (object)new XAttribute(Xsi + "nil", true)),
                batch.Select(record => new XElement(Partner + "records",
                    new XElement(SObject + "type", name),
                    Value("Id", record["Id"]),
                    fields.Select(f => Value(f, record[f])))),
                new XElement(Partner + "size", records.Count));
        }

        private static XElement Value(string field, JToken value) =>
            value == null || value.Type == JTokenType.Null
                ? new XElement(SObject + field, new XAttribute(Xsi + "nil", true))
                : new XElement(SObject + field, (string)value);

        private static StubResponse Result(string operation, params object[] content) =>
            StubResponse.Soap(new XElement(Partner + (operation + "Response"),
                operation == "logout" ? null : new XElement(Partner + "result", content)));

        private static StubResponse Fault(string code, string message) =>
            StubResponse.Soap(new XElement(Env + "Fault",
                new XAttribute(XNamespace.Xmlns + "sf", "urn:fault.partner.soap.sforce.com"),
                new XElement("faultcode", "sf:" + code),
                new XElement("faultstring", code + ": " + message)), 500);
    }
}
