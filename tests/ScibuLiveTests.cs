/*
 * Checks that TDatasourceScibuLIVE signs in against the stub from Initialize: the demo password
 * succeeds, and any other makes Initialize throw a plain Exception with a fixed message.
 */
using System;
using BravaLor.Datasource2;
using RUCS2017DatasourceScibuLIVE;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("stub")]
    public class ScibuLiveTests
    {
        /// <summary>
        /// The fixture is taken only so the stub collection starts the server first.
        /// </summary>
        public ScibuLiveTests(StubFixture stub) { }

        private static void Initialize(string password)
        {
            TDatasourceBase datasource = new TDatasourceScibuLIVE();
            datasource.Initialize("{\"Username\":\"demo\",\"Password\":\"" + password + "\",\"ClientID\":\"demo-client\",\"ClientSecret\":\"demo-secret\"}");
        }

        [Fact]
        public void GetsATokenAndARefusedLoginThrows()
        {
            Initialize("demo-pass");
            Assert.Equal("Failed to retrieve access token", Assert.Throws<Exception>(() => Initialize("wrong")).Message);
        }
    }
}
