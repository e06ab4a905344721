/*
 * Tests the Salesforce COM wrappers and the datasource beneath them against the stub's Salesforce
 * data. Expected derives the rows an export should hold straight from the JSON: for Contact,
 * Account and Lead in that order, each record gives one row per phone-typed field that has a
 * value. Quoted writes a line in the quoted comma form used by RequestData and ExportData. Com
 * builds a wrapper, collects its log lines and applies the comma settings string. One test runs a
 * private stub server with changed batch size and records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BravaLor.Datasources.BridelixComDll;
using BravaLor.Datasources.Interface;
using BravaLor.Datasources.Salesforce.RUS2015;
using Newtonsoft.Json.Linq;
using SalesforceDatasourceDll;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>014's COM classes and, under them, 002's Datasource rules through 003's endpoints.</summary>
    [Collection("stub")]
    public class SalesforceComTests
    {
        private const string Credentials = "username=user@example.com,password=example-password,token=example-token";
        private readonly StubFixture stub;

        public SalesforceComTests(StubFixture stub) { this.stub = stub; }

        /// <summary>PhoneNumber, PhoneLabel, Identifier, DisplayName, Type of every non-empty phone field, Contact, Account, Lead.</summary>
        private static List<string[]> Expected(JObject data) =>
            new[] { "Contact", "Account", "Lead" }.Where(o => data["salesforce"]["objects"][o] != null).SelectMany(o =>
                data["salesforce"]["objects"][o]["records"].SelectMany(r =>
                    ((JObject)data["salesforce"]["objects"][o]["fields"]).Properties()
                        .Where(f => (string)f.Value == "phone" && !string.IsNullOrEmpty((string)r[f.Name]))
                        .Select(f => new[] { (string)r[f.Name], f.Name, (string)r["Id"], (string)r["Name"], o }))).ToList();

        /// <summary>
        /// Every value is quoted and inner quotes are doubled, so a value holding a quote or a
        /// comma stays one field.
        /// </summary>
        private static string Quoted(IEnumerable<string> values) => string.Join(",", values.Select(v => "\"" + v.Replace("\"", "\"\"") + "\""));

        private static T Com<T>(string settings, List<string> log) where T : DatasourceBridelixComDll, new()
        {
            var com = new T();
            // OnLog passes single strings here, so List.Add can be subscribed directly.
            com.OnLog += log.Add;
            com.SetSettings(settings);
            return com;
        }

        [Fact]
        public void TestIsEmptyWhenSignedInAndNotAuthorizedForAWrongToken()
        {
            var log = new List<string>();
            Assert.Equal("", Com<SalesforceDatasourceBridelixComDll>(Credentials, log).Test());
            Assert.Equal("Not authorized. Please check the your credentials, token and soapUrl",
                Com<SalesforceDatasourceBridelixComDll>(Credentials.Replace("example-token", "wrong"), log).Test());
        }

        [Fact]
        public void RequestDataGivesNamesTypeCodesAndRecordsQuotedAgain()
        {
            // RequestData gives one quoted line whose fields are themselves quoted lines, namely
            // labels, type codes and then records, so the expected text is Quoted applied to the
            // quoted rows.
            var rows = new List<string> { Quoted(new[] { "PhoneNumber", "PhoneLabel", "Identifier", "DisplayName", "Type" }), Quoted(new[] { "S", "C", "C", "C", "C" }) };
            // Take(4) matches RequestData(4): four records after the two header lines.
            rows.AddRange(Expected(StubFixture.SampleData()).Take(4).Select(Quoted));
            Assert.Equal(Quoted(rows), Com<SalesforceDatasourceBridelixComDll>(Credentials, new List<string>()).RequestData(4));
        }

        [Fact]
        public void ExportWritesEveryRecordAcrossBatchesAndAFailingEndpointIsLoggedWhileTheRestAreRead()
        {
            var data = StubFixture.SampleData();
            var objects = (JObject)data["salesforce"]["objects"];
            // With Account removed its endpoint fails; the test expects that to be logged while
            // Contact and Lead are still read.
            objects.Remove("Account");
            objects["Contact"]["records"] = new JArray(Enumerable.Range(1, 260).Select(i => new JObject
            {
                ["Id"] = "003B" + i.ToString("D5"), ["Name"] = "Contact " + i, ["Email"] = null,
                ["Phone"] = "+31 20 555 " + i.ToString("D4"), ["MobilePhone"] = "+31 6 555 " + i.ToString("D4")
            }));
            // 260 contacts with a batch size of 200 force a second batch of 60.
            data["salesforce"]["batchSize"] = 200;
            // A lead without a phone number: its endpoint ends with no records, and no error.
            objects["Lead"]["records"][0]["Phone"] = null;
            var file = Path.GetTempFileName();
            var log = new List<string>();
            // The soapurl setting sends the login to the private server that holds this changed
            // data.
            using (var server = new StubServer.StubServer(data).Start())
                Assert.True(Com<SalesforceDatasourceBridelixComDll>(Credentials + ",soapurl=" + server.BaseAddress + "login.salesforce.com/services/Soap/u/37.0", log).ExportData(file));

            var expected = Expected(data);
            // The file starts with the labels but has no type-code line, then holds every expected
            // row in order.
            Assert.Equal(new[] { Quoted(new[] { "PhoneNumber", "PhoneLabel", "Identifier", "DisplayName", "Type" }) }.Concat(expected.Select(Quoted)), File.ReadAllLines(file));
            Assert.Contains(log, line => line.Contains("Exception in endpoint: Account"));
            Assert.DoesNotContain(log, line => line.Contains("Exception in endpoint: Lead"));
            File.Delete(file);
        }

        [Fact]
        public void VersionPicksTheDatasource()
        {
            var log = new List<string>();
            // version=2015 selects SalesforceDatasource, recognised by the prefix of its log
            // lines; without a version the backwards compatible datasource runs.
            Assert.Equal("", Com<SalesforceDatasourceBackCompBridelixComDll>(Credentials + ",version=2015", log).Test());
            Assert.Contains(log, line => line.Contains(" SalesforceDatasource> "));
            Assert.DoesNotContain(log, line => line.Contains("SalesforceBackwardsCompatibleDatasource> "));
            log.Clear();
            Assert.Equal("", Com<SalesforceDatasourceBackCompBridelixComDll>(Credentials, log).Test());
            Assert.Contains(log, line => line.Contains(" SalesforceBackwardsCompatibleDatasource> "));
        }

        [Fact]
        public void PreviewThenToFilesGiveTheNextRecordsAsJsonLinesUntilAShortBatch()
        {
            var expected = Expected(StubFixture.SampleData()).Select(r => new JObject
            {
                ["PhoneNumber"] = r[0], ["PhoneLabel"] = r[1], ["Identifier"] = r[2], ["DisplayName"] = r[3], ["Type"] = r[4]
            }.ToString(Newtonsoft.Json.Formatting.None)).ToList();
            IDatasource datasource = new SalesforceDatasource("{\"UserName\":\"user@example.com\",\"Password\":\"example-password\",\"Token\":\"example-token\"}");
            // Preview(2) returns the first two rows as compact JSON lines joined by
            // Environment.NewLine.
            Assert.Equal(string.Join(Environment.NewLine, expected.Take(2)), datasource.Preview(2));

            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // ToFiles goes on after the two previewed rows, writing up to five rows per file with
            // a four-digit counter; the expected names fix three files.
            var files = datasource.ToFiles(folder, "sf", 5).ToList();
            Assert.Equal(new[] { "sf0000.txt", "sf0001.txt", "sf0002.txt" }, files.Select(Path.GetFileName));
            Assert.Equal(expected.Skip(2), files.SelectMany(File.ReadAllLines));
            Directory.Delete(folder, true);
        }
    }
}
