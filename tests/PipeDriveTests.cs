/*
 * Checks what TDatasourcePipeDrive imports. The tests either use the shared sample company or
 * build their own from Person, Deal, Lead and Company and run it on a private stub server through
 * WithData. Person rows carry phone, name, organisation, email and address parts, then links to
 * the person, the latest deal and the latest lead; user rows follow the person rows. The tests pin
 * down the preload rules: paging until a page comes back empty, keeping the latest deal and lead
 * per person with the first one winning a tie, and one row per distinct non-empty phone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaLor.Datasource2;
using Newtonsoft.Json.Linq;
using RUCS2017DatasourcePipeDrive;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("stub")]
    public class PipeDriveTests
    {
        private const string Settings = "{\"Url\":\"example\",\"ApiToken\":\"example-api-token\"}";
        private const string Site = "https://example.pipedrive.com";
        private readonly StubFixture stub;

        public PipeDriveTests(StubFixture stub) { this.stub = stub; }

        /// <summary>As the host runs a job: Initialize, GetFields, GetData in batches; log lines collected.</summary>
        private static List<List<string[]>> Import(TDatasourcePipeDrive datasource, string settings, List<string> log, int requestSize = 100)
        {
            // The handler is added before Initialize so that nothing logged during sign-in is
            // missed.
            datasource.OnLog += (sender, level, message) => log.Add(level + " " + message);
            datasource.IntegrationGuid = "";
            datasource.Initialize(settings);
            // The field count is asserted on every import, so a change to the field list shows up
            // in each test.
            Assert.Equal(10, datasource.GetFields().Count);
            // ToList keeps the batches apart so that tests can check their sizes.
            return datasource.GetData(new TDatasourceDataRequest { RequestSize = requestSize }).ToList();
        }

        /// <summary>Runs action against a stub server of its own data, then points the routing back.</summary>
        private void WithData(JObject pipedrive, Action action)
        {
            // A fresh copy of the sample data with only the pipedrive part replaced, so the shared
            // stub's data stays untouched.
            var data = StubFixture.SampleData();
            data["pipedrive"] = pipedrive;
            using (var server = new StubServer.StubServer(data).Start())
            {
                // Install switches routing to this server's address; the finally block switches it
                // back to the shared server before the private one is disposed.
                StubServer.HttpsRouting.Install(server.BaseAddress);
                try { action(); }
                finally { StubServer.HttpsRouting.Install(stub.Server.BaseAddress); }
            }
        }

        /// <summary>
        /// A null phone becomes a JSON null entry instead of an object, letting tests mix missing,
        /// empty and repeated numbers.
        /// </summary>
        private static JObject Person(int id, params string[] phones) => new JObject
        {
            ["id"] = id, ["first_name"] = "P" + id, ["last_name"] = "",
            ["phone"] = new JArray(phones.Select(p => p == null ? (JToken)JValue.CreateNull() : new JObject { ["value"] = p }))
        };

        /// <summary>
        /// Deals link their person through an object holding a value and leads through a plain id;
        /// their time formats differ too.
        /// </summary>
        private static JObject Deal(int id, int personId, string time) =>
            new JObject { ["id"] = id, ["person_id"] = new JObject { ["value"] = personId }, ["update_time"] = time };

        private static JObject Lead(string id, int personId, string time) =>
            new JObject { ["id"] = id, ["person_id"] = personId, ["update_time"] = time };

        private static JObject Company(IEnumerable<JObject> persons, IEnumerable<JObject> deals, IEnumerable<JObject> leads) => new JObject
        {
            ["host"] = "example.pipedrive.com", ["apiToken"] = "example-api-token",
            ["persons"] = new JArray(persons), ["deals"] = new JArray(deals), ["leads"] = new JArray(leads),
            ["users"] = new JArray()
        };

        [Fact]
        public void ImportGivesARowPerDistinctPhoneWithLatestDealAndLeadThenTheUsers()
        {
            var datasource = new TDatasourcePipeDrive();
            var batches = Import(datasource, Settings, new List<string>(), 2);

            // A request size of 2 over four rows gives two full batches, with the user row in the
            // second.
            Assert.Equal(new[] { 2, 2 }, batches.Select(b => b.Count));
            var rows = batches.SelectMany(b => b).ToList();
            Assert.Equal(new[] { "+31301234567", "Anna Jansen", "Jansen Installatie BV", "anna@jansen.example", "Kerkstraat 1", "Utrecht", "Netherlands",
                Site + "/person/1", Site + "/deal/12", Site + "/leads/inbox/3f0c6a52-8d1e-4b7a-9c2e-000000000001" }, rows[0]);
            Assert.Equal(new[] { "+31612345678", Site + "/deal/12" }, new[] { rows[1][0], rows[1][8] });
            Assert.Equal(new[] { "+31207654321", "Bram de Vries", "", Site + "/person/2", Site + "/deal/14", "" },
                new[] { rows[2][0], rows[2][1], rows[2][2], rows[2][7], rows[2][8], rows[2][9] });
            Assert.Equal(new[] { "+31309999999", "Sales Desk", "", "desk@example.example", "", "", "", Site + "/users/details/101" }, rows[3]);
            Assert.False(datasource.Failed);
        }

        [Fact]
        public void MissingSettingThrowsItsOwnMessageAndARefusedTokenFailsTheImport()
        {
            Assert.Equal("Missing setting Url", Assert.Throws<ArgumentException>(() => new TDatasourcePipeDrive().Initialize("{\"ApiToken\":\"example-api-token\"}")).Message);
            Assert.Equal("Missing setting ApiToken", Assert.Throws<ArgumentException>(() => new TDatasourcePipeDrive().Initialize("{\"Url\":\"https://example.pipedrive.com/\"}")).Message);

            var datasource = new TDatasourcePipeDrive();
            var log = new List<string>();
            // A wrong token makes Import throw a plain Exception and leaves the datasource Failed;
            // both the persons read and the user query log an error.
            Assert.Throws<Exception>(() => Import(datasource, "{\"Url\":\"example\",\"ApiToken\":\"wrong\"}", log));
            Assert.True(datasource.Failed);
            Assert.Contains(log, line => line.StartsWith("Error Error reading persons.") && line.Contains("401"));
            Assert.Contains(log, line => line.StartsWith("Error Error querying user:"));
        }

        [Fact]
        public void PreloadKeepsTheLatestDealAndLeadFirstOnATieAndAPersonGivesOneRowPerDistinctPhone()
        {
            // Person 1's phones +3111, null, "", +3111, +3122 give two rows, and deals 22 and 23
            // tie on the latest time, so 22 wins as the first. Person 2 gets deal 26 and lead b,
            // the latest of a, b and c. Person 3 has no phone and lead d points to person 9, so
            // neither gives a row.
            var company = Company(
                new[] { Person(1, "+3111", null, "", "+3111", "+3122"), Person(2, "+3133"), Person(3) },
                new[] { Deal(21, 1, "2026-01-01 10:00:00"), Deal(22, 1, "2026-03-01 10:00:00"), Deal(23, 1, "2026-03-01 10:00:00"),
                        Deal(24, 1, "2026-02-01 10:00:00"), Deal(25, 3, "2026-04-01 10:00:00"), Deal(26, 2, "2026-01-01 10:00:00") },
                new[] { Lead("a", 2, "2026-02-01T10:00:00Z"), Lead("b", 2, "2026-05-01T10:00:00Z"), Lead("c", 2, "2026-04-01T10:00:00Z"), Lead("d", 9, "2026-06-01T10:00:00Z") });
            WithData(company, () =>
            {
                var datasource = new TDatasourcePipeDrive();
                var rows = Import(datasource, Settings, new List<string>()).SelectMany(b => b).ToList();
                Assert.Equal(new[] { "+3111|P1|/deal/22|", "+3122|P1|/deal/22|", "+3133|P2|/deal/26|/leads/inbox/b" },
                    rows.Select(r => string.Join("|", r[0], r[1], r[8].Replace(Site, ""), r[9].Replace(Site, ""))));
                Assert.False(datasource.Failed);
            });
        }

        [Fact]
        public void PreloadReadsEveryPageAndStopsAtTheEnd()
        {
            // Leads come 1000 a page: one more than a page, the latest on the second. Persons end on a page without data.
            var company = Company(new[] { Person(1, "+3111") }, new JObject[0],
                Enumerable.Range(0, 1001).Select(i => Lead("l" + i, 1, i == 1000 ? "2026-12-01T10:00:00Z" : "2026-01-01T10:00:00Z")));
            // With 1001 leads the preload reads from 0, 1000 and 2000, the empty third page ends
            // it, and l1000, the only later-dated lead, comes from the second page.
            WithData(company, () =>
            {
                var datasource = new TDatasourcePipeDrive();
                var log = new List<string>();
                var rows = Import(datasource, Settings, log).SelectMany(b => b).ToList();
                Assert.Equal(Site + "/leads/inbox/l1000", Assert.Single(rows)[9]);
                Assert.Equal(new[] { "Debug PreloadLeads start", "Debug PreloadLeads startfrom=0", "Debug PreloadLeads startfrom=1000", "Debug PreloadLeads startfrom=2000", "Debug PreloadLeads done. 1001 items found" },
                    log.Where(line => line.StartsWith("Debug PreloadLeads")));
                Assert.Contains("Debug PreloadPersons done. 1 items found", log);
                Assert.False(datasource.Failed);
            });
        }
    }
}
