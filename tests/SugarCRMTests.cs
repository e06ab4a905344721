/*
 * Drives TDatasourceSugarCRMOnline through Initialize, GetFields and GetData as the host does,
 * collecting OnLog messages as "level message" strings for the assertions and for failure output.
 * The stub limits how many calls each access token serves, so the tests also walk the path of a
 * 401, a refresh grant and the same call again, and a fresh sign-in when the refresh is refused.
 * Each row holds seven strings matching the seven fields, with the record's link in column 1;
 * tests cut that link down to its id to check order across modules and batches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaLor.Datasource2;
using EvbeTo;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("stub")]
    public class SugarCRMTests
    {
        /// <summary>
        /// DataBase is a bare host here; the expected links are built on that host.
        /// </summary>
        private const string Settings = "{\"DataBase\":\"sugarcrm.example\",\"UserName\":\"admin\",\"PassWord\":\"example-password\"}";
        private readonly StubFixture stub;

        public SugarCRMTests(StubFixture stub) { this.stub = stub; }

        private static TDatasourceSugarCRMOnline Datasource(string integrationGuid, List<string> log)
        {
            // Each datasource logs into the caller's list, so one list can gather the messages of
            // several runs.
            var datasource = new TDatasourceSugarCRMOnline { IntegrationGuid = integrationGuid };
            datasource.OnLog += (sender, level, message) => log.Add(level + " " + message);
            return datasource;
        }

        [Fact]
        public void ImportWalksContactsLeadsThenAccountsAsTheHostCallsIt()
        {
            var log = new List<string>();
            var datasource = Datasource("integration-1", log);
            datasource.Initialize(Settings);
            Assert.Equal(new[] { "DisplayName", "PopUpUri", "PhoneWork", "PhoneOther", "PhoneHome", "PhoneMobile", "AssistantPhone" },
                datasource.GetFields().Select(f => f.Identifier));

            // The sample's access token serves four calls: the three counts and the contacts; the
            // leads are read after a 401 and the refresh. The contact without a phone is left out.
            var batches = datasource.GetData(new TDatasourceDataRequest()).ToList();
            // The log is the assertion message, so a failure shows what the datasource reported.
            Assert.False(datasource.Failed, string.Join("\n", log));
            // With the default request size all six rows arrive in one batch.
            var rows = Assert.Single(batches);
            // Cutting off the base leaves module and id: contacts first, then leads, then
            // accounts.
            Assert.Equal(new[] { "#Contacts/c1", "#Contacts/c2", "#Leads/l1", "#Leads/l2", "#Accounts/a1", "#Accounts/a2" },
                rows.Select(r => r[1].Substring("https://sugarcrm.example/".Length)));
            // Columns follow the fields: name, link, then the five phone columns, empty where the
            // record has no such number.
            Assert.Equal(new[] { "Anna Berg", "https://sugarcrm.example/#Contacts/c1", "+31 20 555 0101", "", "", "+31 6 5550 0102", "" }, rows[0]);
            Assert.Equal(new[] { "Example Trading", "https://sugarcrm.example/#Accounts/a1", "+31 10 555 0501", "+31 10 555 0502", "", "", "" }, rows[4]);
            // The refused token is logged at Warning level before the refresh.
            Assert.Contains("Warning Http Status Code: Unauthorized", log);

            // Batches of two, the last contact and the first lead sharing one. The first batch
            // comes from this server; a new one knows neither token, so the refresh is refused,
            // and the request is made again after a new sign-in.
            var paged = Datasource("", log);
            paged.Initialize(Settings);
            // The enumerator is stepped by hand so the first batch comes from the fixture's server
            // and the rest from the new one set up below.
            var pages = paged.GetData(new TDatasourceDataRequest { RequestSize = 2 }).Select(b => string.Join(" ", b.Select(r => r[1].Substring(r[1].LastIndexOf('/') + 1)))).GetEnumerator();
            Assert.True(pages.MoveNext());
            var names = new List<string> { pages.Current };
            using (var server = new StubServer.StubServer(StubFixture.SampleData()).Start())
            {
                // The new server starts from fresh sample data, so it knows neither token the
                // first batch left behind.
                StubServer.HttpsRouting.Install(server.BaseAddress);
                try
                {
                    while (pages.MoveNext())
                        names.Add(pages.Current);
                }
                finally
                {
                    // Routing goes back to the fixture's server even when an assertion fails, so
                    // later tests reach it.
                    StubServer.HttpsRouting.Install(stub.Server.BaseAddress);
                }
            }
            Assert.False(paged.Failed, string.Join("\n", log));
            // Batches fill across module boundaries: c1 c2 c3 l1 l2 a1 a2 in twos give "c1 c2",
            // "c3 l1", "l2 a1", "a2".
            Assert.Equal(new[] { "c1 c2", "c3 l1", "l2 a1", "a2" }, names);
        }

        [Fact]
        public void MissingPasswordEndsInTheSignInMessage()
        {
            var log = new List<string>();
            var datasource = Datasource("", log);
            // No PassWord; Initialize does not throw, the sign-in fails only once GetData is
            // enumerated.
            datasource.Initialize("{\"DataBase\":\"https://sugarcrm.example\",\"UserName\":\"admin\"}");
            var error = Assert.Throws<Exception>(() => datasource.GetData(new TDatasourceDataRequest()).ToList());
            Assert.Equal("Please try again.", error.Message);
            Assert.True(datasource.Failed);
            // The underlying login error goes to the log at Error level; the thrown message is
            // only the short one.
            Assert.Contains(log, l => l.StartsWith("Error Exception during login:"));
        }

        [Fact]
        public void EachStaleTokenIsRefreshedAndPagingMovesOnAtMinusOne()
        {
            // Every token serves one call, so each data call after the first is a 401, a refresh
            // grant and the call again. Four contacts in pages of two, then the leads once the
            // contacts' next_offset is -1.
            var data = StubFixture.SampleData();
            // Each token serves a single call, and a fourth contact makes the contacts fill
            // exactly two pages.
            data["sugarcrm"]["tokenUses"] = 1;
            ((JArray)data["sugarcrm"]["modules"]["Contacts"]).Add(JObject.Parse("{\"id\":\"c4\",\"name\":\"Dirk Ens\",\"phone_other\":\"+31 40 555 0701\"}"));
            using (var server = new StubServer.StubServer(data).Start())
            {
                StubServer.HttpsRouting.Install(server.BaseAddress);
                try
                {
                    var log = new List<string>();
                    var datasource = Datasource("", log);
                    datasource.Initialize(Settings);
                    var batches = datasource.GetData(new TDatasourceDataRequest { RequestSize = 2 }).ToList();
                    Assert.False(datasource.Failed, string.Join("\n", log));
                    // With four contacts the leads start a batch of their own, unlike the first
                    // test where c3 and l1 shared one.
                    Assert.Equal(new[] { "c1 c2", "c3 c4", "l1 l2", "a1 a2" },
                        batches.Select(b => string.Join(" ", b.Select(r => r[1].Substring(r[1].LastIndexOf('/') + 1)))));
                    // c3 has no phone and still appears, with every phone column empty.
                    Assert.Equal(new[] { "Cato Dijk", "https://sugarcrm.example/#Contacts/c3", "", "", "", "", "" }, batches[1][0]);
                    // Every call after the first one on the signed-in token is refused once,
                    // giving six 401 warnings.
                    Assert.Equal(6, log.Count(l => l == "Warning Http Status Code: Unauthorized"));
                }
                finally
                {
                    StubServer.HttpsRouting.Install(stub.Server.BaseAddress);
                }
            }
        }
    }
}
