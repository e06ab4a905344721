using System;
using BravaLor.Datasource2;
using RUCS2017DatasourceArchieLIVE;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("stub")]
    public class ArchieLiveTests
    {
        public ArchieLiveTests(StubFixture stub) { }

        private static void Initialize(string password, string apiKey = "demo-api-key")
        {
            TDatasourceBase datasource = new TDatasourceArchieLIVE();
            datasource.Initialize("{\"Domain\":\"archie.example/\",\"Username\":\"demo\",\"Password\":\"" + password + "\",\"ApiKey\":\"" + apiKey + "\"}");
        }

        [Fact]
        public void SignsInAndAWrongPasswordOrAMissingSettingThrows()
        {
            Initialize("demo-pass");
            Assert.Equal("Failed to retrieve access token", Assert.Throws<Exception>(() => Initialize("wrong")).Message);
            Assert.Equal("Missing parameter ApiKey", Assert.Throws<ArgumentException>(() => Initialize("demo-pass", "")).Message);
        }
    }
}
