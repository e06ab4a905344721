/*
 * Imports CRM accounts and contacts from a remote accounting service's REST API as phone-number
 * rows, one division at a time, and lists the divisions a user can pick. InitializeDatasource
 * loads a fixed table of regional servers and parses the JSON settings. ValidateGetDataRequest, or
 * the Divisions branch of DatasourceGetInfo, then picks the server whose URL matches ServerUrl and
 * loads OAuth tokens: from the registry when an IntegrationGuid is set, and from the settings
 * otherwise. AddDatasourceRows is called repeatedly. It pages through the bulk Accounts endpoint
 * and then Contacts for the current division, and keeps page links, done flags and counters in
 * fields between calls. On a 401 reply, the repeat overrides refresh the tokens, store them in the
 * registry and put the new bearer token on the request being repeated.
 */
using BravaLor;
using BravaLor.Datasource2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Microsoft.Win32;
using RUCS2017;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace RUCS2017DatasourceExactOnline2022
{
    #region Integration Settings
    /// <summary>
    /// One entry of the list GetDivisions returns for the Divisions info request: Name holds the
    /// division's Description and Division holds its Code.
    /// </summary>
    public class DivisionItem
    {
        public string Name { get; set; }
        public string Division { get; set; }
    }
    /// <summary>
    /// Shape of the token endpoint's JSON reply; the property names match the JSON keys, so
    /// JsonConvert fills them without attributes. RefreshTokens reads only access_token and
    /// refresh_token.
    /// </summary>
    public class ExactOnlineAccessTokenResponse
    {
        public string access_token { get; set; } = "";
        public string expires_in { get; set; } = "";
        public string refresh_token { get; set; } = "";
    }
    /// <summary>
    /// One regional server: the base URL that the settings' ServerUrl must match exactly, plus the
    /// OAuth client credentials and redirect URI sent for that region.
    /// </summary>
    public class ExactOnlineServer
    {
        public string Country { get; set; }
        public string ServerUrl { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string RedirectUri { get; set; }
    }
    public class ExactOnlineDivision
    {
        public string Name { get; set; }
        public string Division { get; set; }
    }
    /// <summary>
    /// Settings parsed from the JSON given to InitializeDatasource. Divisions is a comma-separated
    /// list of division codes, split in ValidateGetDataRequest. AccessToken and RefreshToken seed
    /// the tokens whenever no usable registry copy applies.
    /// </summary>
    public class ExactOnlineDatasourceSettings
    {
        public string ServerUrl { get; set; }
        public string AccessToken { get; set; }
        public string AccessTokenExpires { get; set; }
        public string RefreshToken { get; set; }
        public string Divisions { get; set; }
    }
    #endregion
    /// <summary>
    /// Datasource whose rows have eight columns, in the order declared by CreateDatasourceFields:
    /// Phone, Name, Organization, Email, Address, City, Country, PopUpUri.
    /// </summary>
    public class TDatasourceExactOnline : TDatasourceBase
    {
        /// <summary>
        /// Filled by InitializeDatasource. DatasourceGetInfo returns it for "Servers", and both
        /// validators search it for the configured ServerUrl.
        /// </summary>
        private List<ExactOnlineServer> mServers = new List<ExactOnlineServer>();
        private ExactOnlineServer mSelectedServer = null;
        /// <summary>
        /// Key under HKEY_LOCAL_MACHINE that holds the stored tokens; each value name is prefixed
        /// with IntegrationGuid, which keeps each integration's tokens apart.
        /// </summary>
        private const string cTokensRegistryKey = @"SOFTWARE\BravaLor\Datasources\ExactOnline";
        private ExactOnlineDatasourceSettings mSettings;
        /// <summary>
        /// Division codes to import, in order; mDivisionIndex points into this array.
        /// </summary>
        private string[] mSelectedDivisions = new string[] { };

        /// <summary>
        /// Current bearer token and refresh token. RefreshTokens replaces both, because the refresh
        /// reply carries a new refresh token as well.
        /// </summary>
        private string mAccessToken = "";
        private string mRefreshToken = "";
        /// <summary>
        /// Paging state per entity kind. The next-page URL is empty when the first page of the
        /// current division is due. The done flag is set when a page has no __next link. The count
        /// tracks rows produced. The counts are not reset between divisions, so their sum is the
        /// running total used for progress and aIndex.
        /// </summary>
        private string mAccountsNextUrl = "";
        private bool mAccountsDone = false;
        private int mAccountsFound = 0;
        private string mContactsNextUrl = "";
        private bool mContactsDone = false;
        private int mContactsFound = 0;
        /// <summary>
        /// Position in mSelectedDivisions. mDivisionsDone turns true once the last division's
        /// accounts and contacts are both finished, after which AddDatasourceRows adds nothing.
        /// </summary>
        private int mDivisionIndex = 0;
        private bool mDivisionsDone = false;



        /// <summary>
        /// Fills aList toward aRequestSize rows per call and returns true while more rows may
        /// follow. A division is advanced only at the start of a call. Example with divisions
        /// "100,200": the call that finishes 100's contacts returns true with whatever rows it got.
        /// The next call moves mDivisionIndex to 1 and clears both page states. The call after 200
        /// is finished sets mDivisionsDone and returns false.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            if (mAccountsDone && mContactsDone)
            {
                // do next division configured, or
                if (mDivisionIndex < mSelectedDivisions.Length - 1)
                {
                    // Moving on clears both page links and done flags, so the next fetches build
                    // first-page URLs for the new division; the counters keep running.
                    mDivisionIndex++;
                    mAccountsNextUrl = "";
                    mAccountsDone = false;
                    mContactsNextUrl = "";
                    mContactsDone = false;
                }
                // or stop
                else
                {
                    mDivisionsDone = true;
                }
            }

            if (!mDivisionsDone)
            {
                // accounts
                try
                {
                    // Each pass fetches one whole page, so a page can push aList past
                    // aRequestSize; the size is checked only before the next page. Because a full
                    // list stops both loops, contacts are read only once accounts are done.
                    while (aList.Count < aRequestSize && !mAccountsDone)
                    {
                        AddDatasourceRowsAccounts(aList);
                        FireProgressInfoEvent(TDatasourceStatusEnum.Import, mAccountsFound + mContactsFound, aTotal);
                    }
                }
                catch (Exception e)
                {
                    // The failure is logged and rethrown with the inner message appended, so the
                    // caller sees which entity failed. The paging fields keep their values.
                    string lMessageText = "Error querying Accounts: " + e.Message + ". " + (e.InnerException != null ? e.InnerException.Message : "");
                    FireLogEvent(TDatasourceLogLevelEnum.Error, lMessageText);
                    throw new Exception(lMessageText);
                }

                // contacts
                try
                {
                    while (aList.Count < aRequestSize && !mContactsDone)
                    {
                        AddDatasourceRowsContacts(aList);
                        FireProgressInfoEvent(TDatasourceStatusEnum.Import, mAccountsFound + mContactsFound, aTotal);
                    }
                }
                catch (Exception e)
                {
                    string lMessageText = "Error querying Contacts: " + e.Message + ". " + (e.InnerException != null ? e.InnerException.Message : "");
                    FireLogEvent(TDatasourceLogLevelEnum.Error, lMessageText);
                    throw new Exception(lMessageText);
                }
            }

            // aIndex reports the total rows produced across all divisions so far, not the rows
            // added by this call.
            aIndex = mAccountsFound + mContactsFound;
            return !mDivisionsDone;
        }
        /// <summary>
        /// Fetches one page of accounts for the current division and appends a row for each account
        /// that has both an ID and a phone number. The first request of a division builds the bulk
        /// URL with a $select of the needed fields; later pages follow the __next link of the
        /// previous reply. Returns true or throws.
        /// </summary>
        protected bool AddDatasourceRowsAccounts(List<string[]> aList)
        {
            if (string.IsNullOrEmpty(mAccountsNextUrl))
            {
                mAccountsNextUrl = mSettings.ServerUrl + "/api/v1/" + mSelectedDivisions[mDivisionIndex] + "/bulk/crm/Accounts?$select=AddressLine1,AddressLine2,AddressLine3,City,Country,ID,Name,Phone";
            }

            var lRequest = (HttpWebRequest) WebRequest.Create(mAccountsNextUrl);
            lRequest.Headers.Add("Authorization", "Bearer " + mAccessToken);
            lRequest.Accept = "application/json";

            WebExceptionStatus lRequestExceptitonStatus = WebExceptionStatus.Pending;
            HttpStatusCode? lRequestResponseStatusCode = null;
            string lRequestResponseBody = null;
            // Unauthorized is passed in the status list and 1000 in the integer list;
            // PerformHttpRequestBeforeRepeat shows how a 401 reply is answered.
            if (PerformHttpRequest(lRequest, new[] { HttpStatusCode.Unauthorized } , false, false, new[] { 1000 }, ref lRequestExceptitonStatus, ref lRequestResponseStatusCode, ref lRequestResponseBody))
            {
                JObject json = JObject.Parse(lRequestResponseBody);
                // Rows sit in d.results, and a __next link is present while more pages remain; its
                // absence ends the accounts for this division.
                if (json["d"]["__next"] != null)
                {
                    mAccountsNextUrl = (string) json["d"]["__next"];
                }
                else
                {
                    mAccountsNextUrl = "";
                    mAccountsDone = true;
                }

                JToken lResults = json["d"]["results"];
                foreach (var lResult in lResults)
                {
                    var lId = (string) lResult["ID"];
                    var lPhone = (string) lResult["Phone"];
                    // Accounts without a phone number give no row, and neither do ones without an
                    // ID, which the pop-up link needs.
                    if (!string.IsNullOrEmpty(lId) && !string.IsNullOrEmpty(lPhone))
                    {
                        var lRow = new List<string>();
                        // Row order follows CreateDatasourceFields: the account Name goes in the
                        // Organization column, while the person Name and Email columns stay empty
                        // for accounts.
                        lRow.Add(lPhone);
                        lRow.Add("");
                        lRow.Add((string) lResult["Name"] ?? "");
                        lRow.Add("");
                        lRow.Add(AddressLineAccount((string) lResult["AddressLine1"] ?? "", (string) lResult["AddressLine2"] ?? "", (string) lResult["AddressLine3"] ?? ""));
                        lRow.Add((string) lResult["City"] ?? "");
                        lRow.Add((string) lResult["Country"] ?? "");
                        // PopUpUri points at the account card page on the same server, with the
                        // account ID and the current division code as query parameters.
                        lRow.Add(mSettings.ServerUrl + "/docs/CrmAccountCard.aspx?Id=" + lId + "&_Division_=" + mSelectedDivisions[mDivisionIndex]);

                        // Every cell is trimmed before the row is stored.
                        aList.Add(lRow.Select(d => d.Trim()).ToArray());
                        mAccountsFound++;
                    }
                }
            }
            else
            {
                // A protocol error reports the HTTP status and body; otherwise the
                // WebExceptionStatus names the transport failure. AddDatasourceRows wraps this
                // exception again.
                if (lRequestResponseStatusCode.HasValue)
                {
                    throw new Exception("AddDatasourceRowsAccounts HTTP protocol error " + lRequestResponseStatusCode.ToString() + ". " + lRequestResponseBody);
                }
                else
                {
                    throw new Exception("AddDatasourceRowsAccounts HTTP " + lRequestExceptitonStatus.ToString() + " error");
                }
            }

            return true;
        }
        /// <summary>
        /// Same paging scheme as AddDatasourceRowsAccounts, applied to contacts. One contact can
        /// yield several rows: one for each distinct non-empty number among BusinessMobile,
        /// BusinessPhone, Mobile and Phone.
        /// </summary>
        protected bool AddDatasourceRowsContacts(List<string[]> aList)
        {
            if (string.IsNullOrEmpty(mContactsNextUrl))
            {
                mContactsNextUrl = mSettings.ServerUrl + "/api/v1/" + mSelectedDivisions[mDivisionIndex] + "/bulk/crm/Contacts?$select=AccountName,AddressLine2,AddressStreet,AddressStreetNumber,AddressStreetNumberSuffix,BusinessMobile,BusinessPhone,City,Country,Email,FullName,ID,Mobile,Phone";
            }

            var lRequest = (HttpWebRequest) WebRequest.Create(mContactsNextUrl);
            lRequest.Headers.Add("Authorization", "Bearer " + mAccessToken);
            lRequest.Accept = "application/json";

            WebExceptionStatus lRequestExceptitonStatus = WebExceptionStatus.Pending;
            HttpStatusCode? lRequestResponseStatusCode = null;
            string lRequestResponseBody = null;
            if (PerformHttpRequest(lRequest, new[] { HttpStatusCode.Unauthorized } , false, false, new[] { 1000 }, ref lRequestExceptitonStatus, ref lRequestResponseStatusCode, ref lRequestResponseBody))
            {
                JObject json = JObject.Parse(lRequestResponseBody);
                if (json["d"]["__next"] != null)
                {
                    mContactsNextUrl = (string)json["d"]["__next"];
                }
                else
                {
                    mContactsNextUrl = "";
                    mContactsDone = true;
                }

                JToken lResults = json["d"]["results"];
                foreach (var lResult in lResults)
                {
                    var lId = (string) lResult["ID"];
                    if (!string.IsNullOrEmpty(lId))
                    {
                        // The set drops repeats. For example, Phone and Mobile both "0612" with
                        // BusinessPhone "020" give two rows, not three. Missing numbers collapse
                        // into a single null entry, which the check below skips.
                        var lPhones = new HashSet<string>();
                        lPhones.Add((string) lResult["BusinessMobile"]);
                        lPhones.Add((string) lResult["BusinessPhone"]);
                        lPhones.Add((string) lResult["Mobile"]);
                        lPhones.Add((string) lResult["Phone"]);
                        foreach (var lPhone in lPhones)
                        {
                            if (!string.IsNullOrEmpty(lPhone))
                            {
                                var lRow = new List<string>();
                                lRow.Add(lPhone);
                                // Contact rows fill Name with FullName, Organization with
                                // AccountName, and Email; the remaining columns follow the account
                                // layout.
                                lRow.Add((string) lResult["FullName"] ?? "");
                                lRow.Add((string) lResult["AccountName"] ?? "");
                                lRow.Add((string) lResult["Email"] ?? "");
                                lRow.Add(AddressLineContact((string) lResult["AddressStreet"] ?? "", (string) lResult["AddressStreetNumber"] ?? "", (string) lResult["AddressStreetNumberSuffix"] ?? "", (string) lResult["AddressLine2"] ?? ""));
                                lRow.Add((string) lResult["City"] ?? "");
                                lRow.Add((string) lResult["Country"] ?? "");
                                lRow.Add(mSettings.ServerUrl + "/docs/CrmContactCard.aspx?Id=" + lId + "&_Division_=" + mSelectedDivisions[mDivisionIndex]);

                                aList.Add(lRow.Select(d => d.Trim()).ToArray());
                                mContactsFound++;
                            }
                        }
                    }
                }
            }
            else
            {
                if (lRequestResponseStatusCode.HasValue)
                {
                    throw new Exception("AddDatasourceRowsContacts HTTP protocol error " + lRequestResponseStatusCode.ToString() + ". " + lRequestResponseBody);
                }
                else
                {
                    throw new Exception("AddDatasourceRowsContacts HTTP " + lRequestExceptitonStatus.ToString() + " error");
                }
            }

            return true;
        }
        /// <summary>
        /// Joins the three lines with single spaces and trims only the ends, so an empty middle
        /// line leaves a double space: ("Main St", "", "Unit 4") gives "Main St  Unit 4".
        /// </summary>
        protected string AddressLineAccount(string aAddressLine1, string aAddressLine2, string aAddressLine3)
        {
            return (aAddressLine1 + " " + aAddressLine2 + " " + aAddressLine3).Trim();
        }
        /// <summary>
        /// Builds street, a space, then the number with its suffix attached directly, and appends
        /// AddressLine2: ("Main St", "12", "a", "Rear") gives "Main St 12a Rear". With no street,
        /// only AddressLine2 is returned, so the number and suffix are dropped.
        /// </summary>
        protected string AddressLineContact(string aStreet, string aStreetNumber, string aStreetNumberSuffix, string aAddressLine2)
        {
            if (!string.IsNullOrEmpty(aStreet))
            {
                var lAddress = (aStreet + " " + aStreetNumber + aStreetNumberSuffix).Trim();
                if (!string.IsNullOrEmpty(aAddressLine2))
                {
                    lAddress += " " + aAddressLine2;
                }
                return lAddress;
            }
            else
            {
                return aAddressLine2;
            }
        }
        /// <summary>
        /// Declares the eight columns; the two fetch methods must list their row values in this
        /// same order.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            // Datasource fields which are unchanged when source-presets are used.
            base.AddDatasourceField(new TDatasourceField() { Identifier = "Phone", FieldLabel = "Phone", FieldType = TDatasourceFieldTypeEnum.Phone, Disabled = false });
            base.AddDatasourceField(new TDatasourceField() { Identifier = "Name", FieldLabel = "Name", FieldType = TDatasourceFieldTypeEnum.String, Disabled = false });
            base.AddDatasourceField(new TDatasourceField() { Identifier = "Organization", FieldLabel = "Organization", FieldType = TDatasourceFieldTypeEnum.dsftOrganization, Disabled = false });
            base.AddDatasourceField(new TDatasourceField() { Identifier = "Email", FieldLabel = "Email", FieldType = TDatasourceFieldTypeEnum.EmailAddress, Disabled = false });
            base.AddDatasourceField(new TDatasourceField() { Identifier = "Address", FieldLabel = "Address", FieldType = TDatasourceFieldTypeEnum.String, Disabled = false });
            base.AddDatasourceField(new TDatasourceField() { Identifier = "City", FieldLabel = "City", FieldType = TDatasourceFieldTypeEnum.String, Disabled = false });
            base.AddDatasourceField(new TDatasourceField() { Identifier = "Country", FieldLabel = "Country", FieldType = TDatasourceFieldTypeEnum.String, Disabled = false });
            base.AddDatasourceField(new TDatasourceField() { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.String, Disabled = false });
        }
        /// <summary>
        /// Answers host queries. "Servers" lists the regional server table. "Divisions" connects
        /// with the configured tokens and lists the account's divisions. Any other string gets a
        /// text reply rather than an exception.
        /// </summary>
        protected override object DatasourceGetInfo(string aInfo)
        {
            switch (aInfo)
            {
                case "Servers":
                    return mServers.Select(s => new { Country = s.Country, ServerUrl = s.ServerUrl, ClientId = s.ClientId, ClientSecret = s.ClientSecret, RedirectUri = s.RedirectUri });

                case "Divisions":
                    // Same checks and server lookup as ValidateGetDataRequest, minus the division
                    // list, which is what this request produces.
                    if (mSettings == null)
                    {
                        throw new ArgumentException("Invalid ExactOnline settings.");
                    }
                    if (string.IsNullOrEmpty(mSettings.ServerUrl))
                    {
                        throw new ArgumentException("Missing setting ServerUrl");
                    }
                    if (string.IsNullOrEmpty(mSettings.RefreshToken))
                    {
                        throw new ArgumentException("Missing setting RefreshToken");
                    }
                    // The match is an exact string comparison, so a trailing slash or different
                    // casing in the settings' ServerUrl fails the lookup.
                    foreach (ExactOnlineServer lServer in mServers)
                    {
                        if (lServer.ServerUrl == mSettings.ServerUrl)
                        {
                            mSelectedServer = lServer;
                            break;
                        }
                    }
                    if (mSelectedServer == null)
                    {
                        throw new ArgumentException("Invalid ServerUrl: " + mSettings.ServerUrl);
                    }

                    // Integration initialization (use registry), or
                    if (!string.IsNullOrEmpty(IntegrationGuid))
                    {
                        GetInitialTokens();
                        // An empty access token triggers an immediate refresh using the stored
                        // refresh token; the new tokens are stored, as the spent one is no longer
                        // valid.
                        if (string.IsNullOrEmpty(mAccessToken))
                        {
                            RefreshTokens();
                            RegistryWriteTokens(mAccessToken, mRefreshToken);
                        }
                    }
                    // Or settings
                    else
                    {
                        // Without an IntegrationGuid, the tokens come straight from the settings
                        // and no registry values are read.
                        mAccessToken = mSettings.AccessToken;
                        mRefreshToken = mSettings.RefreshToken;
                    }

                    return GetDivisions();
            }

            // Wrong request
            return "Unknown GetInfo request.";
        }
        /// <summary>
        /// Exchanges mRefreshToken at the selected server's token endpoint for a new pair and
        /// replaces both fields. It does not store them, so callers follow up with
        /// RegistryWriteTokens. Returns true on success and throws otherwise.
        /// </summary>
        protected bool RefreshTokens()
        {
            var lRequest = (HttpWebRequest) WebRequest.Create(mSelectedServer.ServerUrl + "/api/oauth2/token");
            lRequest.ContentType = "application/x-www-form-urlencoded";
            lRequest.Method = "POST";
            // Timeout is in milliseconds, so 60000 is one minute.
            lRequest.Timeout = 60000;

            // ParseQueryString(string.Empty) yields a collection whose ToString URL-encodes the
            // pairs into a form body of the shape client_id=...&grant_type=refresh_token&....
            NameValueCollection lTokenRequestOptions = HttpUtility.ParseQueryString(string.Empty);
            lTokenRequestOptions["client_id"] = mSelectedServer.ClientId;
            lTokenRequestOptions["client_secret"] = mSelectedServer.ClientSecret;
            lTokenRequestOptions["grant_type"] = "refresh_token";
            lTokenRequestOptions["refresh_token"] = mRefreshToken;
            // Encoded as UTF-8 without a byte-order mark. ContentLength is set from the byte count
            // before the request stream is opened.
            byte[] lTokenRequestOptionsByteArray = new UTF8Encoding(false).GetBytes(lTokenRequestOptions.ToString());
            lRequest.ContentLength = lTokenRequestOptionsByteArray.Length;
            using (Stream lRequestStream = lRequest.GetRequestStream())
            {
                lRequestStream.Write(lTokenRequestOptionsByteArray, 0, lTokenRequestOptionsByteArray.Length);
                lRequestStream.Close();
            }

            WebExceptionStatus lRequestExceptitonStatus = WebExceptionStatus.Pending;
            HttpStatusCode? lRequestResponseStatusCode = null;
            string lRequestResponseBody = null;
            // Both lists are empty here, unlike the data requests, which pass Unauthorized and
            // 1000.
            if (PerformHttpRequest(lRequest, new HttpStatusCode[] { }, false, false, new int[] { }, ref lRequestExceptitonStatus, ref lRequestResponseStatusCode, ref lRequestResponseBody))
            {
                try
                {
                    // A null body becomes "", for which DeserializeObject returns null, so the
                    // else branch throws.
                    var lTokenResponse = JsonConvert.DeserializeObject<ExactOnlineAccessTokenResponse>(lRequestResponseBody ?? "");
                    if (lTokenResponse != null)
                    {
                        mAccessToken = lTokenResponse.access_token;
                        mRefreshToken = lTokenResponse.refresh_token;
                        return true;
                    }
                    else
                    {
                        FireLogEvent(TDatasourceLogLevelEnum.Error, "Failed to parse GetAccessTokenFromRefreshToken response. Response=" + (lRequestResponseBody ?? ""));
                        // This exception is caught by the catch below, which logs again and
                        // rethrows with this message appended.
                        throw new Exception("Failed to retrieve valid access token");
                    }
                }
                catch (Exception e)
                {
                    FireLogEvent(TDatasourceLogLevelEnum.Error, "Error parsing GetAccessTokenFromRefreshToken response. Response=" + (lRequestResponseBody ?? "") + ". Error=" + e.Message);
                    throw new Exception("Failed to retrieve valid access token. Error: " + e.Message);
                }
            }
            else
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Error in GetAccessTokenFromRefreshToken request. Response=" + (lRequestResponseBody ?? "") + ". Status=" + lRequestExceptitonStatus.ToString());
                // The thrown message carries the response body when there is one, and the
                // WebExceptionStatus otherwise.
                throw new Exception("Failed to retrieve valid access token. Error: " + (string.IsNullOrEmpty(lRequestResponseBody) ? lRequestExceptitonStatus.ToString() : lRequestResponseBody));
            }
        }
        /// <summary>
        /// Asks the current-user endpoint for the user's current division and returns
        /// d.results[0].CurrentDivision. GetDivisions needs this code as a path segment.
        /// </summary>
        protected string GetCurrentDivision()
        {
            var lRequest = (HttpWebRequest)WebRequest.Create(mSettings.ServerUrl + "/api/v1/current/Me?$select=CurrentDivision");
            lRequest.Headers.Add("Authorization", "Bearer " + mAccessToken);
            lRequest.Accept = "application/json";

            WebExceptionStatus lRequestExceptitonStatus = WebExceptionStatus.Pending;
            HttpStatusCode? lRequestResponseStatusCode = null;
            string lRequestResponseBody = null;
            if (PerformHttpRequest(lRequest, new[] { HttpStatusCode.Unauthorized }, false, false, new[] { 1000 }, ref lRequestExceptitonStatus, ref lRequestResponseStatusCode, ref lRequestResponseBody))
            {
                JObject json = JObject.Parse(lRequestResponseBody);
                JToken lData = json["d"];
                if (lData != null)
                {
                    JToken lCurrentDivision = lData["results"][0];
                    return (string)lCurrentDivision["CurrentDivision"];
                }
                else
                {
                    throw new Exception("GetCurrentDivision invalid response: " + lRequestResponseBody);
                }
            }
            else
            {
                if (lRequestResponseStatusCode.HasValue)
                {
                    throw new Exception("GetCurrentDivision HTTP protocol error " + lRequestResponseStatusCode.ToString() + ". " + lRequestResponseBody);
                }
                else
                {
                    throw new Exception("GetCurrentDivision HTTP " + lRequestExceptitonStatus.ToString() + " error");
                }
            }
        }
        /// <summary>
        /// Lists divisions through the current division's Divisions endpoint, maps Description to
        /// Name and Code to Division, and returns the list sorted by Name. DatasourceGetInfo
        /// returns the result as the Divisions info.
        /// </summary>
        protected List<DivisionItem> GetDivisions()
        {
            string lCurrentDivision = GetCurrentDivision();
            var lRequest = (HttpWebRequest)WebRequest.Create(mSettings.ServerUrl + "/api/v1/" + lCurrentDivision + "/hrm/Divisions");
            lRequest.Headers.Add("Authorization", "Bearer " + mAccessToken);
            lRequest.Accept = "application/json";

            WebExceptionStatus lRequestExceptitonStatus = WebExceptionStatus.Pending;
            HttpStatusCode? lRequestResponseStatusCode = null;
            string lRequestResponseBody = null;
            if (PerformHttpRequest(lRequest, new[] { HttpStatusCode.Unauthorized }, false, false, new[] { 1000 }, ref lRequestExceptitonStatus, ref lRequestResponseStatusCode, ref lRequestResponseBody))
            {
                JObject json = JObject.Parse(lRequestResponseBody);
                JToken lData = json["d"];
                if (lData != null)
                {
                    JToken lResults = lData["results"];

                    var lDivisions = new List<DivisionItem>();
                    foreach (JToken lRow in lResults)
                    {
                        lDivisions.Add(new DivisionItem { Name = lRow["Description"].ToString(), Division = lRow["Code"].ToString() });
                    }
                    // OrderBy uses the default string comparer on Name.
                    lDivisions = lDivisions.OrderBy(d => d.Name).ToList();
                    return lDivisions;
                }
                else
                {
                    throw new Exception("GetDivisions invalid response: " + lRequestResponseBody);
                }
            }
            else
            {
                if (lRequestResponseStatusCode.HasValue)
                {
                    throw new Exception("GetDivisions HTTP protocol error " + lRequestResponseStatusCode.ToString() + ". " + lRequestResponseBody);
                }
                else
                {
                    throw new Exception("GetDivisions HTTP " + lRequestExceptitonStatus.ToString() + " error");
                }
            }
        }
        /// <summary>
        /// Base defaults are applied first, then the fixed server table is built, then the JSON
        /// settings are parsed. JSON of "null" leaves mSettings null, which both validators reject
        /// as invalid settings.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            // Set defaults
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            // Server/Region settings
            mServers.Add(new ExactOnlineServer() { Country = "The Netherlands", ServerUrl = "https://start.exactonline.nl", ClientId = "YOUR_CLIENT_ID_NL", ClientSecret = "YOUR_CLIENT_SECRET_NL", RedirectUri = "https://auth.integration.example/webapi/oauth2" });
            mServers.Add(new ExactOnlineServer() { Country = "Belgium", ServerUrl = "https://start.exactonline.be", ClientId = "YOUR_CLIENT_ID_BE", ClientSecret = "YOUR_CLIENT_SECRET_BE", RedirectUri = "https://auth.integration.example/webapi/oauth2" });
            mServers.Add(new ExactOnlineServer() { Country = "Germany", ServerUrl = "https://start.exactonline.de", ClientId = "YOUR_CLIENT_ID_DE", ClientSecret = "YOUR_CLIENT_SECRET_DE", RedirectUri = "https://auth.integration.example/webapi/oauth2" });
            mServers.Add(new ExactOnlineServer() { Country = "United Kingdom", ServerUrl = "https://start.exactonline.co.uk", ClientId = "YOUR_CLIENT_ID_UK", ClientSecret = "YOUR_CLIENT_SECRET_UK", RedirectUri = "https://auth.integration.example/webapi/oauth2" });
            mServers.Add(new ExactOnlineServer() { Country = "United States of America", ServerUrl = "https://start.exactonline.com", ClientId = "YOUR_CLIENT_ID_US", ClientSecret = "YOUR_CLIENT_SECRET_US", RedirectUri = "https://auth.integration.example/webapi/oauth2" });
            mServers.Add(new ExactOnlineServer() { Country = "Spain", ServerUrl = "https://start.exactonline.es", ClientId = "YOUR_CLIENT_ID_ES", ClientSecret = "YOUR_CLIENT_SECRET_ES", RedirectUri = "https://auth.integration.example/webapi/oauth2" });
            mServers.Add(new ExactOnlineServer() { Country = "France", ServerUrl = "https://start.exactonline.fr", ClientId = "YOUR_CLIENT_ID_FR", ClientSecret = "YOUR_CLIENT_SECRET_FR", RedirectUri = "https://auth.integration.example/webapi/oauth2" });

            // Parse special Integration settings
            mSettings = JsonConvert.DeserializeObject<ExactOnlineDatasourceSettings>(aJsonDatasourceSettings);
        }
        /// <summary>
        /// Receives the failed response and returns true only for a 401 protocol error, after
        /// refreshing the tokens and writing them to the registry; every other failure returns
        /// false. A failed refresh throws out of this method.
        /// </summary>
        protected override bool PerformHttpRequestBeforeRepeat(WebExceptionStatus aResponseStatus, HttpStatusCode? aResponseCode, string aResponseBody)
        {
            // On 401-response, refresh the current tokens and try again.
            if (aResponseStatus == WebExceptionStatus.ProtocolError && aResponseCode == HttpStatusCode.Unauthorized)
            {
                RefreshTokens();
                RegistryWriteTokens(mAccessToken, mRefreshToken);
                return true;
            }
            return false;
        }
        /// <summary>
        /// The repeat after a 401 carries the refreshed access token.
        /// </summary>
        protected override void PerformHttpRequestPrepareRepeat(HttpWebRequest aRequest)
        {
            aRequest.Headers["Authorization"] = "Bearer " + mAccessToken;
        }
        /// <summary>
        /// Reads this integration's three token values. Each one is decrypted with
        /// RUCS2017Protection.UnencryptRegistry when its value name exists, and set to "" when it
        /// doesn't. If the key is missing, the ref arguments keep what the caller passed. A read
        /// failure is logged as a warning instead of thrown.
        /// </summary>
        protected void RegistryReadTokens(ref string aAccessToken, ref string aRefreshToken, ref string aInitialRefreshToken)
        {
            FireLogEvent(TDatasourceLogLevelEnum.Debug, "Reading registry tokens");
            try
            {
                using RegistryKey lResult = Registry.LocalMachine.OpenSubKey(cTokensRegistryKey, false);
                if (lResult != null)
                {
                    string lRegistryKeyAccessToken = IntegrationGuid + "_accesstoken";
                    string lRegistryKeyRefreshToken = IntegrationGuid + "_refreshtoken";
                    string lRegistryKeyInitialRefreshToken = IntegrationGuid + "_initialrefreshtoken";

                    string[] lRegistryValueNames = lResult.GetValueNames();
                    aAccessToken = lRegistryValueNames.Contains(lRegistryKeyAccessToken) ? RUCS2017Protection.UnencryptRegistry(lResult.GetValue(lRegistryKeyAccessToken).ToString(), "") : "";
                    aRefreshToken = lRegistryValueNames.Contains(lRegistryKeyRefreshToken) ? RUCS2017Protection.UnencryptRegistry(lResult.GetValue(lRegistryKeyRefreshToken).ToString(), "") : "";
                    aInitialRefreshToken = lRegistryValueNames.Contains(lRegistryKeyInitialRefreshToken) ? RUCS2017Protection.UnencryptRegistry(lResult.GetValue(lRegistryKeyInitialRefreshToken).ToString(), "") : "";
                }
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Warning, "Exception when reading accesstoken: e=" + e.Message);
            }
        }
        /// <summary>
        /// Encrypts and stores the token pair under this integration's value names, creating the
        /// key when it doesn't exist. The initial refresh token is written only when given, so
        /// token refreshes leave the recorded settings token in place for GetInitialTokens to
        /// compare against. Failures are logged as warnings, so refreshed tokens still work in
        /// memory when the registry isn't writable.
        /// </summary>
        protected void RegistryWriteTokens(string aAccessToken, string aRefreshToken, string aInitialRefreshToken = null)
        {
            FireLogEvent(TDatasourceLogLevelEnum.Debug, "Writing registry tokens");
            try
            {
                using RegistryKey lResult = Registry.LocalMachine.OpenSubKey(cTokensRegistryKey, true) ?? Registry.LocalMachine.CreateSubKey(cTokensRegistryKey, true);
                if (lResult != null)
                {
                    string lRegistryKeyAccessToken = IntegrationGuid + "_accesstoken";
                    string lRegistryKeyRefreshToken = IntegrationGuid + "_refreshtoken";
                    lResult.SetValue(lRegistryKeyAccessToken, RUCS2017Protection.EncryptRegistry(aAccessToken, ""));
                    lResult.SetValue(lRegistryKeyRefreshToken, RUCS2017Protection.EncryptRegistry(aRefreshToken, ""));
                    if (!string.IsNullOrEmpty(aInitialRefreshToken))
                    {
                        string lRegistryKeyInitialRefreshToken = IntegrationGuid + "_initialrefreshtoken";
                        lResult.SetValue(lRegistryKeyInitialRefreshToken, RUCS2017Protection.EncryptRegistry(aInitialRefreshToken, ""));
                    }
                }
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Warning, "Exception when reading accesstoken: e=" + e.Message);
            }
        }
        /// <summary>
        /// Chooses the starting tokens. The registry pair is used only when all three stored values
        /// are present and the stored initial refresh token equals the settings' RefreshToken.
        /// Otherwise the settings pair is taken and written back, with the settings token recorded
        /// as the initial one. Example: settings token B against stored initial A takes the
        /// settings pair; A against A keeps the registry pair, including any refreshes made since.
        /// </summary>
        protected void GetInitialTokens()
        {
            string lAccessToken = "", lRefreshToken = "", lInitialRefreshToken = "";
            RegistryReadTokens(ref lAccessToken, ref lRefreshToken, ref lInitialRefreshToken);

            // Do tokens contain valid values?
            if (!string.IsNullOrEmpty(lAccessToken) && !string.IsNullOrEmpty(lRefreshToken) && !string.IsNullOrEmpty(lInitialRefreshToken))
            {
                // New tokens in the integration settings?
                if (lInitialRefreshToken != mSettings.RefreshToken)
                {
                    // Overwrite registry tokens with tokens from the integration settings
                    mAccessToken = mSettings.AccessToken;
                    mRefreshToken = mSettings.RefreshToken;
                    RegistryWriteTokens(mAccessToken, mRefreshToken, mSettings.RefreshToken);
                }
                // Just use registry tokens
                else
                {
                    mAccessToken = lAccessToken;
                    mRefreshToken = lRefreshToken;
                }
            }
            // Invalid/no tokens in registry
            else
            {
                // Write tokens from integration settings to registry
                mAccessToken = mSettings.AccessToken;
                mRefreshToken = mSettings.RefreshToken;
                RegistryWriteTokens(mAccessToken, mRefreshToken, mSettings.RefreshToken);
            }
        }
        /// <summary>
        /// Runs before a data import. It validates the settings, picks the server, splits the
        /// division list and loads tokens. It throws ArgumentException for bad settings and returns
        /// true otherwise.
        /// </summary>
        protected override bool ValidateGetDataRequest(TDatasourceDataRequest aRequest)
        {
            if (mSettings == null)
            {
                throw new ArgumentException("Invalid ExactOnline settings.");
            }
            if (string.IsNullOrEmpty(mSettings.ServerUrl))
            {
                throw new ArgumentException("Missing setting ServerUrl");
            }
            if (string.IsNullOrEmpty(mSettings.RefreshToken))
            {
                throw new ArgumentException("Missing setting RefreshToken");
            }
            foreach (ExactOnlineServer lServer in mServers)
            {
                if (lServer.ServerUrl == mSettings.ServerUrl)
                {
                    mSelectedServer = lServer;
                    break;
                }
            }
            if (mSelectedServer == null)
            {
                throw new ArgumentException("Invalid ServerUrl: " + mSettings.ServerUrl);
            }
            if (!string.IsNullOrEmpty(mSettings.Divisions))
            {
                // Splits on commas without trimming or dropping empties. "100,200" gives two
                // codes, while "100, 200" keeps the leading space in the second code, which then
                // goes into the request path.
                mSelectedDivisions = mSettings.Divisions.Split(new[] { ',' });
            }
            else
            {
                throw new ArgumentException("No divisions selected");
            }


            // Integration initialization (use registry), or
            if (!string.IsNullOrEmpty(IntegrationGuid))
            {
                GetInitialTokens();
                // Only an empty access token is refreshed here, and the new tokens are stored; an
                // expired one is refreshed later when a request returns 401.
                if (string.IsNullOrEmpty(mAccessToken))
                {
                    RefreshTokens();
                    RegistryWriteTokens(mAccessToken, mRefreshToken);
                }
            }
            // Or settings
            else
            {
                mAccessToken = mSettings.AccessToken;
                mRefreshToken = mSettings.RefreshToken;
            }
            return true;
        }
    }
}
