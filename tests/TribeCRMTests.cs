/*
 * Tests TDatasourceTribeCRM against the stub, including the refresh tokens it keeps in the
 * registry for each integration id. Every test gets its own id, recorded so Dispose deletes the
 * saved values under the local machine key afterwards. A subclass exposes the protected registry
 * reads and writes so tests can seed or check the saved token and the initial one. The Import
 * helper runs the host's order and returns each row joined with '|' so whole rows compare to
 * SampleRows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaLor.Datasource2;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using RUCS2017DatasourceTribeCRM;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("stub")]
    public class TribeCRMTests : IDisposable
    {
        /// <summary>
        /// Only a refresh token, so Initialize has to exchange it for an access token.
        /// </summary>
        private const string Settings = "{\"RefreshToken\":\"tribe-refresh-token\"}";
        private readonly StubFixture stub;
        /// <summary>
        /// Every id handed out, for Dispose to clear from the registry.
        /// </summary>
        private readonly List<string> ids = new List<string>();

        public TribeCRMTests(StubFixture stub) { this.stub = stub; }

        private class TribeCRM : TDatasourceTribeCRM
        {
            /// <summary>
            /// The refresh token saved for this integration; the next property reads the settings
            /// token it was saved for.
            /// </summary>
            public string Saved => RegistryReadRefreshToken();
            public string SavedInitial => RegistryReadInitialRefreshToken();
            public void Save(string aRefreshToken, string aInitialRefreshToken)
            {
                RegistryWriteRefreshToken(aRefreshToken);
                RegistryWriteInitialRefreshToken(aInitialRefreshToken);
            }
        }

        /// <summary>A datasource for an integration id of this test's own, removed from the registry afterwards.</summary>
        private TribeCRM Datasource(string id = null)
        {
            // A fresh GUID in "N" format unless a test reuses an id, as the second run does to
            // read the first run's saved token.
            id = id ?? "tests-" + Guid.NewGuid().ToString("N");
            ids.Add(id);
            return new TribeCRM { IntegrationGuid = id };
        }

        /// <summary>As the host: initialize, the fields, every batch's rows; Failed must stay false.</summary>
        private static List<string> Import(TDatasourceBase datasource, string settings, int requestSize = 100)
        {
            datasource.Initialize(settings);
            // Field order matches the columns of SampleRows: phone, name, email, link.
            Assert.Equal(new[] { "Phone", "DisplayName", "Email", "PopUpUri" }, datasource.GetFields().Select(f => f.Identifier));
            // Rows from every batch are flattened and joined with '|'.
            var rows = datasource.GetData(new TDatasourceDataRequest { RequestSize = requestSize }).SelectMany(b => b).Select(r => string.Join("|", r)).ToList();
            Assert.False(datasource.Failed);
            return rows;
        }

        /// <summary>
        /// One row per phone number: the first person has two numbers and so two rows; persons come
        /// before organizations.
        /// </summary>
        private static readonly string[] SampleRows =
        {
            "+31 20 123 4567|Jan de Vries|jan@example.nl|https://app.tribecrm.nl/entity/p-1",
            "+31 6 1234 5678|Jan de Vries|jan@example.nl|https://app.tribecrm.nl/entity/p-1",
            "+31 30 765 4321|Eva Bakker|eva@example.nl|https://app.tribecrm.nl/entity/p-2",
            "+31 10 222 3333|Voorbeeld BV|info@voorbeeld.nl|https://app.tribecrm.nl/entity/o-1",
        };

        [Fact]
        public void TwoRunsImportPersonsThenOrganizationsTheSecondFromTheSavedToken()
        {
            var first = Datasource();
            Assert.Equal(SampleRows, Import(first, Settings));
            // The settings token is kept as the initial one, and the saved token is a new
            // non-empty value.
            Assert.Equal("tribe-refresh-token", first.SavedInitial);
            var saved = first.Saved;
            Assert.False(string.IsNullOrEmpty(saved));

            var second = Datasource(first.IntegrationGuid);
            Assert.Equal(SampleRows, Import(second, Settings));
            // The second run sent the saved token and saved a newer one, so the saved value
            // changes on each run.
            Assert.NotEqual(saved, second.Saved);
        }

        [Fact]
        public void SavedTokenIsSentOnlyWhileTheSettingsTokenIsUnchanged()
        {
            // Saved for this settings token: the saved one is sent, and a spent one is refused.
            var spent = Datasource();
            // The initial token matches the settings, so the saved spent token is sent; the stub's
            // BadRequest makes Initialize throw and the saved value is left as it was.
            spent.Save("spent-token", "tribe-refresh-token");
            var refused = Assert.Throws<Exception>(() => spent.Initialize(Settings));
            Assert.Contains("ResponseCode=BadRequest", refused.Message);
            Assert.Equal("spent-token", spent.Saved);

            // Saved for an earlier settings token: the settings' one is sent, and becomes the initial one.
            var changed = Datasource();
            // The initial token differs from the settings one, so the saved token is passed over.
            changed.Save("spent-token", "earlier-token");
            Assert.Equal(SampleRows, Import(changed, Settings));
            Assert.Equal("tribe-refresh-token", changed.SavedInitial);
            Assert.NotEqual("spent-token", changed.Saved);
        }

        [Fact]
        public void AccessTokenInTheSettingsIsUsedWithoutRefreshAndRefreshTokenIsRequired()
        {
            var datasource = Datasource();
            // With an access token in the settings no refresh is made, so the spent refresh token
            // is never sent and nothing is saved.
            Assert.Equal(SampleRows, Import(datasource, "{\"AccessToken\":\"tribe-access-token\",\"RefreshToken\":\"spent-token\"}"));
            Assert.Null(datasource.Saved);

            // The refresh token is still required: the exception names "RefreshToken".
            var missing = Assert.Throws<ArgumentNullException>(() => Datasource().Initialize("{\"AccessToken\":\"tribe-access-token\"}"));
            Assert.Equal("RefreshToken", missing.ParamName);
        }

        [Fact]
        public void PagesSkipEveryRecordReadAndEndOnAnEmptyPage()
        {
            // 230 persons: every third with phone and mobile, every third with one number twice, every
            // third with none; 101 organizations, the odd ones without a phone. Batches of 50 rows.
            var data = StubFixture.SampleData();
            var section = (JObject)data["tribecrm"];
            // For i%3 0 the person has phone "1i" and mobile "2i", two rows; for 1 both are "1i",
            // one row; for 2 phone null and mobile empty, no row.
            section["persons"] = new JArray(Enumerable.Range(0, 230).Select(i => new JObject
            {
                ["ID"] = "p" + i, ["LastName"] = "P" + i,
                ["PhoneNumber"] = i % 3 == 2 ? null : "1" + i,
                ["MobilePhoneNumber"] = i % 3 == 0 ? "2" + i : i % 3 == 1 ? "1" + i : "",
            }));
            // Only even organizations have a phone, "3i".
            section["organizations"] = new JArray(Enumerable.Range(0, 101).Select(i => new JObject { ["ID"] = "o" + i, ["Name"] = "O" + i, ["PhoneNumber"] = i % 2 == 0 ? "3" + i : null }));
            // For example persons 0, 1, 2 give "10", "20", "11", and organizations "30", "32", and
            // so on.
            var expected = Enumerable.Range(0, 230).SelectMany(i => i % 3 == 0 ? new[] { "1" + i, "2" + i } : i % 3 == 1 ? new[] { "1" + i } : new string[0])
                .Concat(Enumerable.Range(0, 101).Where(i => i % 2 == 0).Select(i => "3" + i));

            using (var server = new StubServer.StubServer(data).Start())
            {
                StubServer.HttpsRouting.Install(server.BaseAddress);
                try
                {
                    // Batches of 50 over 230 persons and 101 organizations take the stub through
                    // several pages of each.
                    var rows = Import(Datasource(), "{\"AccessToken\":\"tribe-access-token\",\"RefreshToken\":\"unused\"}", 50);
                    Assert.Equal(expected, rows.Select(r => r.Split('|')[0]));
                }
                finally
                {
                    // Routing returns to the fixture's server even if an assertion fails.
                    StubServer.HttpsRouting.Install(stub.Server.BaseAddress);
                }
            }
        }

        public void Dispose()
        {
            // Opened writable; if the key is absent nothing is deleted, and DeleteValue with false
            // ignores missing values.
            using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\BravaLor\\Datasources\\TribeCRM", true))
            {
                foreach (var id in ids)
                {
                    key?.DeleteValue(id, false);
                    key?.DeleteValue(id + " InitialRefreshToken", false);
                }
            }
        }
    }
}
