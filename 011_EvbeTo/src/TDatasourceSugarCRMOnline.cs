/*
 * Imports contact-style rows from a CRM REST API (rest/v11 paths) for the datasource base class.
 * InitializeDatasource builds the base URL from the settings. GetTotal logs in, which stores the
 * access and refresh tokens, and then adds up the record counts of Contacts, Leads and Accounts.
 * AddDatasourceRows then pages through Contacts, then Leads, then Accounts, keeping each module's
 * offset in a field so that the next call resumes where the last one stopped. ContactRecords or
 * AccountRecords turns each record into the seven columns declared by CreateDatasourceFields.
 * Every GET goes through GetWebResponse, which sends the access token and, on a 401, refreshes it
 * or logs in again.
 */
namespace EvbeTo
{
    #region Using

    using BravaLor.Datasource2;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    #endregion // Using

    /*! 
    * \addtogroup VELVOVIK2017DatasourceSugarCRM [Datasource Data Source] Source Code
    * @{
    * \defgroup VELVOVIK2017DatasourceSugarCRMSource Source Code
    *
    * \file TDatasourceSugarCRMOnline.cs Source Code
    */

    public class TSugarCRMOnlineDatasourceSettings
    {
        /// <summary>
        /// Sent by Login as the username of the password grant; JsonConvert.ToString quotes and
        /// escapes it inside the JSON body.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Sent by Login as the password of the password grant, escaped the same way as UserName.
        /// </summary>
        public string PassWord { get; set; }

        public string DataBase { get; set; }
    }

    /*!
    * \class TDatasourceSugarCRMOnline
    *
    * \brief VELVOVIK2017DatasourceSugarCRM Datasource Class
    */

    public class TDatasourceSugarCRMOnline : TDatasourceBase
    {
        /// <summary>
        /// Set by Login and by GetNewAccessToken; GetWebResponse sends it as the OAuth-Token header
        /// on every GET.
        /// </summary>
        private string _accesstoken = "";
        /// <summary>
        /// Replaced together with the access token on each login or refresh; GetNewAccessToken
        /// posts it to get a new access token.
        /// </summary>
        private string _refreshtoken = "";
        /// <summary>
        /// Page size used to build max_num; AddDatasourceRowsContacts overwrites it with
        /// aRequestSize whenever that is nonzero.
        /// </summary>
        private int _pagenumber = 10000;
        /// <summary>
        /// Offset of the next Contacts page, kept between calls; "-1" means the module is exhausted
        /// and its loop is skipped.
        /// </summary>
        private string _nextoffsetContacts = "0";
        /// <summary>
        /// Offset of the next Leads page; Leads are read only once Contacts reach "-1" or the
        /// request is still short.
        /// </summary>
        private string _nextoffsetLeads = "0";
        /// <summary>
        /// Offset of the next Accounts page, the last module read; "-1" ends it.
        /// </summary>
        private string _nextoffsetAccounts = "0";
        /// <summary>
        /// Base URL ending in "/", built by InitializeDatasource; every endpoint and every PopUpUri
        /// is appended to it.
        /// </summary>
        private string _url = "";
        #region Datasource Access

        /// <summary>
        /// Deserialized in InitializeDatasource; Login reads the credentials from it, so it must be
        /// set before any login.
        /// </summary>
        private TSugarCRMOnlineDatasourceSettings mSettings;

        #region Record Data Access Methods

        #region BeforeFetchDatasourceRows

        /// <summary>
        /// Adds datasource rows by fetching contacts, leads and accounts
        /// </summary>
        /// <param name="aIndex"></param>
        /// <param name="aRequestSize"></param>
        /// <param name="aTotal"></param>
        /// <param name="aList"></param>
        /// <returns></returns>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            // default is running the normal import process for contacts
            // so call the default import process
            return AddDatasourceRowsContacts(ref aIndex, aRequestSize, aTotal, aList);
        }
        #endregion // BeforeFetchDatasourceRows

        #region FetchDatasourceRows

