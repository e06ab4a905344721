/*
 * Tests TDatasourceZohoCRMNew against the stub: an import of contacts, leads and accounts that
 * keeps records with an id and a read phone, the ActiveSettings info after sign-in, paging past
 * pages that keep no rows, and the errors for a refused token and missing settings. Rows have 19
 * columns matching GetFields, and assertions find columns by field identifier. Tests that bring
 * their own data start a second stub server and restore routing to the fixture's in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using BravaLor.Datasource2;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalteRia;

namespace BackEnd.Tests
{
    [Collection("stub")]
    public class ZohoTests
    {
        /// <summary>
        /// Lower-case keys here; the third test uses capitalised ones and both initialize.
        /// </summary>
        private const string Settings = "{\"domain\":\".eu\",\"refreshToken\":\"zoho-refresh\"}";
        private readonly StubFixture stub;

        public ZohoTests(StubFixture stub) { this.stub = stub; }

        [Fact]
        public void ImportGivesEachRecordWithAPhoneThenActiveSettings()
        {
            var datasource = new TDatasourceZohoCRMNew { IntegrationGuid = "zoho-1" };
            var log = new List<string>();
            datasource.OnLog += (sender, level, message) => log.Add(level + " " + message);
            datasource.OnProgress += (sender, status, index, total) => log.Add(status + " " + index);
            datasource.Initialize(Settings);

            var fields = datasource.GetFields();
            Assert.Equal(19, fields.Count);
            var batches = datasource.GetData(new TDatasourceDataRequest { RequestSize = 2 }).ToList();
            Assert.False(datasource.Failed);
            // Request size 2 does not cap every batch: the second holds three rows.
            Assert.Equal(new[] { 2, 3 }, batches.Select(b => b.Count));
            var rows = batches.SelectMany(b => b).ToList();
            Assert.Equal(new[] { "c1", "c2", "l1", "a1", "a2" }, rows.Select(r => r[0]));
            Assert.All(rows, r => Assert.Equal(19, r.Length));
            Assert.DoesNotContain(log, l => l.StartsWith("Error"));
            // The last event is progress at five, the number of rows read.
            Assert.Equal("Import 5", log.Last());

            var row = fields.Select(f => f.Identifier).ToList();
            // The link is built from the domain, the module and the record id.
            Assert.Equal("https://crm.zoho.eu/crm/EntityInfo.do?module=Contacts&id=c1", rows[0][row.IndexOf("PopUpUri")]);
            Assert.Equal("Example Holding", rows[0][row.IndexOf("Organization")]);
            // For c2 the first two phone columns are empty and the next two hold its numbers.
            Assert.Equal(new[] { "", "", "+31 30 555 0103", "+31 30 555 0104" }, rows[1].Skip(2).Take(4));
            // For account a2 the Type column carries the module name and Organization its parent's
            // name.
            Assert.Equal(new[] { "Example Daughter", "+31 20 555 0302", "Accounts", "Example Holding" },
                new[] { "DisplayName", "OtherPhone", "Type", "Organization" }.Select(f => rows[4][row.IndexOf(f)]));
            Assert.Equal("Postbus 10", rows[3][row.IndexOf("BillingAddress")]);

            var info = (IDictionary<string, object>)datasource.GetInfo("ActiveSettings");
            Assert.Equal(".eu", info["Domain"]);
            // ExpireAt lies about an hour after sign-in.
            Assert.InRange((DateTime)info["ExpireAt"], DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
            // Any key other than "ActiveSettings" gives null.
            Assert.Null(datasource.GetInfo("Other"));
        }

        [Fact]
        public void PagesWithoutKeptRowsAreReadPastAndTheEmptyPageEnds()
        {
            // Page 1 of the contacts (100) keeps none: no phone, or no id, or only the phones that
            // are not read; page 2 keeps the one with only Other_Phone. No leads at all.
            var data = StubFixture.SampleData();
            // Of the 100 contacts, i%3 0 has a phone but no id, 1 has an id but only Custom_Phone
            // and Asst_Phone, and 2 has an id and no phone; none makes a row.
            var contacts = new JArray(Enumerable.Range(1, 100).Select(i =>
                i % 3 == 0 ? new JObject { ["Phone"] = "+31 1 " + i } :
                i % 3 == 1 ? new JObject { ["id"] = "x" + i, ["Custom_Phone"] = "1", ["Asst_Phone"] = "2" } :
                new JObject { ["id"] = "x" + i }));
            // The only kept contact sits on page 2, its Other_Phone padded with spaces.
            contacts.Add(new JObject { ["id"] = "c101", ["Other_Phone"] = " +31 2 101 " });
            data["zoho"]["modules"]["Contacts"] = contacts;
            // The one lead has only Home_Phone and Custom_Phone and yields no row.
            data["zoho"]["modules"]["Leads"] = new JArray(new JObject { ["id"] = "l", ["Home_Phone"] = "3", ["Custom_Phone"] = "4" });
            data["zoho"]["modules"]["Accounts"] = new JArray();

            using (var server = new StubServer.StubServer(data).Start())
            {
                StubServer.HttpsRouting.Install(server.BaseAddress);
                try
                {
                    var datasource = new TDatasourceZohoCRMNew();
                    var log = new List<string>();
                    datasource.OnLog += (sender, level, message) => log.Add(level + " " + message);
                    datasource.Initialize(Settings);
                    var rows = datasource.GetData(new TDatasourceDataRequest()).SelectMany(b => b).ToList();
                    Assert.Equal("c101", Assert.Single(rows)[0]);
                    // Column 5 holds Other_Phone with its spaces trimmed.
                    Assert.Equal("+31 2 101", rows[0][5]);
                    // Dropped records and empty pages leave no log messages.
                    Assert.Empty(log);
                }
                finally
                {
                    StubServer.HttpsRouting.Install(stub.Server.BaseAddress);
                }
            }
        }

        [Fact]
        public void TokenComesThroughGetTokensOnlyWithoutOneAndMissingSettingsThrowTheirMessage()
        {
            var datasource = new TDatasourceZohoCRMNew();
            // A given access token is used without a refresh, so ExpireAt is not in the future.
            datasource.Initialize("{\"Domain\":\".eu\",\"RefreshToken\":\"zoho-refresh\",\"AccessToken\":\"given\"}");
            var info = (IDictionary<string, object>)datasource.GetInfo("ActiveSettings");
            Assert.Equal("given", info["AccessToken"]);
            Assert.True((DateTime)info["ExpireAt"] <= DateTime.UtcNow);
            // The service refuses that token: the contacts request fails once and ends the import.
            Exception error = null;
            // A background thread with a 30-second join keeps a repeating request from hanging the
            // test run; Record.Exception keeps the error for the assertion.
            var import = new Thread(() => error = Record.Exception(() => datasource.GetData(new TDatasourceDataRequest()).ToList())) { IsBackground = true };
            import.Start();
            Assert.True(import.Join(TimeSpan.FromSeconds(30)), "the failing request was repeated");
            Assert.StartsWith("Error querying contact: ", error?.Message);

            // A refused refresh token surfaces from Initialize as a WebException with the stub's
            // BadRequest.
            var refused = Assert.Throws<WebException>(() => datasource.Initialize("{\"Domain\":\".eu\",\"RefreshToken\":\"spent\"}"));
            Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)refused.Response).StatusCode);

            // A missing domain and a missing refresh token each throw an ArgumentException with
            // its own message, even though an access token is given.
            Assert.Equal("Invalid Domain in Datasource settings",
                Assert.Throws<ArgumentException>(() => datasource.Initialize("{\"RefreshToken\":\"zoho-refresh\"}")).Message);
            Assert.Equal("Invalid refresh token in Datasource settings",
                Assert.Throws<ArgumentException>(() => datasource.Initialize("{\"Domain\":\".eu\",\"AccessToken\":\"given\"}")).Message);
        }
    }
}
