using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AfasOnlineDatasourceDll;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Tests AfasOnlineApi against the stub server: its connection test, a wrong environment, the
    /// RequestData preview and the paged ExportData. Each test builds a fresh api from a comma list
    /// of settings, and varies one value with Replace. Most tests use the shared stub from
    /// StubFixture. The export test starts its own server with generated rows and points https
    /// routing at that server. It then points routing back at the shared stub, so that the tests
    /// after it still reach it.
    /// </summary>
    [Collection("stub")]
    public class AfasOnlineTests
    {
        private const string Settings = "environmentid=O10000AA,userid=example-user,password=example-password";

        private readonly StubFixture stub;

        public AfasOnlineTests(StubFixture stub) { this.stub = stub; }

        private static AfasOnlineApi Api(string settings = Settings)
        {
            var api = new AfasOnlineApi();
            api.SetSettings(settings);
            return api;
        }

        /// <summary>The fields of one line of comma text: every field quoted, inner quotes doubled.</summary>
        private static string[] Fields(string commaText) =>
            Regex.Matches(commaText, "\"((?:[^\"]|\"\")*)\"").Cast<Match>().Select(m => m.Groups[1].Value.Replace("\"\"", "\"")).ToArray();

        [Fact]
        public void TestIsEmptyWhenConnectedAndAMessageForAWrongPassword()
        {
            // Test returns an empty string when the connection works, and a message text when it
            // doesn't.
            Assert.Equal("", Api().Test());
            Assert.Contains("Check the environment id, user id and password", Api(Settings.Replace("example-password", "wrong")).Test());
        }

        [Fact]
        public void WrongEnvironmentGivesNoPreviewAndNoFile()
        {
            var api = Api(Settings.Replace("O10000AA", "O99999ZZ"));
            // GetTempFileName creates the file, so it is deleted first. That way the File.Exists
            // check below can prove that a failed ExportData leaves no file behind.
            var file = Path.GetTempFileName();
            File.Delete(file);
            Assert.Equal("", api.RequestData(3));
            Assert.False(api.ExportData(file));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void RequestDataGivesLabelsFieldMapAndRowsByContactType()
        {
            // The preview is parsed twice. Its quoted fields are whole lines, and each line's
            // quoted fields are the cells. So lines[0] holds the labels, lines[1] the field map,
            // and each later line one sample row.
            var lines = Fields(Api().RequestData(10)).Select(Fields).ToArray();

            Assert.Equal(new[] { "Id", "Organization", "Contact", "RawName", "RawOrganisation", "RawPerson", "PhoneWork", "FaxWork",
                "ContactPhoneWork", "ContactFaxWork", "ContactMobileWork", "ContactPhonePrivate", "RelPhoneWork", "RelFaxWork", "ExportType", "ActionUrl" }, lines[0]);
            // One letter per label: the eight phone and fax columns, PhoneWork through RelFaxWork,
            // get S and all others get C.
            Assert.Equal("C,C,C,C,C,C,S,S,S,S,S,S,S,S,C,C", string.Join(",", lines[1]));
            // Two header lines plus the four sample contacts, one for each contact type checked
            // below.
            Assert.Equal(6, lines.Length);
            // Id, Organization, Contact, ..., ExportType, ActionUrl for each sample contact type.
            string Rule(string[] row) => string.Join("|", row[0], row[1], row[2], row[14], row[15]);
            Assert.Equal("10001|Example Trading BV||Organisatie|organisatie-beknopt-prs?BcId=10001", Rule(lines[2]));
            Assert.Equal("10002|Example Trading BV|Anna de Vries|Persoon bij organisatie|contactpersoon-beknopt-prs?CdId=10002", Rule(lines[3]));
            Assert.Equal("10003||Piet Jansen|Persoon|contactpersoon-beknopt-prs?CdId=10003", Rule(lines[4]));
            Assert.Equal("10004|Example Trading BV||Afdeling bij organisatie|contactpersoon-beknopt-prs?CdId=10004", Rule(lines[5]));
            // Cells 8 to 13 of the person-at-organisation row are ContactPhoneWork through
            // RelFaxWork. Empty values stay as empty quoted fields.
            Assert.Equal(new[] { "020 555 0111", "", "06 5550 0112", "", "020 555 0101", "" }, lines[3].Skip(8).Take(6));
        }

        /// <summary>
        /// Progress arrives as (index, total) pairs: 1000,-1 and 2000,-1 while the total is
        /// unknown, then the final count as both values. With exactly 2000 rows, the run ends on a
        /// 2000,2000 pair.
        /// </summary>
        [Theory]
        [InlineData(2250, new[] { 1000, -1, 2000, -1, 2250, 2250 })]
        [InlineData(2000, new[] { 1000, -1, 2000, -1, 2000, 2000 })]
        public void ExportDataWritesEveryPageAndReportsProgress(int count, int[] expectedProgress)
        {
            var data = StubFixture.SampleData();
            var rows = (JArray)data["afasOnline"]["environments"][0]["connectors"]["CTI_Export"];
            var template = (JObject)rows[1];
            // Replaces the sample rows with count copies of the second sample row, with Ids 20000,
            // 20001 and upward. Every exported row therefore shares that row's contact type.
            rows.ReplaceAll(Enumerable.Range(0, count).Select(i => { var row = (JObject)template.DeepClone(); row["Id"] = (20000 + i).ToString(); return row; }));
            var file = Path.GetTempFileName();
            var progress = new List<int>();
            using (var server = new StubServer.StubServer(data).Start())
            {
                // Routes https to this private server for the export. The finally block below
                // routes back to the shared stub even when an assertion fails.
                StubServer.HttpsRouting.Install(server.BaseAddress);
                try
                {
                    var api = Api();
                    api.OnProgress += (index, total) => progress.AddRange(new[] { index, total });
                    Assert.True(api.ExportData(file));
                }
                finally
                {
                    StubServer.HttpsRouting.Install(stub.Server.BaseAddress);
                }
            }

            Assert.Equal(expectedProgress, progress);
            var lines = File.ReadAllLines(file);
            File.Delete(file);
            // The file's first line holds the labels, so the data rows start at lines[1].
            Assert.Equal("Id", Fields(lines[0])[0]);
            Assert.Equal(Enumerable.Range(20000, count).Select(i => i.ToString()), lines.Skip(1).Select(line => Fields(line)[0]));
            // lines[1001] is row 1000 (Id 21000), the first row after the first 1000. Its
            // ActionUrl takes the CdId form of the copied row's contact type.
            Assert.Equal("contactpersoon-beknopt-prs?CdId=21000", Fields(lines[1001])[15]);
        }
    }
}