        /// <summary>
        /// Fetch real datasource records from an external datasource
        /// </summary>
        /// <param name="aIndex">The starting index of the records to fetch</param>
        /// <param name="aRequestSize">Requested amount of records to fetch</param>
        /// <param name="aTotal">The total amount of rows in the datasource</param>
        /// <param name="aList">The list of records as string for the fields : used to add records to</param>
        /// <returns></returns>
        protected bool AddDatasourceRowsContacts(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            // Returns true when this call read at least one record. Returns false at the end of
            // the data or on failure, and only the failure paths set Failed. Rows added to aList
            // before a failure stay in it.
            try
            {
                int addedcounter = 0;
                // aTotal is nullable; when GetTotal could not count, the comparison with null is
                // false, so reading goes on until all offsets report "-1".
                if (aIndex >= aTotal) return false;

                // With aRequestSize 0 the previous page size is kept, but no loop runs because
                // addedcounter < 0 is false, so the call returns false.
                if (aRequestSize != 0)
                {
                    _pagenumber = aRequestSize;
                }

                // max_num is the page size less what this call already took, so each request asks
                // for no more rows than the caller still wants in this call.
                string sendurlcontacts = _url + "rest/v11/Contacts?fields=id,name,phone_home,phone_mobile,phone_work,phone_other,phone_fax,assistant,assistant_phone&max_num=";
                // Leads use the same field list as Contacts, so both can go through
                // ContactRecords.
                string sendurlleads = _url + "rest/v11/Leads?fields=id,name,phone_home,phone_mobile,phone_work,phone_other,phone_fax,assistant,assistant_phone&max_num=";
                // Accounts ask for a different set of phone fields; AccountRecords maps them.
                string sendurlaccounts = _url + "rest/v11/Accounts?fields=id,name,phone_fax,phone_office,phone_alternative&max_num=";

                try
                {
                    #region Contacts

                    // The loop ends when the module is exhausted or the request is full. Example
                    // with aRequestSize 50: Contacts return 30 records and next_offset "-1", so
                    // Leads are asked for 20 at offset 0; if they return next_offset "20", the
                    // next call starts at Leads offset 20.
                    while (_nextoffsetContacts != "-1" && addedcounter < aRequestSize)
                    {
                        // Example: with _pagenumber 50 and 30 rows already read in this call, the
                        // URL asks for max_num=20 at the stored offset.
                        string offsetcontacturl = sendurlcontacts + (_pagenumber - addedcounter) + "&offset=" + _nextoffsetContacts;
                        WebResponse contactresponse = GetWebResponse(offsetcontacturl);
                        // GetWebResponse returns null after a non-401 error or when authorization
                        // attempts run out.
                        if (contactresponse != null)
                        {
                            // Disposing the reader also closes the response stream; the response
                            // object itself is disposed after the using block.
                            using (var contactstream = new StreamReader(contactresponse.GetResponseStream()))
                            {
                                JObject jObject = JObject.Parse(contactstream.ReadToEnd());
                                // The offset is stored before the records are read, so the next
                                // request always continues after this page.
                                _nextoffsetContacts = (string)jObject["next_offset"];

                                // If "records" is missing, the cast gives null and the foreach
                                // throws; the inner catch below then logs the error and marks the
                                // import failed.
                                foreach (var jobj in (JArray)jObject["records"])
                                {
                                    JObject o = (JObject)jobj;

                                    string contactname = (string) o["name"];
                                    string contactid = (string) o["id"];
                                    string contactphonehome = (string) o["phone_home"];
                                    string contactphonemobile = (string) o["phone_mobile"];
                                    string contactphonework = (string) o["phone_work"];
                                    string contactphoneother = (string) o["phone_other"];
                                    string contactassistantphone = (string) o["assistant_phone"];

                                    // Returns null when the record is dropped by the
                                    // IntegrationGuid filter or when building the row throws.
                                    string[] records = ContactRecords(contactname, contactid, contactphonehome, contactphonemobile,
                                        contactphonework, contactphoneother, contactassistantphone, "Contacts");
                                    // The counter and aIndex advance before the null check, so
                                    // dropped records still count toward the request size and the
                                    // total.
                                    addedcounter++;
                                    aIndex += 1;
                                    if (records == null) continue;
                                    aList.Add(records);
                                    // A page holds no more than still fits, so the request size
                                    // is reached only at its last record, and
                                    // _nextoffsetContacts points at the first record not read.
                                    if (addedcounter >= aRequestSize) break;
                                    // This break leaves only the page; the while test checks the
                                    // offset and addedcounter, not aIndex, and the next call
                                    // returns false at its first check.
                                    if (aIndex >= aTotal) break;
                                }
                            }
                        }
                        else
                        {
                            // A missing response stops the whole call, so Leads and Accounts are
                            // not tried in this call.
                            FireLogEvent(TDatasourceLogLevelEnum.Warning, string.Format("No contacts response data found."));
                            Failed = true;
                            return false;
                        }
                        // Reached only when a response was read; the failure branch has already
                        // returned.
                        contactresponse.Dispose();
                    }
                    #endregion // Contacts

                    #region Leads

                    // Same paging as Contacts, with its own offset; addedcounter carries over, so
                    // Leads fill only what Contacts left of the request.
                    while (_nextoffsetLeads != "-1" && addedcounter < aRequestSize)
                    {
                        // max_num shrinks by the rows already taken from Contacts in this call,
                        // e.g. 50 requested and 30 read gives max_num=20.
                        string offsetleadsurl = sendurlleads + (_pagenumber - addedcounter) + "&offset=" + _nextoffsetLeads;
                        WebResponse leadresponse = GetWebResponse(offsetleadsurl);
                        if (leadresponse != null)
                        {
                            using (var leadstream = new StreamReader(leadresponse.GetResponseStream()))
                            {
                                JObject jObject = JObject.Parse(leadstream.ReadToEnd());
                                // "-1" from the server ends Leads for this and every later call.
                                _nextoffsetLeads = (string)jObject["next_offset"];

                                foreach (var jobj in (JArray)jObject["records"])
                                {
                                    JObject o = (JObject)jobj;

                                    string leadname = (string)o["name"];
                                    string leadid = (string)o["id"];
                                    string leadphonehome = (string)o["phone_home"];
                                    string leadphonemobile = (string)o["phone_mobile"];
                                    string leadphonework = (string)o["phone_work"];
                                    string leadphoneother = (string)o["phone_other"];
                                    string leadassistantphone = (string)o["assistant_phone"];


                                    // The "Leads" record type makes the PopUpUri point at the
                                    // Leads module.
                                    string[] records = ContactRecords(leadname, leadid, leadphonehome, leadphonemobile,
                                        leadphonework, leadphoneother, leadassistantphone, "Leads");
                                    addedcounter++;
                                    aIndex += 1;
                                    if (records == null) continue;
                                    aList.Add(records);
                                    if (addedcounter >= aRequestSize) break;
                                    if (aIndex >= aTotal) break;
                                }
                            }
                        }
                        else
                        {
                            FireLogEvent(TDatasourceLogLevelEnum.Warning, string.Format("No leads response data found."));
                            Failed = true;
                            return false;
                        }
                        leadresponse.Dispose();
                    }
                    #endregion // Leads

                    #region Accounts

                    // Accounts are read last and only while the request is still short after
                    // Contacts and Leads.
                    while (_nextoffsetAccounts != "-1" && addedcounter < aRequestSize)
                    {
                        // Same max_num rule: the page size minus the rows already read in this
                        // call.
                        string offsetaccountsurl = sendurlaccounts + (_pagenumber - addedcounter) + "&offset=" + _nextoffsetAccounts;
                        WebResponse accountresponse = GetWebResponse(offsetaccountsurl);
                        if (accountresponse != null)
                        {
                            using (var accountstream = new StreamReader(accountresponse.GetResponseStream()))
                            {
                                JObject jObject = JObject.Parse(accountstream.ReadToEnd());
                                // Stored before the records are read, as for the other modules.
                                _nextoffsetAccounts = (string)jObject["next_offset"];

                                foreach (var jobj in (JArray)jObject["records"])
                                {
                                    JObject o = (JObject)jobj;

                                    string name = (string)o["name"];
                                    string id = (string)o["id"];
                                    // phone_office is passed as AccountRecords' aPhoneOffice and
                                    // ends up in the PhoneWork column.
                                    string phonefax = (string)o["phone_office"];
                                    // phone_alternative ends up in the PhoneOther column.
                                    string phonerfice = (string)o["phone_alternative"];


                                    // "Accounts" builds a PopUpUri of the form _url + "#Accounts/"
                                    // + id.
                                    string[] records = AccountRecords(name, id, phonefax,
                                        phonerfice, "Accounts");
                                    addedcounter++;
                                    // As with contacts, dropped accounts still advance aIndex and
                                    // the counter.
                                    aIndex += 1;
                                    if (records == null) continue;
                                    aList.Add(records);
                                    if (addedcounter >= aRequestSize) break;
                                    if (aIndex >= aTotal) break;
                                }
                            }
                        }
                        else
                        {
                            FireLogEvent(TDatasourceLogLevelEnum.Warning, string.Format("No accounts response data found."));
                            Failed = true;
                            return false;
                        }
                        accountresponse.Dispose();
                    }
                    #endregion // Accounts

                }
                catch (Exception e)
                {
                    // Catches parse errors, a missing "records" array and failures from the web
                    // calls. The message and stack trace are logged, and the rows already added
                    // stay in aList.
                    FireLogEvent(TDatasourceLogLevelEnum.Warning, string.Format("Exception while getting records: {0}", e.Message));
                    FireLogEvent(TDatasourceLogLevelEnum.Warning, string.Format("Stacktrace: {0}", e.StackTrace));

                    Failed = true;
                    return false;
                }

                // Zero here means no module had records left, or none could be requested, which
                // tells the caller to stop.
                if (addedcounter == 0) return false;

                return true;
                
            }
            catch (Exception e)
            {
                // Covers the steps outside the inner try, such as building the URLs.
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Exception in AddDatasourceRowsContacts: e=" + e.Message);
                Failed = true;
                return false;
            }
        }
        /// <summary>
        /// Create Cotact records with the changed elements
        /// </summary>
        /// <returns></returns>
        protected string[] ContactRecords(string aContactName, string aId, string aPhoneHome, string aPhoneMobile,
            string aPhoneWork, string aPhoneOther, string aAssistantPhone, string aRecordType)
        {
            // Builds one seven-column row whose order matches CreateDatasourceFields; null inputs
            // become empty strings.
            try
            {
                string contactName = aContactName;
                string id = aId;
                string phoneHome = aPhoneHome;
                string phoneMobile = aPhoneMobile;
                string phoneWork = aPhoneWork;
                string phoneOther = aPhoneOther;
                string AssistantPhone = aAssistantPhone;

                // The filter applies only when IntegrationGuid is set: a record without an id, or
                // with all five phone numbers null or empty, is dropped by returning null.
                if (string.IsNullOrEmpty(IntegrationGuid) == false)
                {
                    if (string.IsNullOrEmpty(id) == true || 
                        (string.IsNullOrEmpty(phoneHome) == true &&
                         string.IsNullOrEmpty(phoneMobile) == true &&
                         string.IsNullOrEmpty(phoneWork) == true &&
                         string.IsNullOrEmpty(phoneOther) == true &&
                         string.IsNullOrEmpty(AssistantPhone) == true))
                        return null;
                }


                // Slot order: 0 DisplayName, 1 PopUpUri, 2 PhoneWork, 3 PhoneOther, 4 PhoneHome, 5
                // PhoneMobile, 6 AssistantPhone.
                string[] contactRecord = new string[7];

                if (contactName == null) contactRecord[0] = ""; else contactRecord[0] = contactName;

                // Example: with id "abc" and record type "Contacts" the value is _url +
                // "#Contacts/abc"; with a null id the slot is empty.
                if (id == null) contactRecord[1] = ""; else contactRecord[1] = _url + "#" + aRecordType + "/" + id;

                // The slots follow the field order, not the parameter order: work, other, home,
                // mobile, then assistant phone.
                if (phoneWork == null) contactRecord[2] = ""; else contactRecord[2] = phoneWork;

                if (phoneOther == null) contactRecord[3] = ""; else contactRecord[3] = phoneOther;

                if (phoneHome == null) contactRecord[4] = ""; else contactRecord[4] = phoneHome;

                if (phoneMobile == null) contactRecord[5] = ""; else contactRecord[5] = phoneMobile;

                if (AssistantPhone == null) contactRecord[6] = ""; else contactRecord[6] = AssistantPhone;

                return contactRecord;

            }
            catch (Exception e)
            {
                // Unhandled error during contact record creation.
                FireLogEvent(TDatasourceLogLevelEnum.Error, e.Message);
            }
            // Reached only after an exception was logged; the caller treats null like a dropped
            // record.
            return null;
        }
        /// <summary>
        /// Builds an account row in the same seven-column layout. The two phone numbers go into
        /// PhoneWork and PhoneOther, and the last three columns stay empty.
        /// </summary>
        protected string[] AccountRecords(string aContactName, string aId, string aPhoneOffice, string aPhoneAlternative,string aRecordType)
        {
            try
            {
                string contactName = aContactName;
                string id = aId;
                string phonefax = aPhoneOffice;
                string phoneOffice = aPhoneAlternative;
               // With IntegrationGuid set, an account without an id, or with both phone numbers
               // empty, is dropped.
               if(string.IsNullOrEmpty(IntegrationGuid) == false)
                {
                    if (string.IsNullOrEmpty(id) == true ||
                        (string.IsNullOrEmpty(phonefax) == true &&
                         string.IsNullOrEmpty(phoneOffice) == true))
                        return null;
                }


                // Seven slots so that account rows line up with the contact rows and the fields.
                string[] contactRecord = new string[7];

                if (contactName == null) contactRecord[0] = ""; else contactRecord[0] = contactName;

                if (id == null) contactRecord[1] = ""; else contactRecord[1] = _url + "#" + aRecordType + "/"  + id;

                // The local phonefax holds the aPhoneOffice argument, which the caller fills from
                // phone_office.
                if (phonefax == null) contactRecord[2] = ""; else contactRecord[2] = phonefax;

                if (phoneOffice == null) contactRecord[3] = ""; else contactRecord[3] = phoneOffice;

                // Accounts have no home, mobile or assistant numbers, so these columns are empty
                // strings rather than null.
                contactRecord[4] = "";
                contactRecord[5] = "";
                contactRecord[6] = "";

                return contactRecord;

            }
            catch (Exception e)
            {
                // Unhandled error during contact record creation.
                FireLogEvent(TDatasourceLogLevelEnum.Error, e.Message);
            }
            // Reached only after a logged exception; the caller skips the record.
            return null;
        }

