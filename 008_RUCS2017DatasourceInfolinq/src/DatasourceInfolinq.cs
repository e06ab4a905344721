using BravaLor;
using BravaLor.Datasource2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Linq;

namespace RUCS2017DatasourceInfolinq
{
    /// <summary>
    /// Configuration of third-party datasources is stored in JSON format.
    /// Classes and properties of the JSON document must correspond to this TDatasourceSettings class.
    /// These settings are made available in the InitializeDatasource method.
    /// </summary>
    public class TInfolinqDatasourceSettings
    {
        public string XCode { get; set; }
    }

    public class TDatasourceInfolinq : TDatasourceBase
    {
        private TInfolinqDatasourceSettings _settings;
        private string _accessToken;
        private string _xcode = "YOUR_X_CODE";

        private int _contactCount;
        private int _totalContact = -1;

        /// <summary>
        /// The external datasource is queried through the AddDatasourceRows method. Retrieved data is parsed and
        /// each record is added to the aList parameter.
        /// </summary>
        /// <param name="aIndex">Reference parameter which is increased by the number of records added.</param>
        /// <param name="aRequestSize">Suggested record count per query.</param>
        /// <param name="aTotal">Total number of records to be retrieved. Unused in this datasource.</param>
        /// <param name="aList">List to which the retrieved records are added.</param>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {

