using System;
using System.Collections.Generic;
using System.Linq;
using BravaLor.Datasource2;
using RUCS2017DatasourceInfolinq;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("stub")]
    public class InfolinqTests
    {
        public InfolinqTests(StubFixture stub) { }

        private static TDatasourceBase Initialized(string xCode, List<string> log)
        {
            TDatasourceBase datasource = new TDatasourceInfolinq();
            datasource.OnLog += (sender, level, message) => log.Add(level + " " + message);
            datasource.Initialize("{\"XCode\":\"" + xCode + "\"}");
            return datasource;
        }

        [Fact]
        public void RowsFromEveryTelKeyAndA401LogsInAgain()
        {
            var log = new List<string>();
            var datasource = Initialized("demo-xcode", log);
            // A second sign-in makes the first datasource's token stale.
            Initialized("demo-xcode", new List<string>());

            var rows = datasource.GetData(new TDatasourceDataRequest()).SelectMany(batch => batch).ToList();
            Assert.Equal(new[] { "1|Bakkerij De Korf|020 555 0301", "1|Bakkerij De Korf|06 5550 0302", "2|Jan Visser|020 555 0303", "4||020 555 0304" },
                rows.Select(r => string.Join("|", r)));
            Assert.Contains("Error Http Status Code: Unauthorized", log);
            Assert.False(datasource.Failed);

            // Batches of two rows: each call goes on after the contacts already read.
            var batches = Initialized("demo-xcode", log).GetData(new TDatasourceDataRequest { RequestSize = 2 }).ToList();
            Assert.Equal(rows, batches.SelectMany(batch => batch));

            // The sign-in sends the settings' X-Code, so an unknown one gets no token.
            Assert.Equal("Unable to get accesstoken.", Assert.Throws<ArgumentException>(() => Initialized("other-xcode", log)).Message);
        }
    }
}
