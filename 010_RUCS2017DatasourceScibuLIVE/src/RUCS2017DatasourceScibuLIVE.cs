/*
 * Connects a datasource to a Scibu token endpoint and declares the contact fields it offers.
 * InitializeDatasource parses JSON settings into mSettings, checks that all four values are
 * present, then calls GetToken. GetToken builds a host URL from the Username value, posts a
 * form-encoded password grant to "/token" and succeeds only if the reply carries a non-empty
 * access_token. Any failure in either step throws, so initialization fails as a whole.
 */
using BravaLor;
using BravaLor.Datasource2;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;

namespace RUCS2017DatasourceScibuLIVE
{

    /// <summary>
    /// Filled from the datasource settings JSON, and every property is required by
    /// InitializeDatasource; Username is used both as a login value and as the base of the token
    /// URL.
    /// </summary>
    public class ScibuSetting
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string ClientID { get; set; }
        public string ClientSecret { get; set; }
    }
    /// <summary>
    /// Property names match the token reply's JSON keys exactly, so Newtonsoft maps them without
    /// attributes.
    /// </summary>
    public class ScibuGetResponseAccessToken
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
    }

    public class TDatasourceScibuLIVE : TDatasourceBase
    {

        /// <summary>
        /// Set only by InitializeDatasource; GetToken reads it, so calling GetToken before
        /// initialization dereferences null.
        /// </summary>
        private ScibuSetting mSettings;

        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            return false;
        }

        protected override void CreateDatasourceFields()
        {
            // Define fields that will be present in retrieved records.
            AddDatasourceField(new TDatasourceField { Identifier = "contactId", FieldLabel = "contactId", FieldType = TDatasourceFieldTypeEnum.Integer, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "phoneNumber", FieldLabel = "phoneNumber", FieldType = TDatasourceFieldTypeEnum.Phone, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "contactName", FieldLabel = "contactName", FieldType = TDatasourceFieldTypeEnum.String, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "companyName", FieldLabel = "companyName", FieldType = TDatasourceFieldTypeEnum.Autocomplete, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "companyId", FieldLabel = "companyId", FieldType = TDatasourceFieldTypeEnum.Integer, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.URL, Disabled = false });

        }


        protected void GetToken()
        {

            var url = mSettings.Username.TrimEnd('/');
            var prefix = url.StartsWith("https://") ? "" : url.StartsWith("//") ? "https:" : "https://";
            var suffix = (url.EndsWith(".weclapp.com") || url.EndsWith(".scibu.com")) ? "" : ".scibu.com";

            url = prefix + url + suffix;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "/token");
            request.Accept = "application/json";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Method = "POST";
            // The 5000 ms limit applies to both GetRequestStream and GetResponse.
            request.Timeout = 5000;

            // ParseQueryString on an empty string yields a collection whose ToString URL-encodes
            // each pair, producing the form body.
            var parameters = HttpUtility.ParseQueryString(String.Empty);
            parameters["username"] = mSettings.Username;
            parameters["password"] = mSettings.Password;
            parameters["client_id"] = mSettings.ClientID;
            parameters["client_secret"] = mSettings.ClientSecret;
            parameters["grant_type"] = "password";
            parameters["device"] = "iOS";

            var utf8NoBOM = new System.Text.UTF8Encoding(false); /* UTF8 without the BOM because this confuses some APIs */
            byte[] data = utf8NoBOM.GetBytes(parameters.ToString());
            request.ContentLength = data.Length;
            // Writing the body sits outside the try, so connection errors here propagate with
            // their own exception.
            using (var stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
                stream.Close();
            }

            try
            {
                // GetResponse throws for error statuses, and the catch below turns those and any
                // parse failure into the single generic exception.
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var responseStream = response.GetResponseStream())
                using (var reader = new StreamReader(responseStream))
                {
                    var responseString = reader.ReadToEnd();
                    var tokenJSON = JsonConvert.DeserializeObject<ScibuGetResponseAccessToken>(responseString);
                    // Only the presence of a token is checked; success is signalled by returning
                    // early.
                    if (tokenJSON != null && !String.IsNullOrEmpty(tokenJSON.access_token))
                        return;
                }
            }
            catch
            {
            }
            throw new Exception("Failed to retrieve access token");
        }


        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            // The base setup runs before the settings are parsed, so it happens even when
            // validation later throws.
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            mSettings = JsonConvert.DeserializeObject<ScibuSetting>(aJsonDatasourceSettings);

            // Checks run in order and the first missing value throws, so only one problem is
            // reported at a time.
            if (mSettings == null)
                throw new ArgumentException("Invalid Scibu settings.");
            if (String.IsNullOrEmpty(mSettings.Username))
                throw new ArgumentException("Missing parameter Username");
            if (String.IsNullOrEmpty(mSettings.Password))
                throw new ArgumentException("Missing parameter Password");
            if (String.IsNullOrEmpty(mSettings.ClientID))
                throw new ArgumentException("Missing parameter ClientId");
            if (String.IsNullOrEmpty(mSettings.ClientSecret))
                throw new ArgumentException("Missing parameter ClientSecret");

            // Requesting a token here makes bad credentials or an unreachable host fail
            // initialization immediately.
            GetToken();
        }
    }
}
