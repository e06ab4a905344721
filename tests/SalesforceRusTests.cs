/*
 * Exercises the Salesforce RUS2015 datasource against the shared stub server, calling it through
 * DatasourceBase in the order a host does: Initialize with serialized settings, PrepareForRead,
 * GetTotalRecords, batched ReadNextData until FinishedReading, then FinalizeDatasource. Expected
 * ids and phones are read from the same sample data the stub serves, so the assertions follow that
 * file rather than fixed values. Other tests cover GetInfo's object list, field creation for
 * Account, and the exceptions for a wrong token and an unknown object.
 */
using System.Collections.Generic;
using System.Linq;
using BravaLor.Datasources.Exceptions;
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Support;
using BravaLor.Datasources.Salesforce.RUS2015;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>003's SalesforceDatasource as the RUS2015 host calls it, through DatasourceBase.</summary>
    [Collection("stub")]
    public class SalesforceRusTests
    {
        private readonly StubFixture stub;

        /// <summary>
        /// Receiving the fixture from the "stub" collection means the shared server and https
        /// routing are in place before any test here runs.
        /// </summary>
        public SalesforceRusTests(StubFixture stub) { this.stub = stub; }

        /// <summary>
        /// The defaults give the Contact object and the token the stub accepts; tests override only
        /// the object name or the token, and the first test expects Initialize to hand this same
        /// string back.
        /// </summary>
        private static string Settings(string sObjectName = "Contact", string token = "example-token") =>
            JsonConvert.SerializeObject(new SalesforceSettings
            {
                UserName = "user@example.com", Password = "example-password", Token = token, SObjectName = sObjectName
            });

        /// <summary>
        /// Expected records come from the sample data file, so the counts, ids and phones asserted
        /// below change with it.
        /// </summary>
        private static JArray Records(string sObjectName) => (JArray)StubFixture.SampleData()["salesforce"]["objects"][sObjectName]["records"];

        [Fact]
        public void ReadGivesEveryRecordOnceInOrderAcrossBatchesThenFinalizeLogsOut()
        {
            DatasourceBase datasource = new SalesforceDatasource();
            var progress = new List<string>();
            datasource.OnProgress += (info, at, target) => progress.Add(info);
            Assert.Equal(Settings(), datasource.Initialize(Settings()));
            datasource.PrepareForRead();
            Assert.Equal(Records("Contact").Count, datasource.GetTotalRecords());

            var read = new List<Dictionary<string, string>>();
            // Batches of two are read until FinishedReading turns true; each item is cast to a
            // field-name-to-value dictionary.
            while (!datasource.FinishedReading)
                read.AddRange(datasource.ReadNextData(2).Cast<Dictionary<string, string>>());
            Assert.Equal(Records("Contact").Select(r => (string)r["Id"]), read.Select(r => r["Id"]));
            // A null Phone in the sample is expected as an empty string in the row.
            Assert.Equal(Records("Contact").Select(r => (string)r["Phone"] ?? ""), read.Select(r => r["Phone"]));

            datasource.FinalizeDatasource();
            Assert.Contains("Sign off from Salesforce API", progress);
            // After finalizing, the sign-off progress message has been raised and the total reads
            // as -1.
            Assert.Equal(-1, datasource.GetTotalRecords());
        }

        [Fact]
        public void GetInfoListsTheQueryableObjects()
        {
            var objects = (IEnumerable<string>)new SalesforceDatasource().GetInfo(Settings());
            Assert.Equal(new[] { "Contact", "Account", "Lead" }, objects);
        }

        [Fact]
        public void AutoCreateFieldsTypesPhoneFieldsInteger()
        {
            var datasource = new SalesforceDatasource();
            datasource.Initialize(Settings("Account"));
            var fields = datasource.AutoCreateFields().ToList();
            Assert.Equal(new[] { "Id", "Name", "Phone", "Fax" }, fields.Select(f => f.Identifier));
            // Of the four fields only Phone and Fax are typed Integer; Id and Name are not.
            Assert.Equal(new[] { "Phone", "Fax" }, fields.Where(f => f.FieldType == DatasourceFieldType.Integer).Select(f => f.Identifier));
        }

        [Fact]
        public void WrongTokenIsNotAuthorizedAndUnknownObjectIsDatasourceException()
        {
            // A refused token is already reported by Initialize, as the more specific
            // not-authorized exception.
            Assert.Throws<DatasourceNotAuthorizedException>(() => new SalesforceDatasource().Initialize(Settings(token: "wrong")));

            var datasource = new SalesforceDatasource();
            // An unknown object name initializes without error; the failure comes only at
            // PrepareForRead, with or without fields set.
            datasource.Initialize(Settings("Nope"));
            Assert.Throws<DatasourceException>(() => datasource.PrepareForRead());
            datasource.DatasourceFields = new[] { new DatasourceField { Identifier = "Id" } };
            Assert.Throws<DatasourceException>(() => datasource.PrepareForRead());
        }
    }
}
