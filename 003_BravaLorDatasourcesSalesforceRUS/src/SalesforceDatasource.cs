/*
 * Adapts the Salesforce base class to the datasource lifecycle. Initialize deserializes settings
 * and signs in; field creation and read preparation describe and query the configured SObject;
 * reads return rows in portions; finalize logs out. Later steps depend on _settings and on the
 * session that initialize opens.
 */
namespace BravaLor.Datasources.Salesforce.RUS2015
{
    using BravaLor.Datasources.RUS2015;
    using BravaLor.Datasources.Exceptions;
    using BravaLor.Datasources.Interface;
    using BravaLor.Datasources.RUS2015.Support;
    using BravaLor.Datasources.Salesforce.SalesforcePartnerReferenceV37;
    using Newtonsoft.Json;
    using System.Collections.Generic;

    public class SalesforceDatasource : SalesforceDatasourceBase, IDatasource
    {
        private List<Dictionary<string, string>> _salesforceData = new List<Dictionary<string, string>>();
        /// <summary>
        /// Set by the JSON constructor or by DatasourceInitialize; it supplies the credentials and
        /// SObject name to the later steps.
        /// </summary>
        private SalesforceSettings _settings;

        public SalesforceDatasource() { }

        /// <summary>
        /// For the COM classes: reads the phone numbers of Contact, Account and Lead, one endpoint
        /// each, signing in with the given settings.
        /// </summary>
        public SalesforceDatasource(string JsonSettings) : base(JsonSettings)
        {
            _settings = JsonConvert.DeserializeObject<SalesforceSettings>(JsonSettings);
            foreach (string sObjectName in new[] { "Contact", "Account", "Lead" })
                Endpoints.Add(new SalesforceObjectEndpoint(this, _settings, sObjectName));
        }

        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            SalesforceGetInfoRequest getInfo = JsonConvert.DeserializeObject<SalesforceGetInfoRequest>(JsonDatasourceGetInfoRequest);
            // Signs in with the request's own credentials, separately from _settings, and the
            // session stays open for later calls.
            Login(getInfo.UserName, getInfo.Password, getInfo.Token, getInfo.SoapUrl);
            // Returns only queryable SObject names, or null when there is no session.
            return GetSalesforceObjects();
        }

        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            _settings = JsonConvert.DeserializeObject<SalesforceSettings>(JsonDatasourceSettings);
            Login(_settings.UserName, _settings.Password, _settings.Token, _settings.SoapUrl);
            // Returns the settings as read, re-serialized; nothing here corrects them.
            return JsonConvert.SerializeObject(_settings);
        }

        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            return CreateDatasourceFieldsForSalesforceObject(_settings.SObjectName);
        }

        protected override void DatasourcePrepareForRead()
        {
            // A null DatasourceFields makes the query use every described field; otherwise only
            // the given identifiers that exist on the SObject are queried.
            DatasourceFields = InitializeSalesforceObject(_settings.SObjectName, DatasourceFields);
        }

        protected override int DatasourceGetTotalRecords()
        {
            // Size of the query made in PrepareForRead, or -1 before that query.
            return CurrentSalesforceObjectCount();
        }

        protected override IEnumerable<object> DatasourceReadNextData(int Portion)
        {
            // Buffered rows are used first; queryMore fetches more pages only while fewer than
            // Portion rows are buffered.
            return ReadNextDataFromSalesforceObject(Portion, DatasourceFields);
        }

        protected override void DatasourceFinalize()
        {
            // The logout call is skipped when there is no session, but cached fields and rows are
            // cleared either way.
            Logout();
        }
    }
}
