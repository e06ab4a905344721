/*
 * Drives TDatasourceExactOnline against the stub. Settings serializes server URL, access token,
 * refresh token and a comma list of divisions into the JSON that Initialize takes; Datasource
 * wires the log handler and integration id. The first test runs a full import with a stale token
 * and checks batch layout, row values and GetInfo answers. The theory checks that each bad setting
 * surfaces only once GetData is enumerated. The last test follows the tokens that the datasource
 * keeps in the local machine registry under the integration id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaLor.Datasource2;
using Microsoft.Win32;
using RUCS2017;
using RUCS2017DatasourceExactOnline2022;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("stub")]
    public class ExactOnlineTests
    {
        public ExactOnlineTests(StubFixture stub) { }

        private const string Server = "https://start.exactonline.nl";

        /// <summary>
        /// By default the import reads division 101 and then 102; an empty access token is what the
        /// registry test uses to force a refresh before the first request.
        /// </summary>
        private static string Settings(string accessToken, string divisions = "101,102", string serverUrl = Server, string refreshToken = "exact-refresh-token") =>
            Newtonsoft.Json.JsonConvert.SerializeObject(new { ServerUrl = serverUrl, AccessToken = accessToken, RefreshToken = refreshToken, Divisions = divisions });

        private static TDatasourceExactOnline Datasource(List<string> log, string integrationGuid = "")
        {
            var datasource = new TDatasourceExactOnline { IntegrationGuid = integrationGuid };
            datasource.OnLog += (sender, level, message) => log.Add(level + " " + message);
            return datasource;
        }

        [Fact]
        public void ImportsAccountsThenContactsOfEachDivisionAndAnswersGetInfo()
        {
            var log = new List<string>();
            var datasource = Datasource(log);
            // A stale access token: the first request gets a 401, the tokens are refreshed and the
            // request repeated with the new one.
            datasource.Initialize(Settings("stale-token"));
            // Eight fields in this order; each row of GetData holds one value per field, with the
            // card link last.
            Assert.Equal(new[] { "Phone", "Name", "Organization", "Email", "Address", "City", "Country", "PopUpUri" }, datasource.GetFields().Select(f => f.Identifier));

            // ToList keeps the batches apart so that their sizes can be compared.
            var batches = datasource.GetData(new TDatasourceDataRequest { RequestSize = 100 }).ToList();
            Assert.False(datasource.Failed);
            // Only one Unauthorized line is logged for the whole run, across both divisions.
            Assert.Single(log, l => l.Contains("Unauthorized"));
            // Division 101 ends the first batch; the switch to 102 comes with the next call.
            Assert.Equal(new[] { 4, 3 }, batches.Select(b => b.Count));
            // Accounts without a phone are left out; a contact gives one row a distinct phone.
            Assert.Equal(new[] { "+31 20 555 0101", "+31 30 555 0103", "+31 20 555 0111", "+31 6 5550 0111" }, batches[0].Select(r => r[0]));
            Assert.Equal(new[] { "+32 3 555 0201", "+32 4 5550 0211", "+32 3 555 0211" }, batches[1].Select(r => r[0]));
            // An account row with no contact: Name and Email are empty, and the expected Address
            // keeps a double space between its two parts.
            Assert.Equal(new[] { "+31 30 555 0103", "", "Beta BV", "", "Main St  Unit 2", "Utrecht", "NL", Server + "/docs/CrmAccountCard.aspx?Id=a-101-3&_Division_=101" }, batches[0][1]);
            Assert.Equal(new[] { "+32 3 555 0211", "Chris Peeters", "Gamma NV", "chris@gamma.example", "Meir 10 bus 3", "Antwerpen", "BE", Server + "/docs/CrmContactCard.aspx?Id=c-102-1&_Division_=102" },
                batches[1].Single(r => r[0] == "+32 3 555 0211"));

            // GetInfo returns untyped results, so they are cast before counting; Servers lists
            // seven entries.
            Assert.Equal(7, ((IEnumerable<object>)datasource.GetInfo("Servers")).Count());
            var divisions = ((IEnumerable<DivisionItem>)datasource.GetInfo("Divisions")).ToList();
            // The divisions come back in name order rather than by number, so 101 is last.
            Assert.Equal(new[] { "Archive", "Branch Antwerp", "Head office" }, divisions.Select(d => d.Name));
            Assert.Equal("101", divisions.Last().Division);
        }

        /// <summary>
        /// Each case spoils one setting. Initialize accepts every one of them, and the
        /// ArgumentException comes only while GetData is enumerated, which is why ToList is inside
        /// the Throws.
        /// </summary>
        [Theory]
        [InlineData("", "exact-refresh-token", "101", "Missing setting ServerUrl")]
        [InlineData(Server, "", "101", "Missing setting RefreshToken")]
        [InlineData(Server, "exact-refresh-token", "", "No divisions selected")]
        [InlineData("https://start.exactonline.example", "exact-refresh-token", "101", "Invalid ServerUrl: https://start.exactonline.example")]
        public void MissingSettingEndsInItsOwnMessage(string serverUrl, string refreshToken, string divisions, string message)
        {
            var datasource = Datasource(new List<string>());
            datasource.Initialize(Settings("", divisions, serverUrl, refreshToken));
            Assert.Equal(message, Assert.Throws<ArgumentException>(() => datasource.GetData(new TDatasourceDataRequest()).ToList()).Message);
        }

        [Fact]
        public void WithAnIntegrationIdTokensAreKeptInTheRegistry()
        {
            // A fresh id per run keeps one run's stored values apart from another's; the finally
            // block removes them.
            var integration = Guid.NewGuid().ToString("N");
            var key = @"SOFTWARE\BravaLor\Datasources\ExactOnline";
            // Stored and Store read and write the registry value named by the integration id plus
            // a suffix, going through RUCS2017Protection so that the test compares plain text.
            string Stored(string name) =>
                RUCS2017Protection.UnencryptRegistry(Registry.LocalMachine.OpenSubKey(key).GetValue(integration + name).ToString(), "");
            void Store(string name, string value) =>
                Registry.LocalMachine.OpenSubKey(key, true).SetValue(integration + name, RUCS2017Protection.EncryptRegistry(value, ""));
            try
            {
                // An empty access token is refreshed before the first request, so no 401 comes.
                var log = new List<string>();
                var datasource = Datasource(log, integration);
                datasource.Initialize(Settings(""));
                Assert.Equal(7, datasource.GetData(new TDatasourceDataRequest()).Sum(b => b.Count));
                Assert.DoesNotContain(log, l => l.Contains("Unauthorized"));
                // _initialrefreshtoken keeps the settings' refresh token exactly as given.
                Assert.Equal("exact-refresh-token", Stored("_initialrefreshtoken"));
                // The refresh gave new tokens, which are stored: the settings' one is spent.
                Assert.NotEqual("exact-refresh-token", Stored("_refreshtoken"));

                // Stored tokens that went stale are refreshed on the 401 and stored again; the
                // next run starts from them.
                Store("_accesstoken", "stale-token");
                // The settings carry stale-token as well, so the first request gets a 401
                // whichever token the datasource starts from.
                var stale = Datasource(new List<string>(), integration);
                stale.Initialize(Settings("stale-token"));
                Assert.Equal(7, stale.GetData(new TDatasourceDataRequest()).Sum(b => b.Count));
                var refreshed = Stored("_accesstoken");
                Assert.NotEqual("stale-token", refreshed);
                Assert.NotEqual("exact-refresh-token", Stored("_refreshtoken"));

                log.Clear();
                // A third run with the same stale settings gets no 401 and leaves the stored token
                // unchanged, so the stored access token wins over the one in the settings.
                var next = Datasource(log, integration);
                next.Initialize(Settings("stale-token"));
                Assert.Equal(7, next.GetData(new TDatasourceDataRequest()).Sum(b => b.Count));
                Assert.DoesNotContain(log, l => l.Contains("Unauthorized"));
                Assert.Equal(refreshed, Stored("_accesstoken"));

                // GetInfo "Divisions" also refreshes an empty access token and stores the new tokens.
                Store("_accesstoken", "");
                var divisions = Datasource(new List<string>(), integration);
                divisions.Initialize(Settings(""));
                Assert.Equal(3, ((IEnumerable<DivisionItem>)divisions.GetInfo("Divisions")).Count());
                Assert.NotEqual("exact-refresh-token", Stored("_refreshtoken"));
            }
            finally
            {
                // OpenSubKey gives null when the key does not exist, hence values?; DeleteValue
                // with false ignores names that are absent.
                using (var values = Registry.LocalMachine.OpenSubKey(key, true))
                    foreach (var name in new[] { "_accesstoken", "_refreshtoken", "_initialrefreshtoken" })
                        values?.DeleteValue(integration + name, false);
            }
        }
    }
}
