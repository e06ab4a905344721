using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// One stub server over the README's sample data, with the https routing pointed at it.
    /// </summary>
    public class StubFixture : IDisposable
    {
        public StubServer.StubServer Server { get; }

        public StubFixture()
        {
            Server = new StubServer.StubServer(SampleData()).Start();
            StubServer.HttpsRouting.Install(Server.BaseAddress);
        }

        public static JObject SampleData() =>
            JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-data.json")));

        public void Dispose() => Server.Dispose();
    }

    [CollectionDefinition("stub")]
    public class StubCollection : ICollectionFixture<StubFixture> { }
}