        #endregion // FetchDatasourceRows

        #region CreateDatasourceFields

        /// <summary>
        ///     Create Datasource Fields
        /// </summary>
        /// <returns></returns>
        protected override void CreateDatasourceFields()
        {
            // add default
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.String
            });

            // Index 1 of every row, filled with the base URL plus "#" + record type + "/" + id.
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.URL
            });

            // The phone columns follow: rows put work, other, home, mobile and assistant phone in
            // slots 2 to 6, in the order these fields are added.
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "PhoneWork", FieldLabel = "PhoneWork", FieldType = TDatasourceFieldTypeEnum.Number
            });

            AddDatasourceField(new TDatasourceField
            {
                Identifier = "PhoneOther", FieldLabel = "PhoneOther", FieldType = TDatasourceFieldTypeEnum.Number
            });

            AddDatasourceField(new TDatasourceField
            {
                Identifier = "PhoneHome", FieldLabel = "PhoneHome", FieldType = TDatasourceFieldTypeEnum.Number
            });

            AddDatasourceField(new TDatasourceField
            {
                Identifier = "PhoneMobile", FieldLabel = "PhoneMobile", FieldType = TDatasourceFieldTypeEnum.Number
            });

            AddDatasourceField(new TDatasourceField
            {
                Identifier = "AssistantPhone", FieldLabel = "AssistantPhone", FieldType = TDatasourceFieldTypeEnum.Number
            });
        }

        #endregion // CreateDatasourceFields

        #region InitializeDatasource

        /// <summary>
        /// Initialize datasource settings
        /// </summary>
        /// <param name="aJsonDatasourceSettings"></param>
        /// <param name="aFullImport"></param>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            // The base class is initialized first; the settings are then parsed again here into
            // the class's own settings type.
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);
            // The JSON text "null" deserializes to null and is rejected below.
            mSettings = JsonConvert.DeserializeObject<TSugarCRMOnlineDatasourceSettings>(aJsonDatasourceSettings);
            if (mSettings == null)
                throw new ArgumentException("Invalid settings.");

            if (mSettings.DataBase.StartsWith("https://") || mSettings.DataBase.StartsWith("http://"))
            {
                _url = mSettings.DataBase;
            }
            else
            {
                _url = "https://" + mSettings.DataBase;
            }

            // Checking the raw setting matches checking _url, because only a prefix was added.
            if (!mSettings.DataBase.EndsWith("/"))
            {
                _url += "/";
            }
        }

        #endregion // InitializeDatasource

        #region GetTotal
        /// <summary>
        /// Logs in, then asks each module for its count. Returns the sum, or null when any count is
        /// unknown.
        /// </summary>
        protected override int? GetTotal()
        {
            // Login stores the tokens that GetWebResponse sends. On failure it throws, and this
            // method exits with that exception.
            Login();

            // -1 marks a count that could not be read, since no real record_count is negative.
            int countleads = -1,countcontacts = -1,countaccounts = -1;
            #region Contacts
            // Each count is fetched on its own. One that cannot be read stays at -1 and leaves the
            // total unknown (null), so paging goes on until the offsets report the end.
            try
            {
                string sendurl = _url + "rest/v11/Contacts/count";
                WebResponse response = GetWebResponse(sendurl);

                if (response != null)
                {
                    using (var stream = new System.IO.StreamReader(response.GetResponseStream()))
                    {
                        JObject jObject = JObject.Parse(stream.ReadToEnd());
                        // A missing record_count makes this cast throw, which the catch logs,
                        // leaving the count at -1.
                        countcontacts = (int)jObject["record_count"];
                    }
                    response.Dispose();
                }

            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Exception while getting Contacts record: " + e.Message);
            }
            #endregion // Contacts
            #region Leads
            try
            {
                string sendurl = _url + "rest/v11/Leads/count";
                WebResponse response = GetWebResponse(sendurl);

                if (response != null)
                {
                    using (var stream = new System.IO.StreamReader(response.GetResponseStream()))
                    {
                        JObject jObject = JObject.Parse(stream.ReadToEnd());
                        countleads = (int)jObject["record_count"];
                    }
                    response.Dispose();
                }

            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Exception while getting Leads record: " + e.Message);
            }
            #endregion // Leads
            #region Accounts
            try
            {
                string sendurl = _url + "rest/v11/Accounts/count";
                WebResponse response = GetWebResponse(sendurl);

                if (response != null)
                {
                    using (var stream = new System.IO.StreamReader(response.GetResponseStream()))
                    {
                        JObject jObject = JObject.Parse(stream.ReadToEnd());
                        countaccounts = (int)jObject["record_count"];
                    }
                    response.Dispose();
                }

            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Exception while getting Accounts record: " + e.Message);
            }
            #endregion // Accounts

            // A null response from GetWebResponse also leaves the count at -1, so the total
            // becomes null.
            if (countcontacts < 0 || countleads < 0 || countaccounts < 0) return null;
            // Example: 120 contacts, 40 leads and 15 accounts give 175, the aTotal later compared
            // with aIndex.
            return (int)countcontacts + (int)countleads + (int)countaccounts;
        }

        #endregion // GetTotal

        #region Login
        /// <summary>
        /// Gets the first access and refresh tokens with a password grant. On any failure it logs,
        /// sets Failed and throws.
        /// </summary>
        protected void Login()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_url + "rest/v11/oauth2/token");
                // The JSON body is sent with a text/plain content type.
                request.ContentType = "text/plain";
                request.Method = "POST";

                // JsonConvert.ToString adds quotes and escapes the credentials, so quotes or
                // backslashes in them keep the body valid JSON.
                string jsonpost = "{ \"grant_type\":\"password\",\"client_id\":\"sugar\",\"client_secret\":\"\",\"username\":" + JsonConvert.ToString(mSettings.UserName) + ",\"password\":" + JsonConvert.ToString(mSettings.PassWord) + ",\"platform\":\"base\"}";

                using (Stream stream = request.GetRequestStream())
                {
                    // Disposing the writer flushes the body and closes the request stream; this
                    // must happen before GetResponse so that a complete body is sent.
                    using (var streamwriter = new StreamWriter(stream))
                    {
                        streamwriter.Write(jsonpost);
                    }


                    using (var response = request.GetResponse())
                    {
                        using (var reader = new StreamReader(response.GetResponseStream()))
                        {
                            JObject jObject = JObject.Parse(reader.ReadToEnd());
                            // Both tokens are replaced together; GetWebResponse uses the access
                            // token, and GetNewAccessToken uses the refresh token.
                            _accesstoken = (string)jObject["access_token"];
                            _refreshtoken = (string)jObject["refresh_token"];

                            response.Dispose();
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // The original exception is only logged; callers get a new exception with a
                // generic message.
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Exception during login: " + e.Message);
                Failed = true;

                throw new Exception(string.Format("Please try again."));
            }
        }
        #endregion
        #region GetWebResponse
        /// <summary>
        /// Performs an authorized GET. On a 401 it first refreshes the token and tries once more;
        /// if that also fails, it logs in again and recurses with one retry fewer. Returns null on
        /// other HTTP errors or when retries run out.
        /// </summary>
        protected WebResponse GetWebResponse(string aUrl,int aRetries = 3)
        {
            // retries is local and still 0 when the catch below increments it, so the test there
            // amounts to aRetries > 1.
            int retries = 0;
            WebResponse response = null;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(aUrl);
            // Headers.Add with a "name:value" string adds the OAuth-Token header.
            request.Headers.Add("OAuth-Token:" + _accesstoken);
            request.Method = "GET";
            try
            {
                // Only a WebException is caught; any other exception from the request goes to the
                // caller.
                response = request.GetResponse();
            }
            catch (WebException e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, string.Format("WebException: {0}", e.Message));
                HttpWebResponse res = e.Response as HttpWebResponse;
                if (res != null)
                    FireLogEvent(TDatasourceLogLevelEnum.Warning, string.Format("Http Status Code: {0}", res.StatusCode));

                // A non-401 error falls through and returns null, which the callers log as missing
                // data.
                if (res != null && res.StatusCode == HttpStatusCode.Unauthorized)
                {

                    try
                    {
                        // The refresh posts to the oauth2 token endpoint; its response, already read
                        // for the tokens, is closed, and the data call is made again with the new token.
                        GetNewAccessToken(_url + "rest/v11/oauth2/token")?.Dispose();
                        // A new request is needed, since a request cannot be sent twice; it
                        // carries the token that the refresh just stored.
                        request = (HttpWebRequest)WebRequest.Create(aUrl);
                        request.Headers.Add("OAuth-Token:" + _accesstoken);
                        response = request.GetResponse();
                    }
                    catch
                    {
                        // After Login the request is made again with one retry fewer; once aRetries
                        // runs out, the else branch ends it and null is returned.
                        retries = retries + 1;
                        // Trace with the default 3: the call with 3 fails, logs in and recurses
                        // with 2; that one fails and recurses with 1; there 1 < 1 is false, so it
                        // logs and returns null.
                        if (retries < aRetries)
                        {
                            Login();
                            // Login throws on failure, so a failed login ends the retries with an
                            // exception instead of null.
                            response = GetWebResponse(aUrl, aRetries - 1);
                        }
                        else
                        {
                            FireLogEvent(TDatasourceLogLevelEnum.Error, string.Format("Maximum amount of authorization attempts reached."));
                        }
                    }
                }
            }
            // A response returned here must be disposed by the caller.
            return response;
        }
        #endregion

        #region GetNewAccessToken
        /// <summary>
        /// Exchanges the refresh token for new tokens and stores both. Returns the response, or
        /// null on a WebException, in which case the old tokens are kept.
        /// </summary>
        protected WebResponse GetNewAccessToken(string aUrl)
        {
            WebResponse response = null;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(aUrl);
            request.ContentType = "text/plain";
            request.Method = "POST";

            // The refresh grant uses the same client id and empty secret as the password grant in
            // Login.
            string jsonpost = "{ \"grant_type\":\"refresh_token\",\"refresh_token\":\"" + _refreshtoken + "\",\"client_id\":\"sugar\",\"client_secret\":\"\"}";

            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    using (var streamwriter = new StreamWriter(stream))
                    {
                        streamwriter.Write(jsonpost);
                    }
                    // Called after the writer has closed the request stream, so the full body has
                    // been sent.
                    response = request.GetResponse();

                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        JObject jObject = JObject.Parse(reader.ReadToEnd());
                        // Both tokens are replaced from the response; a later refresh posts the
                        // new refresh token.
                        _accesstoken = (string)jObject["access_token"];
                        _refreshtoken = (string)jObject["refresh_token"];
                    }
                }
            }
            catch (WebException e)
            {
                // Only a WebException is handled here; parse errors go up to the catch in
                // GetWebResponse.
                FireLogEvent(TDatasourceLogLevelEnum.Error, string.Format("WebException: {0}", e.Message));
                HttpWebResponse res = e.Response as HttpWebResponse;
                if (res != null)
                    FireLogEvent(TDatasourceLogLevelEnum.Warning, string.Format("Http Status Code: {0}", res.StatusCode));
            }

            // The response stream has already been read and closed; GetWebResponse disposes the
            // object itself.
            return response;
        }
        #endregion

        #endregion // Record Data Access Methods

        #endregion // Datasource Access
    }
}
/*! @} */ // end of VELVOVIK2017DatasourceSugarCRMSource