            // The whole contact list is fetched on every call that gets past this check, and
            // _contactCount keeps growing across calls, so each call goes on after the contacts
            // already read. Once it reaches the list size, _totalContact > _contactCount is false
            // and the method returns false, which ends the import. On the first call
            // _totalContact is -1, so the fetch always runs.
            if (_totalContact == -1 || _totalContact > _contactCount)
            {
                // A null response means every attempt failed or re-authorization ran out. That is
                // reported through Failed and a false return rather than an exception.
                using (WebResponse WResponse = GetWebResponse("https://infolinq.nl/api", 3))
                {
                    if (WResponse != null) { 
                        using (Stream responseStream = WResponse.GetResponseStream())
                        {
                            using (StreamReader Rstream = new StreamReader(responseStream))
                            {
                                // The cast assumes the body is a JSON array at top level. An
                                // object or any other token throws InvalidCastException, which
                                // nothing here catches.
                                JArray ContactJson = (JArray)JsonConvert.DeserializeObject(Rstream.ReadToEnd());
                                _totalContact = ContactJson.Count();
                                foreach (JObject contact in ContactJson.Skip(_contactCount))
                                {
                                    // This counts contacts, not records. It advances even when the
                                    // contact throws below or yields no usable phone, so one
                                    // contact with two phone fields counts once.
                                    _contactCount++;
                                    try
                                    {
                                        // Converting to string values throws if any property is a
                                        // nested object or array. The catch then skips the whole
                                        // contact.
                                        Dictionary<string, string> ContactObj = contact.ToObject<Dictionary<string, string>>();
                                        string id = (string)contact["id"];
                                        string dname = (string)contact["name"];
                                        foreach (KeyValuePair<string, string> keyValue in ContactObj)
                                        {
                                            // This is a substring match, so any key containing
                                            // "tel" is taken as a phone field. Each match becomes
                                            // its own record with the same id.
                                            if (keyValue.Key.Contains("tel"))
                                            {
                                                string phone = keyValue.Value;
                                                // Records are dropped when the id or the phone is
                                                // missing or empty. A missing name is allowed and
                                                // becomes "".
                                                if (!(string.IsNullOrEmpty(id) || string.IsNullOrEmpty(phone)))
                                                {
                                                    aList.Add(ContactRecords(id, dname, phone));
                                                    aIndex++;
                                                }

                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        FireLogEvent(TDatasourceLogLevelEnum.Error, $"Exception while getting record: {ex.Message}");
                                    }
                                    // The limit is checked against the list's total count, not
                                    // against this call's additions. A contact with several phones
                                    // can push the list past aRequestSize before the check runs.
                                    if (aList.Count >= aRequestSize)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Failed = true;
                        return false; 
                    }
                }
                // This returns true even when the array was empty or no contact gave a record.
                return true;
            }

            // The import is finished. Later calls return false without contacting the service.
            return false;
        }

        /// <summary>
        /// Create datasource fields based on the import type of the datasource (optional).
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            //Identifier field is mandatory.
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "Identifier",
                FieldLabel = "Identifier",
                FieldType = TDatasourceFieldTypeEnum.String
            });

            //Contact name.
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "DisplayName",
                FieldLabel = "DisplayName",
                FieldType = TDatasourceFieldTypeEnum.FieldTypeHtml
            });
            //PhoneNumber - using FieldType of 'Phone'.
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "PhoneNumber",
                FieldLabel = "PhoneNumber",
                FieldType = TDatasourceFieldTypeEnum.Phone
            });
        }

        /// <summary>
        /// ContactRecords helper method, requires id, name and a phone number.
        /// </summary>
        /// <param name="aId">Contact id</param>
        /// <param name="aName">Contact name; is not required, empty string if none</param>
        /// <param name="aPhone">Phone number</param>
        /// <returns>array with given values</returns>
        protected string[] ContactRecords(string aId, string aName, string aPhone) => new string[] { aId, string.IsNullOrEmpty(aName) ? "" : aName, aPhone };

        /// <summary>
        /// The InitializeDatasource method is invoked when the datasource has been created or edited. Opportunity of reading and processing the configuration,
        /// create a connection, verifying configuration validity etc.
        /// Configuration of third-party datasources is stored in JSON format.
        /// The JSON document is passed to this method via the aJSONDatasourceSettings parameter.
        /// A typical startup routine would be to deserialize the JSON configuration from the argument
        /// to a custom TDatasourceSettings object and create a connection to the datasource if required.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);
            // This is null for an empty or "null" settings string, and the guard below catches
            // that case. Malformed JSON throws from Json.NET instead.
            _settings = JsonConvert.DeserializeObject<TInfolinqDatasourceSettings>(aJsonDatasourceSettings);
            if (_settings == null)
                throw new ArgumentException("Invalid settings.");
            // The token must exist before the first GetWebResponse, because that call sends
            // _accessToken as a header.
            Login();
        }

        /// <summary>
        /// Login method, requests access token
        /// </summary>
        private void Login()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://infolinq.nl/api/token");
            request.ContentType = "application/json";
            request.Method = "GET";
            request.Headers.Add("X-Code", _settings.XCode);
            request.Headers.Add("Origin", "application/json");
            try
            {
                using (WebResponse webResponse = request.GetResponse())
                {
                    using (Stream responseStream = webResponse.GetResponseStream())
                    {
                        using (StreamReader Rstream = new StreamReader(responseStream))
                        {
                            // This throws NullReferenceException if the body lacks "token", and
                            // that is not caught as a WebException.
                            _accessToken = JObject.Parse(Rstream.ReadToEnd())["token"].ToString(); 
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Warning, $"WebException: {ex.Message}");
                FireLogEvent(TDatasourceLogLevelEnum.Error, $"Http Status Code: {(ex.Response as HttpWebResponse)?.StatusCode}");
                // An HTTP failure here becomes an ArgumentException. When Login is reached from
                // GetWebResponse, that exception escapes GetWebResponse.
                throw new ArgumentException("Unable to get accesstoken.");
            }
        }

        /// <summary>
        /// Returning a WebResponse for a get request.
        /// </summary>
        /// <param name="aUrl">Url which should be requested.</param>
        /// <param name="aRetries">Optional maximum number of re-authorization attempts.</param>
        /// <returns>The response of the request, or null on failure.</returns>
        protected WebResponse GetWebResponse(string aUrl, int aRetries = 3)
        {
            // An HttpWebRequest can only be sent once, so re-authorization builds a new request
            // through the recursive call. It does not loop on this one.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(aUrl);
            request.Headers.Add("X-Code", _settings.XCode);
            request.Headers.Add("X-Access-Token", _accessToken);
            request.Headers.Add("Origin", "application/json");
            request.Accept = "application/json";
            WebResponse webResponse = null;
            bool retry;
            // Every branch sets retry to false, so the body runs exactly once. The retries come
            // only from recursion on 401.
            do
            {
                try
                {
                    webResponse = request.GetResponse();
                    retry = false;
                }
                catch (WebException ex)
                {
                    FireLogEvent(TDatasourceLogLevelEnum.Warning, $"WebException: {ex.Message}");
                    HttpWebResponse exceptionResponse = ex.Response as HttpWebResponse;
                    HttpStatusCode? exceptionStatusCode = exceptionResponse?.StatusCode;
                    // The error response is closed before any new request is made.
                    ex.Response?.Close();
                    FireLogEvent(TDatasourceLogLevelEnum.Error, $"Http Status Code: {exceptionStatusCode}");
                    // Only 401 triggers a fresh token and a recursive attempt with one fewer
                    // retry. With aRetries = 3, that gives up to 4 requests in total before this
                    // returns null.
                    if (exceptionStatusCode == HttpStatusCode.Unauthorized)
                    {
                        if (aRetries != 0)
                        {
                            retry = false;
                            Login();
                            webResponse = GetWebResponse(aUrl, (aRetries - 1));
                        }
                        else
                        {
                            retry = false;
                            FireLogEvent(TDatasourceLogLevelEnum.Warning, $"Maximum amount of authorization attempts reached.");
                        }
                    }
                    else
                    {
                        retry = false;
                        // Other HTTP errors, and failures with no response such as DNS or
                        // timeouts, leave webResponse null and mark the datasource failed.
                        Failed = true;
                    }
                }
                catch (Exception ex)
                {
                    FireLogEvent(TDatasourceLogLevelEnum.Error, $"Exception while getting record: {ex.Message}");
                    FireLogEvent(TDatasourceLogLevelEnum.Error, $"Stacktrace: {ex.StackTrace}");
                    Failed = true;
                    retry = false;
                }
            } while (retry);
            return webResponse;
        }
    }
}
