/*
 * Runs TDatasourceAFAS end to end against the shared stub and checks the rows it yields under the
 * two settings models. Import builds the datasource with an integration id and records each log
 * line as "level message". It then initializes from a JSON settings string and flattens every
 * batch GetData yields into one list, failing the test if the datasource ends up Failed. The tests
 * compare row width, the contact-type column and the generated links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaLor.Datasource2;
using PeltaLix;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("stub")]
    public class AfasRestTests
    {
        /// <summary>
        /// The fixture argument is not kept; the Collection attribute is what puts these tests on
        /// the shared stub.
        /// </summary>
        public AfasRestTests(StubFixture stub) { }

        /// <summary>
        /// The two settings differ in participant number, token data and DatasourceVersion; the
        /// tests expect ten columns per row for version 4 and eleven for version 5.
        /// </summary>
        private const string Legacy = "{\"ParticipantNumber\":\"10001\",\"TokenXml\":\"<token><version>1</version><data>LEGACY-DEMO-TOKEN</data></token>\",\"DatasourceVersion\":\"4\"}";
        private const string Model5 = "{\"ParticipantNumber\":\"10002\",\"TokenXml\":\"<token><version>1</version><data>MODEL5-DEMO-TOKEN</data></token>\",\"DatasourceVersion\":\"5\"}";

        private static List<string[]> Import(string settings, string integrationId, List<string> log, int requestSize = 100)
        {
            TDatasourceBase datasource = new TDatasourceAFAS { IntegrationGuid = integrationId };
            datasource.OnLog += (sender, level, message) => log.Add(level + " " + message);
            datasource.Initialize(settings);
            // SelectMany runs GetData to its end, so Failed is read only after every batch was
            // requested.
            var rows = datasource.GetData(new TDatasourceDataRequest { RequestSize = requestSize }).SelectMany(batch => batch).ToList();
            Assert.False(datasource.Failed);
            return rows;
        }

        [Fact]
        public void Model5GivesARowPerDistinctNumberLinkedByContactType()
        {
            var rows = Import(Model5, "integration-1", new List<string>());
            Assert.Equal(new[] { "2001 tel", "2002 tel", "2002 telp", "2002 mobp" }, rows.Select(r => r[0] + " " + r[3]));
            Assert.All(rows, r => Assert.Equal(11, r.Length));
            Assert.Equal("https://10002.afasinsite.nl/organisatie-beknopt-prs?BcId=2001", rows[0][5]);
            // Skip(6).Take(2) picks columns 6 and 7; for this row the second of them is empty.
            Assert.Equal(new[] { "https://10002.afasinsite.nl/verkooprelatie-prs?DbId=20001", "" }, rows[0].Skip(6).Take(2));
            Assert.Equal("https://10002.afasinsite.nl/contactpersoon-prs?CdId=2002", rows[1][5]);
            Assert.Equal("Inkoper", rows[1][10]);
        }

        [Fact]
        public void LegacyModel4RowsHaveTenColumnsAndAnUnknownTypeCommIsWarnedOnce()
        {
            var log = new List<string>();
            // RequestSize 2 splits the import into several batches, yet the unknown-type warning
            // must appear only once across all of them.
            var rows = Import(Legacy, "integration-1", log, 2);
            Assert.Equal(new[] { "1001 TEL", "1002 mob" }, rows.Select(r => r[0] + " " + r[3]));
            Assert.All(rows, r => Assert.Equal(10, r.Length));
            Assert.Equal(new[] { "https://10001.afasinsite.nl/contactpersoon-prs?CdId=1002", "https://10001.afasinsite.nl/verkooprelatie-prs?DbId=",
                "https://10001.afasinsite.nl/inkooprelatie-prs?CrId=30002", "", "30002" }, rows[1].Skip(5));
            Assert.Equal(new[] { "Warning Unable to synchronize some records. Unknown TypeComm: pieper" }, log);

            // While settings are only being tried (no integration id) every row with a link is taken.
            Assert.Equal(5, Import(Legacy, "", log).Count);

            var wrongToken = new TDatasourceAFAS();
            // Changing the token data makes the sign-in answer 401, which Initialize must surface
            // as an InvalidOperationException naming that status.
            var ex = Assert.Throws<InvalidOperationException>(() => wrongToken.Initialize(Legacy.Replace("LEGACY-DEMO", "OTHER")));
            Assert.Contains("401", ex.Message);
        }
    }
}
