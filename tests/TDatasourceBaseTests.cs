/*
 * Tests the shared behaviour of TDatasourceBase with a small subclass: how GetData calls
 * AddDatasourceRows repeatedly and yields one batch per call until it returns false, how
 * Initialize resets Failed, and how progress and log events reach subscribers. The second test
 * drives the protected PerformHttpRequest through a public wrapper, against the stub and a local
 * port nothing listens on. It pins down when a request is repeated: the listed status codes, the
 * any-error and no-response flags, the delay array and the PerformHttpRequestBeforeRepeat hook all
 * take part.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BravaLor.Datasource2;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("stub")]
    public class TDatasourceBaseTests
    {
        public TDatasourceBaseTests(StubFixture stub) { }

        /// <summary>Three batches of rows (the last with its false), then nothing more is asked.</summary>
        private class BatchDatasource : TDatasourceBase
        {
            /// <summary>
            /// Number of AddDatasourceRows calls, one per batch.
            /// </summary>
            public int Calls;
            /// <summary>
            /// When set, InitializeDatasource marks the datasource Failed after the base work.
            /// </summary>
            public bool FailOnInit;
            /// <summary>
            /// The answer the repeat hook gives; false stops further tries.
            /// </summary>
            public bool Repeat = true;
            /// <summary>
            /// Number of times the repeat hook was asked.
            /// </summary>
            public int BeforeRepeatCalls;

            protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
            {
                // Base first, then Failed; the second Initialize without the flag ends with Failed
                // false, so Initialize clears it.
                base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);
                if (FailOnInit) Failed = true;
            }

            protected override void CreateDatasourceFields()
            {
                AddDatasourceField(new TDatasourceField { Identifier = "Id", FieldLabel = "Id", FieldType = TDatasourceFieldTypeEnum.String });
            }

            protected override int? GetTotal() => 5;

            /// <summary>
            /// aIndex is kept by reference across calls. With total 5 and size 2: call one adds 0,1
            /// and returns true at 2; call two adds 2,3 and returns true at 4; call three adds 4,
            /// logs "done" and returns false at 5.
            /// </summary>
            protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
            {
                Calls++;
                for (int i = 0; i < aRequestSize && aIndex < aTotal; i++) aList.Add(new[] { (aIndex++).ToString() });
                FireProgressInfoEvent(TDatasourceStatusEnum.Import, aIndex, aTotal);
                if (aIndex == aTotal) FireLogEvent(TDatasourceLogLevelEnum.Info, "done");
                return aIndex < aTotal;
            }

            protected override bool PerformHttpRequestBeforeRepeat(WebExceptionStatus aResponseStatus, HttpStatusCode? aResponseCode, string aResponseBody)
            {
                BeforeRepeatCalls++;
                return Repeat;
            }

            /// <summary>
            /// Starts from a pending status and null code and body, optionally adds an X-Code
            /// header, and hands back the result together with the last code and body.
            /// </summary>
            public bool Perform(string aUrl, HttpStatusCode[] aCodes, bool aAnyError, bool aNoResponse, int[] aDelays, out HttpStatusCode? aCode, out string aBody, string aXCode = null)
            {
                var status = WebExceptionStatus.Pending;
                aCode = null;
                aBody = null;
                var request = (HttpWebRequest)WebRequest.Create(aUrl);
                if (aXCode != null) request.Headers.Add("X-Code", aXCode);
                return PerformHttpRequest(request, aCodes, aAnyError, aNoResponse, aDelays, ref status, ref aCode, ref aBody);
            }
        }

        [Fact]
        public void RowsComeInBatchesUntilFalseWithEventsAndFailedClearedByInitialize()
        {
            var datasource = new BatchDatasource { FailOnInit = true };
            var log = new List<string>();
            datasource.OnLog += (sender, level, message) => log.Add(level + " " + message);
            datasource.OnProgress += (sender, status, index, total) => log.Add(status + " " + index + "/" + total);
            datasource.Initialize("{}");
            Assert.True(datasource.Failed);
            datasource.FailOnInit = false;
            datasource.Initialize("{}", false);
            Assert.False(datasource.Failed);

            Assert.Equal(new[] { "Id" }, datasource.GetFields().Select(f => f.Identifier));
            var batches = datasource.GetData(new TDatasourceDataRequest { RequestSize = 2 }).ToList();
            Assert.Equal(new[] { 2, 2, 1 }, batches.Select(b => b.Count));
            Assert.Equal("4", batches[2][0][0]);
            Assert.Equal(3, datasource.Calls);
            // Each call raises its progress before any log, and "done" comes only after the last
            // row.
            Assert.Equal(new[] { "Import 2/5", "Import 4/5", "Import 5/5", "Info done" }, log);
        }

        [Fact]
        public void RequestsRepeatOnlyWhereArgumentsAllowAndBeforeRepeatSaysTrue()
        {
            // The stub answers 404 for a host it has no handler for.
            const string missing = "https://no-such-service.example/x";
            var datasource = new BatchDatasource();
            // 404 is listed and there are two delays, so the hook is asked twice; the result is
            // false with the last 404 and its body.
            Assert.False(datasource.Perform(missing, new[] { HttpStatusCode.NotFound }, false, false, new[] { 1, 1 }, out var code, out var body));
            Assert.Equal(HttpStatusCode.NotFound, code);
            Assert.Contains("no-such-service.example", body);
            Assert.Equal(2, datasource.BeforeRepeatCalls);

            datasource.BeforeRepeatCalls = 0;
            // 401 is listed but the answer is 404, and the no-response flag does not cover an
            // answer, so nothing repeats and the hook is never asked.
            datasource.Perform(missing, new[] { HttpStatusCode.Unauthorized }, false, true, new[] { 1 }, out code, out body);
            Assert.Equal(0, datasource.BeforeRepeatCalls);

            datasource.Repeat = false;
            // No listed codes, but the any-error flag repeats on the 404; the hook answers false
            // the first time, so the second delay is never used.
            datasource.Perform(missing, new HttpStatusCode[] { }, true, false, new[] { 1, 1 }, out code, out body);
            Assert.Equal(1, datasource.BeforeRepeatCalls);

            // No answer at all: a port nothing listens on.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var closed = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            datasource.Repeat = true;
            datasource.BeforeRepeatCalls = 0;
            // With no answer the code stays null, and the any-error flag alone does not repeat.
            Assert.False(datasource.Perform(closed, new HttpStatusCode[] { }, true, false, new[] { 1 }, out code, out body));
            Assert.Null(code);
            Assert.Equal(0, datasource.BeforeRepeatCalls);
            // The no-response flag does repeat on no answer: one delay, one hook call.
            datasource.Perform(closed, new HttpStatusCode[] { }, false, true, new[] { 1 }, out code, out body);
            Assert.Equal(1, datasource.BeforeRepeatCalls);

            // A 2xx is true with its body; the repeated copy still carries the headers (401 for the
            // missing token, not 403 for a missing X-Code).
            Assert.True(datasource.Perform("https://infolinq.nl/api/token", null, false, false, null, out code, out body, "demo-xcode"));
            Assert.Contains("token", body);
            // The count rises from one to two: the 401 is listed, so the hook runs once before the
            // one repeat, and that repeat still gets 401 because the X-Code header is kept.
            Assert.False(datasource.Perform("https://infolinq.nl/api", new[] { HttpStatusCode.Unauthorized }, false, false, new[] { 1 }, out code, out body, "demo-xcode"));
            Assert.Equal(2, datasource.BeforeRepeatCalls);
            Assert.Equal(HttpStatusCode.Unauthorized, code);
        }
    }
}
