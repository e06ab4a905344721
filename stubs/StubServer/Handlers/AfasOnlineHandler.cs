// Stand-in for the AFAS Online GetConnector SOAP service (001's GetConnector proxy): GetDataWithOptions
// checks the environment, user and password against the "afasOnline" section of the data file (a SOAP
// fault when wrong), honours the Skip and Take of its <Options> and returns the connector's rows as
// one XML string: <AfasGetConnector><CONNECTOR>field elements</CONNECTOR>...</AfasGetConnector>.
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace StubServer.Handlers
{
    public class AfasOnlineHandler : StubHandler
    {
        private static readonly XNamespace Soap = StubResponse.SoapEnvelope;
        private static readonly XNamespace Service = "http://environment.connectors.example/";

        private JObject Section => (JObject)Data["afasOnline"];

        public override bool Handles(string host) => Section != null && (string)Section["host"] == host;

        public override StubResponse Handle(StubRequest request)
        {
            if (request.Method != "POST" || request.Path != (string)Section["path"])
                return StubResponse.Text(404, "Unknown endpoint");
            var call = XDocument.Parse(request.Body).Descendants(Soap + "Body").Elements().FirstOrDefault();
            if (call?.Name != Service + "GetDataWithOptions")
                return Fault("soap:Client", "Unknown operation");
            string Argument(string name) => (string)call.Element(Service + name) ?? "";

            var environment = Section["environments"].FirstOrDefault(e =>
                (string)e["environmentId"] == Argument("environmentId") && (string)e["userId"] == Argument("userId") &&
                (string)e["password"] == Argument("password"));
            if (environment == null)
                return Fault("soap:Client", "Invalid environment, user or password");
            var connector = Argument("connectorId");
            var rows = environment["connectors"]?[connector] as JArray;
            if (rows == null)
                return Fault("soap:Client", "Unknown connector " + connector);

            var options = Argument("options");
            var optionsXml = options == "" ? new XElement("Options") : XElement.Parse(options);
            int skip = (int?)optionsXml.Element("Skip") ?? 0;
            int take = (int?)optionsXml.Element("Take") ?? rows.Count;
            var result = new XElement("AfasGetConnector", rows.Skip(skip).Take(take).Select(row =>
                new XElement(connector, ((JObject)row).Properties().Select(field => new XElement(field.Name, (string)field.Value)))));

            return StubResponse.Soap(new XElement(Service + "GetDataWithOptionsResponse",
                new XElement(Service + "GetDataWithOptionsResult", result.ToString(SaveOptions.DisableFormatting))));
        }

        private static StubResponse Fault(string code, string message) =>
            StubResponse.Soap(new XElement(Soap + "Fault", new XElement("faultcode", code), new XElement("faultstring", message)), 500);
    }
}
