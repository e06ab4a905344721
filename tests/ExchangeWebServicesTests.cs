/*
 * Exercises ExchangeWebServices, configured by a comma settings string, against the stub mailbox.
 * Connected builds a client from a password and a service URL. Split parses one line of the quoted
 * comma text that RequestData and ExportData produce; it is applied twice to RequestData because
 * each row is itself a quoted field of one outer line. Some tests change the stub's shared JSON in
 * place and restore it in finally, so later tests in the collection see the original mailbox and
 * server version.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EWSDatasourceDll;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("stub")]
    public class ExchangeWebServicesTests
    {
        private const string ServiceUrl = "https://mail.ews.example/EWS/Exchange.asmx";
        /// <summary>
        /// The ten column labels, in the order every header row holds them.
        /// </summary>
        private static readonly string[] Labels =
            { "GivenName", "MiddleName", "Surname", "FullName", "BusinessPhone", "HomePhone", "MobilePhone", "StoreId", "EntryId", "OwaUrl" };

        private readonly StubFixture stub;

        public ExchangeWebServicesTests(StubFixture stub) { this.stub = stub; }

        private static ExchangeWebServices Connected(string password = "anna-secret", string serviceUrl = ServiceUrl)
        {
            var ews = new ExchangeWebServices();
            // The parts are joined with commas and '=' is not escaped; the test with a password
            // containing '=' checks that such a value still gets through.
            ews.SetSettings("username=anna@ews.example,password=" + password + ",serviceurl=" + serviceUrl);
            return ews;
        }

        /// <summary>The fields of one comma text line: each quoted, inner quotes doubled.</summary>
        private static List<string> Split(string text)
        {
            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            // Trace for "a""b",c in quotes: the doubled quote inside the quoted field appends one
            // quote and skips the second, and the comma after the closing quote splits, giving a"b
            // and c.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted && c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (c == '"') quoted = !quoted;
                else if (c == ',' && !quoted) { fields.Add(field.ToString()); field.Clear(); }
                else field.Append(c);
            }
            // The last field has no trailing comma, so it is added after the loop; an empty text
            // gives one empty field.
            fields.Add(field.ToString());
            return fields;
        }

        /// <summary>
        /// Two lowercase hex digits per char, matching the StoreId text only for chars below 256.
        /// </summary>
        private static string Hex(string text) => string.Concat(text.Select(c => ((int)c).ToString("x2")));

        [Fact]
        public void TestIsEmptyWhenBoundAndNamesTheBindOnAWrongPassword()
        {
            Assert.Equal("", Connected().Test());
            Assert.Equal("", Connected(serviceUrl: "").Test()); // the service url found by autodiscover
            Assert.Equal("Bind to contacts folder failed. Check the credentials", Connected("wrong").Test());

            var mailbox = stub.Server.Data["ews"]["mailboxes"][0];
            mailbox["password"] = "anna=secret";
            try { Assert.Equal("", Connected("anna=secret").Test()); }
            finally { mailbox["password"] = "anna-secret"; }
        }

        [Fact]
        public void RequestDataGivesLabelsFieldMapAndARowAContact()
        {
            var rows = Split(Connected().RequestData(2)).Select(Split).ToList();

            Assert.Equal(4, rows.Count);
            Assert.Equal(Labels, rows[0]);
            // The second row holds one code per column: S for the three phone columns, C for the
            // rest.
            Assert.Equal(new[] { "C", "C", "C", "C", "S", "S", "S", "C", "C", "C" }, rows[1]);
            var jan = rows[2];
            Assert.Equal(new[] { "Jan", "de", "Vries", "Jan de Vries", "+31 20 555 0101", "", "+31 6 5550 0102" }, jan.Take(7));
            Assert.StartsWith("0000000038A1BB1005E5101AA1BB08002B2A56C2", jan[7]);
            // The StoreId must end with the hex of the host and of a mailbox path, each followed
            // by 00.
            Assert.EndsWith(Hex("mail.ews.example") + "00" + Hex("/o=Example/ou=Exchange Administrative Group/cn=Recipients/cn=anna") + "00", jan[7]);
            Assert.Equal("000000005A1C0B2E9D3F4A6B8C7D0E1F2A3B4C5D07000001", jan[8]);
            Assert.Equal("https://mail.ews.example/owa/?ItemID=AAMkAGE1-contact-1&exvsurl=1&viewmodel=PersonaCardViewModelFactory", jan[9]);
            Assert.Equal(new[] { "Eva", "", "Bakker", "Eva Bakker", "", "+31 30 555 0201", "" }, rows[3].Take(7));

            // No contact asked for: the labels and the field map alone.
            Assert.Equal(new List<string>[] { Labels.ToList(), rows[1] }, Split(Connected().RequestData(0)).Select(Split));
        }

        [Fact]
        public void ExportDataWritesTheLabelsAndEveryContactButNoOtherItem()
        {
            var file = Path.GetTempFileName();
            try
            {
                Assert.True(Connected().ExportData(file));
                var lines = File.ReadAllLines(file).Select(Split).ToList();
                // The folder holds three items; the distribution list adds no row.
                Assert.Equal(3, lines.Count);
                Assert.Equal(Labels, lines[0]);
                Assert.Equal(new[] { "Jan de Vries", "Eva Bakker" }, lines.Skip(1).Select(line => line[3]));
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void OwaUrlIsBuiltFromTheItemIdOnEarlyVersion15Builds()
        {
            var version = (JObject)stub.Server.Data["ews"]["serverVersion"];
            var saved = (JObject)version.DeepClone();
            // Build 700.5 makes the contact's OWA link take the fragment form asserted below;
            // finally puts the saved version back.
            version["MajorBuildNumber"] = 700;
            version["MinorBuildNumber"] = 5;
            try
            {
                // RequestData(1) gives the labels, the field map and one contact, so index 2 is
                // that contact.
                var row = Split(Split(Connected().RequestData(1))[2]);
                Assert.Equal("https://mail.ews.example/owa/#viewmodel=_y.$Ep&ItemID=AAMkAGE1-contact-1", row[9]);
            }
            finally { version.Replace(saved); }
        }
    }
}
