/*
 * Imports TribeCRM persons and organizations as phone-keyed rows for a BravaLor datasource.
 * InitializeDatasource must run first. It reads the JSON settings and gets a bearer token, either
 * directly from the settings or by exchanging a refresh token at the TribeCRM OAuth endpoint.
 * AddDatasourceRows then pages through the OData Relation_Person collection until it is exhausted,
 * and only then through Relation_Organization, keeping an offset and a done flag per collection
 * across calls. Each row holds phone, display name, email and entity link, in the order
 * CreateDatasourceFields declares, and the latest refresh token is kept DPAPI-encrypted in HKLM.
 */
using BravaLor.Datasource2;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace RUCS2017DatasourceTribeCRM
{

    /// <summary>
    /// Shape of the JSON settings string that InitializeDatasource deserializes.
    /// </summary>
    public class TTribeCRMDatasourceSettings
    {
        /// <summary>
        /// When non-empty, this token is used as the bearer token as it stands and no token request
        /// is made.
        /// </summary>
        public string AccessToken { get; set; }
        /// <summary>
        /// Required even when AccessToken is set; it is also compared with the registry copy to
        /// notice that a different token was entered.
        /// </summary>
        public string RefreshToken { get; set; }
    }


    /// <summary>
    /// The paging offsets and done flags are private and only set by the paging methods, so one
    /// instance walks each collection once; nothing shown rewinds them.
    /// </summary>
    public class TDatasourceTribeCRM : TDatasourceBase
    {


        private const string cClientId = "YOUR_CLIENT_ID";
        private const string cClientSecret = "YOUR_CLIENT_SECRET";
        
        private const string cRedirectUri = "https://auth.vendor.example/webapi/oauth2";

        /// <summary>
        /// Optional entropy passed to every DPAPI Protect and Unprotect call below; a value can
        /// only be read back with the same entropy it was written with.
        /// </summary>
        private static byte[] cRegistryExtraPass = { 0, 0, 0, 0, 0, 0, 0, 0 };
        /// <summary>
        /// HKLM subkey holding both token values, named per IntegrationGuid, so several
        /// integrations can share it.
        /// </summary>
        private const string cRegistryBase = "SOFTWARE\\BravaLor\\Datasources\\TribeCRM";

        /// <summary>
        /// Bearer token sent by both paging methods; filled by InitializeDatasource and possibly
        /// overwritten by GetAccessTokenFromRefreshToken.
        /// </summary>
        private string mAccessToken = "";
        private TTribeCRMDatasourceSettings mSettings;

        /// <summary>
        /// Number of person items consumed so far, used as $skip for the next page; it counts
        /// items, not rows, since one person yields zero to two rows.
        /// </summary>
        private int mPersonsIndex = 0;
        /// <summary>
        /// Set once a person page comes back empty or without a value array; persons are not
        /// requested again after that.
        /// </summary>
        private bool mPersonsDone = false;

        private int mOrganizationsIndex = 0;
        private bool mOrganizationsDone = false;


        /// <summary>
        /// Fills aList with rows until it holds at least aRequestSize or both collections are
        /// exhausted. Persons are always drained before any organization is fetched.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            try
            {
                // Size is only checked between pages, so one 100-item page can push the list past
                // aRequestSize.
                while ((aList.Count < aRequestSize) && !mPersonsDone)
                {
                    this.AddDatasourceRowsPersons(aList);
                    // Progress is reported as items consumed over both collections, against the
                    // caller's total.
                    FireProgressInfoEvent(TDatasourceStatusEnum.Import, mPersonsIndex + mOrganizationsIndex, aTotal);
                    if (mPersonsDone)
                        FireLogEvent(TDatasourceLogLevelEnum.Detail, "Companies query finished with " + mPersonsIndex.ToString() + " items");
                }
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Error querying Persons: " + e.Message);
                // Setting Failed and returning false ends the import; rows already added to aList
                // stay there.
                Failed = true;
                return false;
            }

            try
            {
                // Reached with room left only when persons are done, because the persons loop
                // exits early only when the list is already full.
                while ((aList.Count < aRequestSize) && !mOrganizationsDone)
                {
                    this.AddDatasourceRowsOrganizations(aList);
                    FireProgressInfoEvent(TDatasourceStatusEnum.Import, mPersonsIndex + mOrganizationsIndex, aTotal);
                    if (mOrganizationsDone)
                        FireLogEvent(TDatasourceLogLevelEnum.Detail, "Contacts query finished with " + mOrganizationsIndex.ToString() + " items");
                }
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Error querying Organizations: " + e.Message);
                Failed = true;
                return false;
            }

            // Reports items consumed across both collections, not rows added.
            aIndex = mPersonsIndex + mOrganizationsIndex;
            // True while either collection may still have pages; false only after both have
            // returned an empty page.
            return (!mPersonsDone || !mOrganizationsDone);
        }


        /// <summary>
        /// Fetches one page of up to 100 persons and appends one row per distinct non-empty phone
        /// number. An empty page marks persons done; a failed request throws with status, code and
        /// body, which AddDatasourceRows catches.
        /// </summary>
        protected void AddDatasourceRowsPersons(List<string[]> aList)
        {
            // Create Http request
            string requestUri = "https://api.tribecrm.nl/v1/odata/Relation_Person?$top=100";
            // Example: after two full pages mPersonsIndex is 200, so the URI ends with
            // $top=100&$skip=200.
            if (mPersonsIndex > 0)
                requestUri += "&$skip=" + mPersonsIndex.ToString();

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUri);
            httpWebRequest.Headers["Authorization"] = "Bearer " + mAccessToken;
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            httpWebRequest.Accept = "application/json";
            httpWebRequest.Method = "GET";
            httpWebRequest.Timeout = 60000;

            // Execute Http request
            WebExceptionStatus aStatus = WebExceptionStatus.Pending;
            HttpStatusCode? aResponseCode = null;
            string aResponseBody = null;
            // A false result means the request failed, and it is turned into the exception in the
            // else branch.
            if (PerformHttpRequest(httpWebRequest, new HttpStatusCode[] { }, false, true, new int[] { 1000, 30000 }, ref aStatus, ref aResponseCode, ref aResponseBody))
            {
                JObject jsonResult = JObject.Parse(aResponseBody);
                // If the response has no value array, the cast yields null and persons are treated
                // as finished.
                JArray value = (JArray)jsonResult["value"];
                if ((value != null) && (value.Count > 0))
                {
                    // Add result rows
                    foreach (JObject item in value)
                    {
                        // Counted before the row is built, so an item whose processing throws is
                        // still skipped by the next $skip.
                        mPersonsIndex++;

                        // The set drops a mobile number equal to the main number. Example:
                        // PhoneNumber "123" and MobilePhoneNumber "123" give one row; "123" and
                        // "456" give two rows; two missing numbers give a single null that the
                        // loop skips.
                        HashSet<string> aPhoneSet = new HashSet<string>();
                        aPhoneSet.Add((string)item["PhoneNumber"]);
                        aPhoneSet.Add((string)item["MobilePhoneNumber"]);
                        
                        string aFirstName = (string)item["FirstName"] ?? "";
                        string aMiddleName = (string)item["MiddleName"] ?? "";
                        string aLastName = (string)item["LastName"] ?? "";
                        // Each join is trimmed so missing parts leave no extra spaces. Example:
                        // First "A", Middle "", Last "C" gives "A " trimmed to "A", then "A C".
                        string aDisplayName = ((aFirstName + " " + aMiddleName).Trim() + " " + aLastName).Trim();
                        string aEmailAddress = (string)item["EmailAddress"] ?? "";

                        // A missing ID still yields the bare prefix, so this string is never null.
                        string aPopUpUri = "https://app.tribecrm.nl/entity/" + (string)item["ID"];

                        // Errors while adding this item's rows are swallowed, so one bad record
                        // does not abort the page.
                        try
                        {
                            foreach (string aPhone in aPhoneSet)
                            {
                                // Null or empty numbers are dropped, so a person without any phone
                                // adds no row.
                                if (!String.IsNullOrEmpty(aPhone))
                                    aList.Add(
                                    (
                                        new List<string>() { aPhone, aDisplayName, aEmailAddress ?? "", aPopUpUri ?? "" }
                                    )
                                    .Select(d => d.Trim()).ToArray()
                                    );
                            }
                        }
                        catch
                        {
                            // Ignore
                        }
                    }
                }
                else
                {
                    // No more rows
                    mPersonsDone = true;
                }
            }
            else
                throw new Exception("Status=" + aStatus.ToString() + ", ResponseCode=" + aResponseCode.ToString() + ", ResponseBody=" + aResponseBody);
        }


        /// <summary>
        /// Same paging and error handling as AddDatasourceRowsPersons, but over organizations, with
        /// one row per organization and only when its PhoneNumber is non-empty.
        /// </summary>
        protected void AddDatasourceRowsOrganizations(List<string[]> aList)
        {
            // Create Http request
            string requestUri = "https://api.tribecrm.nl/v1/odata/Relation_Organization?$top=100";
            if (mOrganizationsIndex > 0)
                requestUri += "&$skip=" + mOrganizationsIndex.ToString();

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUri);
            httpWebRequest.Headers["Authorization"] = "Bearer " + mAccessToken;
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            httpWebRequest.Accept = "application/json";
            httpWebRequest.Method = "GET";
            httpWebRequest.Timeout = 60000;

            // Execute Http request
            WebExceptionStatus aStatus = WebExceptionStatus.Pending;
            HttpStatusCode? aResponseCode = null;
            string aResponseBody = null;
            if (PerformHttpRequest(httpWebRequest, new HttpStatusCode[] { }, false, true, new int[] { 1000, 30000 }, ref aStatus, ref aResponseCode, ref aResponseBody))
            {
                JObject jsonResult = JObject.Parse(aResponseBody);
                JArray value = (JArray)jsonResult["value"];
                if ((value != null) && (value.Count > 0))
                {
                    // Add result rows
                    foreach (JObject item in value)
                    {
                        // Counted before processing, so organizations without a phone still
                        // advance the $skip offset.
                        mOrganizationsIndex++;

                        try
                        {
                            string aPhoneNumber = (string)item["PhoneNumber"];
                            if (!String.IsNullOrEmpty(aPhoneNumber))
                            {
                                string aName = (string)item["Name"] ?? "";
                                string aEmailAddress = (string)item["EmailAddress"] ?? "";

                                string aPopUpUri = "https://app.tribecrm.nl/entity/" + (string)item["ID"];

                                aList.Add(
                                (
                                    new List<string>() { aPhoneNumber, aName, aEmailAddress ?? "", aPopUpUri ?? "" }
                                )
                                .Select(d => d.Trim()).ToArray()
                                );
                            }
                        }
                        catch
                        {
                            // Ignore
                        }
                    }
                }
                else
                {
                    // No more rows
                    mOrganizationsDone = true;
                }
            }
            else
                throw new Exception("Status=" + aStatus.ToString() + ", ResponseCode=" + aResponseCode.ToString() + ", ResponseBody=" + aResponseBody);
        }


        /// <summary>
        /// Field order must match the position of values in the string arrays built by both paging
        /// methods: phone, name, email, link.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Phone",
                FieldLabel = "Phone",
                FieldType = TDatasourceFieldTypeEnum.Phone,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "DisplayName",
                FieldLabel = "DisplayName",
                FieldType = TDatasourceFieldTypeEnum.String,
                Disabled = false
            });

            //  ENRICHMENT

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Email",
                FieldLabel = "Email",
                FieldType = TDatasourceFieldTypeEnum.EmailAddress,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "PopUpUri",
                FieldLabel = "PopUpUri",
                FieldType = TDatasourceFieldTypeEnum.URL,
                Disabled = false
            });
        }

        /// <summary>
        /// Exchanges a refresh token for a new access token and refresh token. It chooses between
        /// the settings token and the one saved in the registry, then saves the returned refresh
        /// token only when the call succeeds. aRetries is not read.
        /// </summary>
        protected void GetAccessTokenFromRefreshToken(int aRetries = 0)
        {
            // Prepare
            string aSavedRefreshToken = RegistryReadRefreshToken();
            string aSavedInitialRefreshToken = RegistryReadInitialRefreshToken();
            string aRefreshToken;

            // Example: saved initial X, settings X, saved current Y gives Y. If settings change to
            // Z, Z is sent and, after success, Z is stored as the new initial.
            if (String.IsNullOrEmpty(aSavedRefreshToken))
                aRefreshToken = mSettings.RefreshToken;         // No saved refreshtoken. Use from datasource
            else if (aSavedInitialRefreshToken != mSettings.RefreshToken)
            {
                aRefreshToken = mSettings.RefreshToken;         // New refreshtoken in datasource
                // Blanking it makes the success path write the current settings token as the
                // initial token.
                aSavedInitialRefreshToken = ""; //                Store new initial refreshtoken
            }
            else
                aRefreshToken = aSavedRefreshToken;             // Use saved refreshtoken


            // Create Http request
            var httpWebRequest = (HttpWebRequest)WebRequest.Create("https://auth.tribecrm.nl/oauth2/token");
            httpWebRequest.Accept = "application/json";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            httpWebRequest.Method = "POST";
            httpWebRequest.Timeout = 60000;

            // Create request stream
            NameValueCollection aParams = HttpUtility.ParseQueryString(string.Empty);
            aParams["client_id"] = cClientId;
            aParams["client_secret"] = cClientSecret;
            aParams["grant_type"] = "refresh_token";
            aParams["redirect_uri"] = cRedirectUri;
            aParams["refresh_token"] = aRefreshToken;
            string aRequestBody = aParams.ToString();
            byte[] byteArray = new UTF8Encoding(false).GetBytes(aRequestBody);

            // Write request stream
            using (Stream aRequestStream = httpWebRequest.GetRequestStream())
            {
                aRequestStream.Write(byteArray, 0, byteArray.Length);
                aRequestStream.Close();
            }

            // Execute Http request
            WebExceptionStatus aStatus = WebExceptionStatus.Pending;
            HttpStatusCode? aResponseCode = null;
            string aResponseBody = null;
            if (PerformHttpRequest(httpWebRequest, new HttpStatusCode[] { }, false, true, new int[] { 5000 }, ref aStatus, ref aResponseCode, ref aResponseBody))
            {
                // Read result
                JObject jsonResult = JObject.Parse(aResponseBody);
                // mAccessToken is assigned before the refresh-token check, so it keeps the new
                // value even if that check then throws.
                mAccessToken = (string)jsonResult["access_token"];
                if (String.IsNullOrEmpty(mAccessToken))
                {
                    FireLogEvent(TDatasourceLogLevelEnum.Detail, "TribeCRM GetAccessTokenFromRefreshToken() returned no accesstoken");
                    throw new Exception("Token query returned no access token");
                }

                aRefreshToken = (string)jsonResult["refresh_token"];
                if (String.IsNullOrEmpty(aRefreshToken))
                {
                    FireLogEvent(TDatasourceLogLevelEnum.Detail, "TribeCRM GetAccessTokenFromRefreshToken() returned no refreshtoken");
                    throw new Exception("Token query returned no refresh token");
                }

                // Store refreshtoken and other properties in the registry (only on success)
                RegistryWriteRefreshToken(aRefreshToken);
                // A null from RegistryReadInitialRefreshToken also counts as empty, so the first
                // successful run writes the initial token.
                if (String.IsNullOrEmpty(aSavedInitialRefreshToken))
                    RegistryWriteInitialRefreshToken(mSettings.RefreshToken);
            }
            else
                throw new Exception("Error when performing GetAccessTokenFromRefreshToken. Status=" + aStatus.ToString() + ", ResponseCode=" + aResponseCode.ToString() + ", ResponseBody=" + aResponseBody);
        }


        /// <summary>
        /// Calls the base initialization, parses the settings and makes sure mAccessToken is
        /// non-empty, throwing otherwise; it must succeed before AddDatasourceRows can
        /// authenticate.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            FireLogEvent(TDatasourceLogLevelEnum.Trace, "Infolinq initialize");

            // Base initialization runs before the settings are parsed.
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            // Check datasource settings
            mSettings = JsonConvert.DeserializeObject<TTribeCRMDatasourceSettings>(aJsonDatasourceSettings);
            // A JSON literal null deserializes to null and is rejected here; malformed JSON throws
            // from JsonConvert itself.
            if (mSettings == null)
            {
                throw new ArgumentException("Invalid TribeCRM settings.");
            }

            if (String.IsNullOrEmpty(mSettings.RefreshToken))
                throw new ArgumentNullException("RefreshToken");

            // Connect: Check if the AccessToken is used (no refresh rights)
            if (!String.IsNullOrEmpty(mSettings.AccessToken))
            {
                // A given access token skips the refresh call, so nothing is written to the
                // registry on this path.
                mAccessToken = mSettings.AccessToken;
            }
            else
            {
                // Throws on any HTTP or token failure, so the check below only guards an otherwise
                // silent empty result.
                GetAccessTokenFromRefreshToken();
            }

            // Check
            if (String.IsNullOrEmpty(mAccessToken))
            {
                throw new Exception("Unable to retrieve access token");
            }
        }



        /// <summary>
        /// Returns the decrypted initial refresh token, or null on any failure.
        /// </summary>
        protected string RegistryReadInitialRefreshToken()
        {
            try
            {
                FireLogEvent(TDatasourceLogLevelEnum.Debug, "Reading TribeCRM initialrefreshtoken");
                using RegistryKey aKey = Registry.LocalMachine.CreateSubKey(cRegistryBase);
                // A missing value makes GetValue return null and ToString throw; the catch below
                // turns that into null, as it does for base64 or decryption errors.
                string aValue = aKey.GetValue(IntegrationGuid + " InitialRefreshToken").ToString();
                byte[] aProtectedValue = Convert.FromBase64String(aValue);
                byte[] aPlainValue = ProtectedData.Unprotect(aProtectedValue, cRegistryExtraPass, DataProtectionScope.LocalMachine);
                // Decoded as UTF-16, which must match the encoding used when writing.
                return System.Text.Encoding.Unicode.GetString(aPlainValue);
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Debug, "Unable to read TribeCRM initialrefreshtoken. Error: " + e.Message);
                return null;
            }
        }


        /// <summary>
        /// Same as RegistryReadInitialRefreshToken, but for the latest refresh token stored
        /// directly under IntegrationGuid.
        /// </summary>
        protected string RegistryReadRefreshToken()
        {
            try
            {
                FireLogEvent(TDatasourceLogLevelEnum.Debug, "Reading TribeCRM refreshtoken");
                using RegistryKey aKey = Registry.LocalMachine.CreateSubKey(cRegistryBase);
                string aValue = aKey.GetValue(IntegrationGuid).ToString();
                byte[] aProtectedValue = Convert.FromBase64String(aValue);
                byte[] aPlainValue = ProtectedData.Unprotect(aProtectedValue, cRegistryExtraPass, DataProtectionScope.LocalMachine);
                return System.Text.Encoding.Unicode.GetString(aPlainValue);
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Debug, "Unable to read TribeCRM refreshtoken. Error: " + e.Message);
                return null;
            }
        }


        /// <summary>
        /// Encrypts the token with DPAPI in machine scope, base64-encodes it and stores it under
        /// IntegrationGuid plus " InitialRefreshToken".
        /// </summary>
        protected void RegistryWriteInitialRefreshToken(string aRefreshToken)
        {
            try
            {
                FireLogEvent(TDatasourceLogLevelEnum.Debug, "Writing TribeCRM initialrefreshtoken");
                byte[] aPlainValue = System.Text.Encoding.Unicode.GetBytes(aRefreshToken);
                // Machine scope lets any account on this machine decrypt the value, but the stored
                // value cannot be decrypted on another machine.
                byte[] aProtectedValue = ProtectedData.Protect(aPlainValue, cRegistryExtraPass, DataProtectionScope.LocalMachine);
                string aValue = Convert.ToBase64String(aProtectedValue);
                using RegistryKey aKey = Registry.LocalMachine.CreateSubKey(cRegistryBase);
                aKey.SetValue(IntegrationGuid + " InitialRefreshToken", aValue);
            }
            catch (Exception e)
            {
                // Failures are only logged, so the token request still counts as successful while
                // the registry keeps its earlier value.
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Unable to write TribeCRM initialrefreshtoken. Error: " + e.Message);
            }
        }


        /// <summary>
        /// Same encryption and storage as RegistryWriteInitialRefreshToken, with IntegrationGuid
        /// alone as the value name.
        /// </summary>
        protected void RegistryWriteRefreshToken(string aRefreshToken)
        {
            try
            {
                FireLogEvent(TDatasourceLogLevelEnum.Debug, "Writing TribeCRM refreshtoken");
                byte[] aPlainValue = System.Text.Encoding.Unicode.GetBytes(aRefreshToken);
                byte[] aProtectedValue = ProtectedData.Protect(aPlainValue, cRegistryExtraPass, DataProtectionScope.LocalMachine);
                string aValue = Convert.ToBase64String(aProtectedValue);
                using RegistryKey aKey = Registry.LocalMachine.CreateSubKey(cRegistryBase);
                aKey.SetValue(IntegrationGuid, aValue);
            }
            catch (Exception e)
            {
                // Swallowed like the other write, so a failed save leaves the next run reading
                // whatever refresh token was stored before.
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Unable to write TribeCRM refreshtoken. Error: " + e.Message);
            }
        }

    }
}
