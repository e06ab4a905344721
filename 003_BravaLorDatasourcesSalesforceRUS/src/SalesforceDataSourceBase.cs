namespace BravaLor.Datasources.Salesforce.RUS2015
{
    using BravaLor.Datasources.RUS2015;
    using BravaLor.Datasources.Exceptions;
    using BravaLor.Datasources.RUS2015.Support;
    using BravaLor.Datasources.Salesforce.SalesforcePartnerReferenceV37;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Text.RegularExpressions;
    using System.Web.Services.Protocols;
    using DatasourceLogLevel = BravaLor.Datasources.Support.LogLevel;

    /// <summary>
    /// Base for Salesforce datasource
    /// </summary>
    public abstract partial class SalesforceDatasourceBase : DatasourceBase
    {
        private SforceService _service;
        public string _sObjectName;
        private List<Field> _sObjectFields;
        private string _queryString;
        private QueryResult _queryResult;
        private List<Dictionary<string, string>> _jsonCompatibleData;
        private Boolean _finishedDownloading;
        private Boolean _finishedReadingEndpoint;
        private int _progress = 0;

        protected SalesforceDatasourceBase() { }

        protected SalesforceDatasourceBase(string JsonSettings) : base(JsonSettings) { }

        /// <summary>
        /// Returns true if datasource finished reading the endpoint (not last portion of data)
        /// </summary>
        protected Boolean FinishedReadingEndpoint
        {
            get
            {
                return _finishedReadingEndpoint;
            }
        }

        /// <summary>
        /// Returns information from datasource end-point
        /// </summary>
        /// <param name="JsonDatasourceGetInfoRequest">JSON string the Datasource for which to return information: SObject name, Datasource fields.</param>
        /// <returns>Information about connection to endpoint end, its content</returns>
        protected abstract override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest);

        /// <summary>
        /// Initialize the datasource.
        /// Implement in derived class to perform datasource initialize operations.
        /// DatasourceBase.DatasourceInitialize is called from the public Initialize method.
        /// </summary>
        /// <param name="JsonDatasourceSettings">Datasource specific settings</param>
        /// <param name="FullImport">For datasources that support incremental import. True for full import, false for incremental import.</param>
        /// <returns>Datasource specific settings. If the settings are not valid, return new settings which can be sent back to client UI.</returns>
        protected abstract override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);

        /// <summary>
        /// This method is called to get the list of datasource fields.
        /// </summary>
        /// <returns>IEnumerable<DatasourceField>() with datasource fields.</returns>
        protected abstract override IEnumerable<DatasourceField> DatasourceAutoCreateFields();

        /// <summary>
        /// Returns an int of total records in endpoint.
        /// Called from Public GetTotalRecords method.
        /// </summary>
        /// <returns>int of total records</returns>
        protected abstract override int DatasourceGetTotalRecords();

        /// <summary>
        /// Datasource must initialize the resources for reading endpoint.
        /// Implement in derived class to initialize resources.
        /// DatasourceBase.DatasourcePrepareForRead is called from the public PrepareForRead method.
        /// </summary>
        protected abstract override void DatasourcePrepareForRead();

        /// <summary>
        /// Implement the code to read next portion of data from endpoint
        /// </summary>
        /// <param name="Portion">Lenght of portion of data to return</param>
        /// <returns>Next portion of data</returns>
        protected abstract override IEnumerable<object> DatasourceReadNextData(int Portion);

        /// <summary>
        /// Finalize the datasource. Release all resources.
        /// Implement in derived class to implement cleanup.
        /// </summary>
        protected abstract override void DatasourceFinalize();

        /// <summary>
        /// Login to Salesforce SOAP service
        /// </summary>
        /// <param name="UserName">Salesforce user name</param>
        /// <param name="Password">Salesforce password</param>
        /// <param name="Token">Salesforce token</param>
        /// <param name="SoapUrl">Optional SOAP service url</param>
        protected void Login(string UserName, string Password, string Token, string SoapUrl = null)
        {
            try
            {
                LoginResult loginResult = null;
                if (UserName == null)
                {
                    throw new ArgumentNullException("UserName");
                }
                if (Password == null)

                {
                    throw new ArgumentNullException("Password");
                }
                if (Token == null)
                {
                    throw new ArgumentNullException("Token");
                }
                // Sets the protocols process-wide for every ServicePointManager connection, not
                // just this service; it runs before the first SOAP call.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                _service = new SforceService();
                // An empty or null SoapUrl keeps the default endpoint of the generated
                // SforceService proxy.
                if (!string.IsNullOrEmpty(SoapUrl)) _service.Url = SoapUrl;
                fireLog(DatasourceLogLevel.Debug, $"Set SforceService url: {_service.Url}");
                fireProgressInfo("Sign in to Salesforce API");
                // The token is appended directly to the password with no separator; the service
                // expects them as one string.
                loginResult = _service.login(UserName, Password + Token);
                // Later calls must go to the server URL returned by login, so this has to follow
                // login and precede any other call.
                _service.Url = loginResult.serverUrl;
                fireLog(DatasourceLogLevel.Info, $"Current Service.Url: {_service.Url}");
                // Every call after login is authenticated only through this session header;
                // without it later queries fail.
                _service.SessionHeaderValue = new SessionHeader();
                _service.SessionHeaderValue.sessionId = loginResult.sessionId;
                fireLog(DatasourceLogLevel.Debug, "Salesforce session succesfully created.");
                fireLog(DatasourceLogLevel.Trace, "SessionId received.");
            }
            catch (SoapException e)
            {
                // Clearing the service on any failure makes later calls that check for null treat
                // the datasource as not logged in.
                _service = null;
                fireLog(DatasourceLogLevel.Error, $"SoapException message:{e.Message}");
                // SOAP faults become DatasourceNotAuthorizedException with the fault message; other
                // exceptions are logged and rethrown unchanged.
                throw new DatasourceNotAuthorizedException(string.Format("Failed to login, SOAP message: \"{0}\"", e.Message));
            }
            catch (Exception e)
            {
                _service = null;
                fireLog(DatasourceLogLevel.Error, $"Exception message:{e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Logout from Salesforce.
        /// </summary>
        protected void Logout()
        {
            // Logout is safe to call repeatedly; the remote logout is only sent when a session
            // exists.
            if (_service != null)
            {
                fireProgressInfo("Sign off from Salesforce API");
                _service.logout();
                _service = null;
            }
            // The cached fields, query result and buffered rows are cleared even when there was no
            // session.
            _sObjectFields = null;
            _queryResult = null;
            _jsonCompatibleData = null;
        }
        /// <summary>
        /// Get Salesforce objects
        /// </summary>
        /// <returns></returns>
        protected List<string> GetSalesforceObjects()
        {
            fireProgressInfo("Get Salesforce objects");
            List<string> SObjects = new List<string>();
            // Returns null rather than an empty list when not logged in, so callers must tell the
            // two apart.
            if (_service != null)
            {
                DescribeGlobalResult Objects = _service.describeGlobal();
                // Only queryable objects are listed, since the others cannot be used in the SELECT
                // built later.
                SObjects.AddRange(Objects.sobjects.Where(x => x.queryable).Select(n => n.name));
                return SObjects;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Create a list of fields to use as DatasourceFields. Describe SObject and create fields for all.
        /// </summary>
        /// <param name="SObjectName"></param>
        /// <returns>Enumerable list of DatasourceFields</returns>
        protected IEnumerable<DatasourceField> CreateDatasourceFieldsForSalesforceObject(string SObjectName)
        {
            List<DatasourceField> datasourceFields = new List<DatasourceField>();
            DescribeSObjectResult sObject = _service.describeSObject(SObjectName);
            // Every field becomes a String field except phone fields, which become Integer; label
            // and identifier are both the API field name.
            foreach (Field field in sObject.fields)
            {
                DatasourceField f = new DatasourceField
                {
                    FieldLabel = field.name,
                    Identifier = field.name,
                    FieldType = DatasourceFieldType.String
                };

                if (field.type.Equals(fieldType.phone))
                    f.FieldType = DatasourceFieldType.Integer;

                datasourceFields.Add(f);
            }
            return datasourceFields;
        }

        /// <summary>
        /// Return count of records in current SObject queryResult
        /// </summary>
        /// <returns>Count of records, if no queryResult, return -1</returns>
        protected int CurrentSalesforceObjectCount()
        {
            if (_queryResult != null)
            {
                return _queryResult.size;
            } 
            else
            {
                // -1 means no query has run yet, as distinct from a query with zero records.
                return -1;
            }
        }
        /// <summary>
        /// Return the number of records in the given SObject
        /// </summary>
        /// <param name="SObjectName">Salesforce SObject name</param>
        /// <returns>Count of all records in the given SObject</returns>
        protected int SalesforceObjectRecordCount(string SObjectName)
        {
            fireProgressInfo($"Get Salesforce {SObjectName} size");
            if (SObjectName == null)
            {
                throw new ArgumentNullException("SObjectName");
            }
            // The name goes straight into the query text, so only letters, digits and underscore
            // are allowed.
            if (!Regex.IsMatch(SObjectName, "^[A-Za-z0-9_]+$"))
            {
                throw new ArgumentException("Invalid SObject name", "SObjectName");
            }
            // COUNT() returns no rows; the count comes back in the result size.
            string SfQuery = $"select COUNT() from {SObjectName}";
            QueryResult qr = _service.query(SfQuery);
            return qr.size;
        }

        /// <summary>
        /// Initialize and perform query on the given object 
        /// </summary>
        /// <param name="SObjectName">Salesforce SObject name to initialize</param>
        /// <param name="DatasourceFields">List of fields to retrieve. If null retrieves the entire list</param>
        /// <returns>IEnumerable of objects (DatasourceFields)</returns>
        protected IEnumerable<DatasourceField> InitializeSalesforceObject(string SObjectName, IEnumerable<DatasourceField> DatasourceFields = null)
        {
            fireProgressInfo($"Query Salesforce {SObjectName}");
            // Any rows buffered by an earlier query are dropped when a new object is initialized.
            _jsonCompatibleData = new List<Dictionary<string, string>>();
            if (SObjectName != null)
            {
                _sObjectName = SObjectName;
            }
            else
            {
                throw new ArgumentNullException("SObjectName");
            }

            List<DatasourceField> datasourceFields;
            if (DatasourceFields != null)
            {
                datasourceFields = DatasourceFields.ToList();
            }
            else
            {
                datasourceFields = CreateDatasourceFieldsForSalesforceObject(_sObjectName).ToList();
            }

            // Resetting the progress and finish flags lets the same instance read a second object
            // or run a second time.
            _progress = 0;
            _finishedReadingEndpoint = false;
            _finishedDownloading = false;
            // The query is built before it runs; building it also fills _sObjectFields, which the
            // record conversion needs by index.
            _queryString = buildQueryForSObject(_sObjectName, datasourceFields);
            _queryResult = _service.query(_queryString);

            return datasourceFields;
        }

        /// <summary>
        /// Retrieves next portion of records from salesforce endpoint
        /// </summary>
        /// <param name="Portion">Number of records to return</param>
        /// <param name="DatasourceFields">List of fields from datasource</param>
        /// <returns>Respective data for next datasource records</returns>
        protected IEnumerable<Dictionary<string, string>> ReadNextDataFromSalesforceObject(int Portion, IEnumerable<DatasourceField> DatasourceFields)
        {
            // Batches are pulled until the buffer holds at least Portion rows or the server
            // reports done; a batch may overshoot Portion, and the extra rows stay buffered for
            // the next call.
            while (_jsonCompatibleData.Count < Portion && !_finishedDownloading)
            {
                if (_queryResult != null)
                {
                    if (_queryResult.records != null)
                    {
                        // _progress counts records fetched from the server, not records returned
                        // to the caller.
                        _progress += _queryResult.records.Count();
                        _jsonCompatibleData.AddRange(createJsonCompatibleList(_queryResult.records, DatasourceFields));
                        fireDatasourceEndpointProgressInfo(_progress, _queryResult.size);
                    }
                    else
                    {
                        fireLog(DatasourceLogLevel.Debug, $"Query result doesn't contain records, finished reading.");
                        FinishedReading = true;
                    }

                    // When done is false, queryMore continues from the locator; the next batch
                    // replaces _queryResult.
                    if (_queryResult.done)
                    {
                        fireLog(DatasourceLogLevel.Debug, $"Query result is done, finished reading.");
                        _finishedDownloading = true;
                    }
                    else
                    {
                        fireLog(DatasourceLogLevel.Debug, $"More from query result.");
                        _queryResult = _service.queryMore(_queryResult.queryLocator);
                    }
                }
                else
                {
                    fireLog(DatasourceLogLevel.Warning, $"Query result returned null, finished downloading.");
                    _finishedDownloading = true;
                }
            }

            

            var length = _jsonCompatibleData.Count();
            int copyRange = Portion;

            // A short portion is returned only once downloading is finished, and only then is the
            // endpoint marked as fully read; an empty buffer gives an empty portion.
            if (length<Portion)
            {
                copyRange = length;
                if (_finishedDownloading)
                    _finishedReadingEndpoint = true;
            }
            
            // Taking rows from the front and then removing them keeps the records in server order
            // across portions.
            var records = _jsonCompatibleData.GetRange(0, copyRange);
            _jsonCompatibleData.RemoveRange(0, copyRange);

            return records;
        }

        /// <summary>
        /// Build the query for the specified SObject and updates the SObject fields
        /// </summary>
        /// <param name="SObjectName">SObject to build the query for</param>
        /// <param name="DatasourceFields">DatasourceFields that are used for query</param>
        /// <returns></returns>
        private string buildQueryForSObject(string SObjectName, IEnumerable<DatasourceField> DatasourceFields)
        {
            try
            {
                DescribeGlobalResult globalResult = _service.describeGlobal();
                // The object is first checked against the global list so that an unknown name
                // gives a clear DatasourceException.
                var sObject = globalResult.sobjects.Where(x => x.name == SObjectName).FirstOrDefault();
                if (sObject != null)
                {
                    DescribeSObjectResult result = _service.describeSObject(SObjectName);

                    // Get the object fields that match the datasource fields (Identifier)
                    _sObjectFields = result.fields.Where(f => DatasourceFields.Any(r => r.Identifier == f.name)).ToList();

                    // Get List of identifiers
                    string[] fieldNames = _sObjectFields.Select(x => x.name).ToArray();
                    // create SOQL query string
                    string queryString = "select " +
                        string.Join(",", fieldNames) +
                        " from " + result.name;
                    return queryString;
                }
                else
                {
                    throw new DatasourceException($"SObject: \"{SObjectName}\" not found.");
                }
            }
            catch (SoapException e)
            {
                fireLog(DatasourceLogLevel.Warning, $"SoapException occurred in buildQueryForSObject(): {e.Message}");
                // Every failure is rethrown as DatasourceException; the original exception is only
                // logged.
                throw new DatasourceException($"Failed to build query for SObject: \"{SObjectName}\"");
            }
            catch (Exception e)
            {
                fireLog(DatasourceLogLevel.Warning, $"Exception occurred in buildQueryForSObject(): {e.Message}");
                throw new DatasourceException($"Exception while building query for SObject: \"{SObjectName}\"");
            }
        }

        /// <summary>
        /// Creates Json compatible IEnumerable from sObject
        /// </summary>
        /// <param name="Records">SObjects with fields</param>
        /// <returns>Json compatible IEnumerable</returns>
        private IEnumerable<Dictionary<string, string>> createJsonCompatibleList(sObject[] Records, IEnumerable<DatasourceField> DatasourceFields)
        {
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
            // Each record becomes one row; the row keys are the datasource field identifiers.
            foreach (sObject s in Records)
            {
                list.Add(createJsonCompatibleObject(s, DatasourceFields));
            }
            return list;
        }

        /// <summary>
        /// Creates single Json compatible object from sObject
        /// </summary>
        /// <param name="Record">SObjects with fields</param>
        /// <returns>Json compatible object</returns>
        private Dictionary<string, string> createJsonCompatibleObject(sObject Record, IEnumerable<DatasourceField> DatasourceFields)
        {
            Dictionary<string, string> obj = new Dictionary<string, string>();
            foreach (var field in DatasourceFields)
            {
                // The value position is the field's position in _sObjectFields, which matches the
                // SELECT column order. An identifier that was not queried gives index -1.
                obj.Add(field.Identifier, getInnerHtmlFromSObject(Record, _sObjectFields.FindIndex(f => f.name.Equals(field.Identifier))));
            }
            return obj;
        }

        /// <summary>
        /// Gets innerHtml (innerText) string from sObject
        /// </summary>
        /// <param name="sObject">SObject with fields</param>
        /// <param name="index">Index of field</param>
        /// <returns>InnerHtml (inner text) string, if not found then "" (empty) string</returns>
        private string getInnerHtmlFromSObject(sObject sObject, int index)
        {
            string InnerHtml = "";
            try
            {
                // A negative index passes this check and throws, so the catch below turns it into
                // an empty string.
                if (sObject != null && sObject.Any != null && index < sObject.Any.Length)
                    InnerHtml = sObject.Any[index].InnerText;
                else
                    fireLog(DatasourceLogLevel.Debug, "Unable to read xml property index: " + index.ToString());
            }
            catch (Exception e)
            {
                fireLog(DatasourceLogLevel.Debug, "Exception getInnerHtmlFromObject, message=" + e.Message);
                
                InnerHtml = "";
            }
            return InnerHtml; 
        }
    }
}
