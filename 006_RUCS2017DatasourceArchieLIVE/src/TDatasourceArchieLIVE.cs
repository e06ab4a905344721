/*
 * Validates JSON settings, builds an https base URL from the configured domain, and posts a
 * Basic-authenticated authentication request as the last step of initialization.
 * InitializeDatasource must run before GetToken, because GetToken reads mSettings and mDomain,
 * which only InitializeDatasource sets. Any failure in the request surfaces as one generic
 * exception, so initialization fails whenever the request fails.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BravaLor.Datasource2;
using System.Net;
using System.IO;
using Newtonsoft.Json;

namespace RUCS2017DatasourceArchieLIVE
{
    public class TDatasourceArchieLIVE : TDatasourceBase  
    {
        /// <summary>
        /// Base URL without a trailing slash, set in InitializeDatasource; GetToken appends the API
        /// path to it.
        /// </summary>
        String mDomain = "";
        ArchieSettings mSettings;

        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<String[]> aList)
        {
            return false;
        }

        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField() { Identifier = "ID", FieldLabel = "ID", FieldType = TDatasourceFieldTypeEnum.StringEqual, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.Description, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Organization", FieldLabel = "Organization", FieldType = TDatasourceFieldTypeEnum.ProductDescription, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Email", FieldLabel = "Email", FieldType = TDatasourceFieldTypeEnum.EmailAddress, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Phonenumber", FieldLabel = "Phonenumber", FieldType = TDatasourceFieldTypeEnum.StringIncrement, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.URL, Disabled = false });
        }

        protected void GetToken()
        {
            // The API key goes in the query string as given, without URL encoding, while user and
            // password go in the Basic header built below.
            HttpWebRequest _requestLogin = (HttpWebRequest)WebRequest.Create(mDomain + "/api/authenticate?api_key=" + mSettings.ApiKey);
            _requestLogin.Accept = "application/json";
            _requestLogin.Method = "POST";
            // Milliseconds, so the call gives up after five seconds.
            _requestLogin.Timeout = 5000;
            // Declares an empty body for the POST.
            _requestLogin.ContentLength = 0;
            string _credentials = mSettings.Username + ":" + mSettings.Password;
            // For user "a" and password "b", "a:b" encodes to "YTpi", giving the header "Basic
            // YTpi".
            string _encodedCredentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(_credentials));
            _requestLogin.Headers.Add("Authorization", "Basic " + _encodedCredentials);

            try
            {
                // GetResponse throws on error statuses and timeouts; the empty catch turns every
                // such failure into the exception below.
                using (var response = (HttpWebResponse)_requestLogin.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        using (var sr = new StreamReader(stream))
                        {
                            String json = sr.ReadToEnd();
                            // Returning inside the usings disposes reader, stream and response and
                            // skips the final throw.
                            return;
                        }
                    }
                }
            }
            catch
            {
            }

            // Reached only when sending the request or reading the response threw.
            throw new Exception("Failed to retrieve access token");
        }

        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            // A JSON null literal deserializes to null, hence the check; absent properties stay
            // null and fail the checks below.
            mSettings = JsonConvert.DeserializeObject<ArchieSettings>(aJsonDatasourceSettings);
            if (mSettings == null)
                throw new ArgumentException("Invalid Archie settings.");

            // Checks run in this order, so only the first missing value is reported.
            if (String.IsNullOrEmpty(mSettings.Domain))
                throw new ArgumentException("Missing parameter Domain");
            if (String.IsNullOrEmpty(mSettings.Username))
                throw new ArgumentException("Missing parameter Username");
            if (String.IsNullOrEmpty(mSettings.Password))
                throw new ArgumentException("Missing parameter Password");
            if (String.IsNullOrEmpty(mSettings.ApiKey))
                throw new ArgumentException("Missing parameter ApiKey");

            // Trailing slashes are stripped so appending "/api/authenticate" never yields a double
            // slash. A plain "http:" scheme is dropped, so that domain is reached over https too.
            mDomain = mSettings.Domain.TrimEnd(new char[] { '/' });
            if (mDomain.StartsWith("http://")) mDomain = mDomain.Substring("http:".Length);
            String prefix = mDomain.StartsWith("https://") ? "" : mDomain.StartsWith("//") ? "https:" : "https://";
            mDomain = prefix + mDomain;

            // Called last, so a rejected or unreachable request makes initialization throw after
            // the settings are stored.
            GetToken();
        }
    }
}
