/*
 * Checks that TDatasourceArchieLIVE signs in during Initialize. The helper builds the JSON
 * settings from a password, API key and domain. The test expects success for a domain given bare
 * with a trailing slash or with a scheme, a plain Exception for a wrong password, and an
 * ArgumentException for an empty ApiKey.
 */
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

        private static void Initialize(string password, string apiKey = "demo-api-key", string domain = "archie.example/")
        {
            TDatasourceBase datasource = new TDatasourceArchieLIVE();
            datasource.Initialize("{\"Domain\":\"" + domain + "\",\"Username\":\"demo\",\"Password\":\"" + password + "\",\"ApiKey\":\"" + apiKey + "\"}");
        }

        [Fact]
        public void SignsInAndAWrongPasswordOrAMissingSettingThrows()
        {
            Initialize("demo-pass");
            Initialize("demo-pass", domain: "http://archie.example");
            Assert.Equal("Failed to retrieve access token", Assert.Throws<Exception>(() => Initialize("wrong")).Message);
            Assert.Equal("Missing parameter ApiKey", Assert.Throws<ArgumentException>(() => Initialize("demo-pass", "")).Message);
        }
    }
}
