/*
 * Imports records that have phone numbers from the Zoho CRM v2 REST API and turns them into
 * datasource rows. AddDatasourceRows works through three modules in a fixed order: contacts, then
 * leads, then accounts. Each module has a helper that requests one page of 100 records with
 * HttpWebRequest, deserializes it with Newtonsoft.Json into the response classes here, and appends
 * 19-column string rows. Page numbers, done flags and row counters are instance fields, so each
 * call picks up where the last one stopped. InitializeDatasource must run first, because it parses
 * the settings and builds the host names that the page requests and GetTokens use.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using BravaLor.Datasource2;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;
using System.Threading;

namespace ZalteRia
{

    /// <summary>
    /// Deserialized from the datasource's JSON settings in InitializeDatasource, which requires
    /// RefreshToken and Domain but does not check AccessToken.
    /// </summary>
    public class ZohoCRMNewSettings
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public string Domain { get; set; }
    }

    /// <summary>
    /// Body of the token endpoint's reply, read in GetTokens; other fields in the JSON are ignored
    /// by the deserializer.
    /// </summary>
    public class ZohoCRMNewAccessTokenResponse
    {
        public string access_token { get; set; }

        /// <summary>
        /// Nullable so a reply without this field can be told apart from zero; when it is absent,
        /// GetTokens leaves the stored expiry time unchanged.
        /// </summary>
        public int? expires_in_sec { get; set; }
    }

    /// <summary>
    /// Wrapper for one page of contacts; records sit under the top-level "data" array, and a
    /// missing or empty array is what ends contact paging.
    /// </summary>
    public class ZohoCRMNewGetResponseContacs
    {
        public List<ZohoCRMNewGetResponseContacsContact> data { get; set; }
    }
    /// <summary>
    /// One contact record; property names mirror the JSON keys, so Newtonsoft.Json binds them
    /// without attributes.
    /// </summary>
    public class ZohoCRMNewGetResponseContacsContact
    {

        public string Email { get; set; }

        public string Other_Phone { get; set; }

        public string Mailing_State { get; set; }

        public string id { get; set; }

        public string Home_Phone { get; set; }

        public string Custom_Phone { get; set; }

        public string Full_Name { get; set; }

        public string Asst_Phone { get; set; }

        public string Phone { get; set; }

        public string Mobile { get; set; }

        public string Department { get; set; }

        public string Mailing_Country { get; set; }

        public string Mailing_Street { get; set; }

        public string Mailing_City { get; set; }

        /// <summary>
        /// The linked account arrives as a nested object, and only its name is read, becoming the
        /// Organization column.
        /// </summary>
        public ZohoCRMNewGetResponseContacsContactAccountName Account_Name { get; set; }

        public string Secondary_Email { get; set; }

        public string Mailing_Zip { get; set; }
    }
    public class ZohoCRMNewGetResponseContacsContactAccountName
    {
        public string name { get; set; }
    }

    /// <summary>
    /// Wrapper for one page of leads, handled like the contacts wrapper.
    /// </summary>
    public class ZohoCRMNewGetResponseLeads
    {
        public List<ZohoCRMNewGetResponseLeadsLead> data { get; set; }
    }
    /// <summary>
    /// One lead record; its address fields have no "Mailing_" prefix, and its organization is the
    /// plain Company string.
    /// </summary>
    public class ZohoCRMNewGetResponseLeadsLead
    {
        public string Company { get; set; }

        public string Email { get; set; }

        public string Street { get; set; }

        public string id { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string Country { get; set; }

        public string Custom_Phone { get; set; }

        public string Full_Name { get; set; }

        public string Phone { get; set; }

        public string Mobile { get; set; }

        public string Secondary_Email { get; set; }

        public string Zip_Code { get; set; }
    }

    /// <summary>
    /// Wrapper for one page of accounts, handled like the other two wrappers.
    /// </summary>
    public class ZohoCRMNewGetResponseAccounts
    {
        public List<ZohoCRMNewGetResponseAccountsAccount> data { get; set; }
    }
    /// <summary>
    /// One account record with separate shipping and billing addresses; the shipping set fills the
    /// main address columns and the billing set fills the four Billing columns.
    /// </summary>
    public class ZohoCRMNewGetResponseAccountsAccount
    {

        public string Billing_Country { get; set; }

        public string id { get; set; }

        public string Billing_Street { get; set; }

        public string Shipping_City { get; set; }

        public string Shipping_Country { get; set; }

        public string Billing_City { get; set; }

        public string Shipping_Street { get; set; }

        public string Custom_Phone { get; set; }

        public string Shipping_State { get; set; }

        public string Phone { get; set; }

        /// <summary>
        /// Here the account's own name is a plain string and becomes DisplayName, unlike the nested
        /// Account_Name object on contacts.
        /// </summary>
        public string Account_Name { get; set; }

        public string Billing_State { get; set; }

        /// <summary>
        /// Nested parent account; only its name is read, as the Organization column.
        /// </summary>
        public ZohoCRMNewGetResponseAccountsAccountParentAccount Parent_Account { get; set; }

        public string Shipping_Code { get; set; }

        public string Billing_Code { get; set; }


    }
    public class ZohoCRMNewGetResponseAccountsAccountParentAccount
    {
        public string name { get; set; }
    }

    /// <summary>
    /// Datasource that imports contacts, leads and accounts as one flat list of rows,
    /// authenticating with a bearer access token held by its OAuth base class. Nothing in this
    /// class resets the paging fields, so one instance walks each module from page 1 to its end
    /// once.
    /// </summary>
    public class TDatasourceZohoCRMNew : TDatasourceBaseOAuth
    {

        /// <summary>
        /// Sent as client_id in the refresh-token request built by GetTokens; cClientSecret goes
        /// along with it as client_secret.
        /// </summary>
        private String cClientID = "YOUR_CLIENT_ID";
        private String cClientSecret = "YOUR_CLIENT_SECRET";

        /// <summary>
        /// Set by InitializeDatasource; GetTokens, the PopUpUri builders and DatasourceGetInfo all
        /// read Domain from it, so they depend on initialization having run.
        /// </summary>
        private ZohoCRMNewSettings mSettings;
        private string mBaseDomain = "";

        /// <summary>
        /// Starts at construction time and moves only when a token reply carries expires_in_sec; in
        /// this class only DatasourceGetInfo reads it, to report it.
        /// </summary>
        private DateTime mAccessTokenExpireAt = DateTime.UtcNow;

        /// <summary>
        /// Per-module state, repeated for leads and accounts: Found counts rows emitted, Page is
        /// the next 1-based page to request, and Done stops further requests. The three Found
        /// counters are summed for progress and for aIndex.
        /// </summary>
        private int mContactsFound = 0;
        private int mContactPage = 1;
        private bool mContactsDone = false;

        private int mLeadsFound = 0;
        private int mLeadsPage = 1;
        private bool mLeadsDone = false;

        private int mAccountsFound = 0;
        private int mAccountsPage = 1;
        private bool mAccountsDone = false;

        /// <summary>
        /// Fills aList until it reaches aRequestSize rows or all three modules are done. The size
        /// check runs before each page, so a page is never split. For example, with aRequestSize 50
        /// and a first contact page that yields 80 rows, the contact loop runs once, the list ends
        /// with 80 rows, and the lead and account loops are skipped. The next call resumes at
        /// contact page 2.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            #region Contacts

            try
            {
                // Each pass fetches exactly one page; the loop stops when the list is full or the
                // helper sets mContactsDone.
                while ((aList.Count < aRequestSize) && (!mContactsDone))
                {
                    // Errors are logged inside this call and passed on to the catch below, so a
                    // page that fails ends the import instead of being requested again.
                    AddDatasourceRowsContacts(aList);
                    // Progress is the running total over all three modules, paired with the
                    // caller's aTotal, which may be null.
                    FireProgressInfoEvent(TDatasourceStatusEnum.Import, mContactsFound + mLeadsFound + mAccountsFound, aTotal);
                }
            }
            catch (Exception e)
            {
                // Only the message text of the helper's exception, plus its inner message if there
                // is one, survives into the new plain Exception; the original type and stack trace
                // are dropped.
                string msg = "Error querying contact: " + e.Message + ". " + ((e.InnerException != null) ? e.InnerException.Message : "");
                FireLogEvent(TDatasourceLogLevelEnum.Error, msg);
                throw new Exception(msg);
            }

            #endregion Contacts

            #region Leads

            // This loop gets room to run only once contacts are done, because the contact loop
            // exits with space left only after setting mContactsDone. Leads therefore start after
            // the last contact page, and accounts after the last lead page in the same way.
            try
            {
                while ((aList.Count < aRequestSize) && (!mLeadsDone))
                {
                    AddDatasourceRowsLeads(aList);
                    FireProgressInfoEvent(TDatasourceStatusEnum.Import, mContactsFound + mLeadsFound + mAccountsFound, aTotal);
                }
            }
            catch (Exception e)
            {
                // Same wrapping as for contacts, with a lead-specific prefix.
                string msg = "Error querying lead: " + e.Message + ". " + ((e.InnerException != null) ? e.InnerException.Message : "");
                FireLogEvent(TDatasourceLogLevelEnum.Error, msg);
                throw new Exception(msg);
            }

            #endregion Leads

            #region Accounts

            try
            {
                while ((aList.Count < aRequestSize) && (!mAccountsDone))
                {
                    AddDatasourceRowsAccounts(aList);
                    FireProgressInfoEvent(TDatasourceStatusEnum.Import, mContactsFound + mLeadsFound + mAccountsFound, aTotal);
                }
            }
            catch (Exception e)
            {
                // Same wrapping as for contacts, with an account-specific prefix.
                string msg = "Error querying account: " + e.Message + ". " + ((e.InnerException != null) ? e.InnerException.Message : "");
                FireLogEvent(TDatasourceLogLevelEnum.Error, msg);
                throw new Exception(msg);
            }

            #endregion Accounts

            // aIndex becomes the running number of rows emitted over all calls, not the number
            // added in this call. For example, 120 contacts plus 30 leads gives 150.
            aIndex = mContactsFound + mLeadsFound + mAccountsFound;

            // True while at least one module still has pages to fetch; it is false only when all
            // three done flags are set.
            return !(mContactsDone && mLeadsDone) || !mAccountsDone;
        }

        /// <summary>
        /// Fetches page mContactPage of contacts and appends one row for each contact that has an
        /// id and at least one of Phone, Mobile, Home_Phone or Other_Phone, then advances the page.
        /// An empty reply, or a page holding only null entries, sets mContactsDone instead.
        /// </summary>
        protected void AddDatasourceRowsContacts(List<string[]> aList)
        {
            try
            {
                #region Download contacts

                // https://www.zohoapis.com/crm/v2/Contacts?page=1&per_page=100

                // create request

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create($"{mBaseDomain}/v2/Contacts?page={mContactPage.ToString()}&per_page=100");

                // The inherited mAccessToken is sent as it stands; this method neither looks at
                // mAccessTokenExpireAt nor requests a new token.
                request.Headers.Add("Authorization", $"Zoho-oauthtoken {mAccessToken}");
                request.Accept = "application/json";
                request.Method = "GET";
                // The timeout is in milliseconds. A timeout ends up in the catch below, which logs
                // it and passes it on.
                request.Timeout = 5000; // 5 seconds

                // get response as string

                using (HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    // GetResponse throws a WebException for an error status, so execution reaches
                    // here only with a successful reply whose body can be read.
                    using (Stream httpResponseStream = httpResponse.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(httpResponseStream))
                        {
                            bool somethingParsed = false;
                            string jsonString = streamReader.ReadToEnd();
                            // An empty body deserializes to null, which the next check treats as
                            // the end of contacts.
                            ZohoCRMNewGetResponseContacs contacts = JsonConvert.DeserializeObject<ZohoCRMNewGetResponseContacs>(jsonString);

                            // Any of these means there are no more contacts: no reply object, no
                            // data array, or an empty one. The early return skips the page
                            // increment.
                            if ((contacts == null) || (contacts.data == null) || (contacts.data.Count < 1))
                            {
                                mContactsDone = true;

                                return;
                            }

                            foreach (ZohoCRMNewGetResponseContacsContact x in contacts.data)
                            {
                                // Null array entries are skipped and do not count as parsed.
                                if (x != null)
                                {
                                    somethingParsed = true;

                                    // An id is required because it becomes the Identifier column
                                    // and the record id inside PopUpUri.
                                    if (!string.IsNullOrEmpty(x.id))
                                    {
                                        // Only contacts with at least one of these four phone
                                        // fields produce a row; Custom_Phone and Asst_Phone play
                                        // no part in this test.
                                        if ((!string.IsNullOrEmpty(x.Phone)) || (!string.IsNullOrEmpty(x.Mobile)) || (!string.IsNullOrEmpty(x.Home_Phone)) || (!string.IsNullOrEmpty(x.Other_Phone)))
                                        {
                                            // Incremented only when a row is emitted, so
                                            // mContactsFound counts contact rows produced, not
                                            // records read.
                                            mContactsFound++;

                                            string Identifier = x.id;
                                            // Missing fields become empty strings, so every column
                                            // has a value and the Trim below never meets null.
                                            string DisplayName = x.Full_Name ?? "";
                                            string Phone = x.Phone ?? "";
                                            string MobilePhone = x.Mobile ?? "";
                                            string HomePhone = x.Home_Phone ?? "";
                                            string OtherPhone = x.Other_Phone ?? "";
                                            string PopUpUri = $"https://crm.zoho{mSettings.Domain}/crm/EntityInfo.do?module=Contacts&id={x.id}";
                                            string Type = "Contacts";
                                            string Email = x.Email ?? "";
                                            string SecondaryEmail = x.Secondary_Email ?? "";
                                            string Address = x.Mailing_Street ?? "";
                                            string Zip = x.Mailing_Zip ?? "";
                                            string City = x.Mailing_City ?? "";
                                            string Country = x.Mailing_Country ?? "";
                                            // The null-conditional covers a contact with no linked
                                            // account, leaving Organization empty.
                                            string Organization = x.Account_Name?.name ?? "";
                                            // Contacts fill no billing columns, so these four stay
                                            // empty to keep all 19 positions in the row.
                                            string BillingAddress = "";
                                            string BillingZip = "";
                                            string BillingCity = "";
                                            string BillingCountry = "";

                                            // send datasource row

                                            List<string> rowList = new List<string>();
                                            // Values are added in the same order as the fields
                                            // declared in CreateDatasourceFields; keep the two
                                            // aligned when adding or moving a column.
                                            rowList.Add(Identifier);
                                            rowList.Add(DisplayName);
                                            rowList.Add(Phone);
                                            rowList.Add(MobilePhone);
                                            rowList.Add(HomePhone);
                                            rowList.Add(OtherPhone);
                                            rowList.Add(PopUpUri);
                                            rowList.Add(Type);
                                            rowList.Add(Email);
                                            rowList.Add(SecondaryEmail);
                                            rowList.Add(Address);
                                            rowList.Add(Zip);
                                            rowList.Add(City);
                                            rowList.Add(Country);
                                            rowList.Add(Organization);
                                            rowList.Add(BillingAddress);
                                            rowList.Add(BillingZip);
                                            rowList.Add(BillingCity);
                                            rowList.Add(BillingCountry);

                                            // Trims leading and trailing white space from every
                                            // value; all values are non-null by this point.
                                            aList.Add(rowList.Select(d => d.Trim()).ToArray());

                                        }
                                    }
                                }
                            }

                            // A page with at least one non-null record moves on to the next page,
                            // even if none of its records produced a row.
                            if (somethingParsed)
                            {
                                mContactPage++;
                            }
                            else
                            {
                                mContactsDone = true;
                            }
                        }
                    }
                }

                #endregion Download contacts
            }
            catch (Exception e)
            {
                // Logs with a reading-specific message and rethrows the same exception unchanged,
                // so AddDatasourceRows logs the failure a second time with its own prefix.
                FireLogEvent(TDatasourceLogLevelEnum.Error, $"Error reading contact. {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Does for leads what the contact helper does for contacts: same paging, done-flag and row
        /// layout. A lead qualifies when it has an id and a Phone or Mobile value.
        /// </summary>
        protected void AddDatasourceRowsLeads(List<string[]> aList)
        {
            try
            {
                #region Download leads

                // https://www.zohoapis.com/crm/v2/leads?page=1&per_page=100

                // create request

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create($"{mBaseDomain}/v2/leads?page={mLeadsPage.ToString()}&per_page=100");

                request.Headers.Add("Authorization", $"Zoho-oauthtoken {mAccessToken}");
                request.Accept = "application/json";
                request.Method = "GET";
                request.Timeout = 5000; // 5 seconds

                // get response as string

                using (HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream httpResponseStream = httpResponse.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(httpResponseStream))
                        {
                            bool somethingParsed = false;
                            string jsonString = streamReader.ReadToEnd();
                            ZohoCRMNewGetResponseLeads leads = JsonConvert.DeserializeObject<ZohoCRMNewGetResponseLeads>(jsonString);

                            // Any of these ends lead paging without advancing mLeadsPage.
                            if ((leads == null) || (leads.data == null) || (leads.data.Count < 1))
                            {
                                mLeadsDone = true;

                                return;
                            }

                            foreach (ZohoCRMNewGetResponseLeadsLead x in leads.data)
                            {
                                if (x != null)
                                {
                                    // Marks the page as holding a record even if this lead is then
                                    // skipped for lacking an id or a phone.
                                    somethingParsed = true;

                                    if (!string.IsNullOrEmpty(x.id))
                                    {
                                        // Only two phone fields are read for leads, so HomePhone
                                        // and OtherPhone are always empty in lead rows.
                                        if ((!string.IsNullOrEmpty(x.Phone)) || (!string.IsNullOrEmpty(x.Mobile)))
                                        {
                                            // Counts emitted lead rows only.
                                            mLeadsFound++;

                                            string Identifier = x.id;
                                            string DisplayName = x.Full_Name ?? "";
                                            string Phone = x.Phone ?? "";
                                            string MobilePhone = x.Mobile ?? "";
                                            string HomePhone = "";
                                            string OtherPhone = "";
                                            // Built from Identifier, which holds x.id, with
                                            // module=Leads.
                                            string PopUpUri = $"https://crm.zoho{mSettings.Domain}/crm/EntityInfo.do?module=Leads&id={Identifier}";
                                            string Type = "Leads";
                                            string Email = x.Email ?? "";
                                            string SecondaryEmail = x.Secondary_Email ?? "";
                                            string Address = x.Street ?? "";
                                            string Zip = x.Zip_Code ?? "";
                                            string City = x.City ?? "";
                                            string Country = x.Country ?? "";
                                            // A lead's Company string is its Organization.
                                            string Organization = x.Company ?? "";
                                            // Leads fill no billing columns; the empty strings
                                            // keep the row at 19 positions.
                                            string BillingAddress = "";
                                            string BillingZip = "";
                                            string BillingCity = "";
                                            string BillingCountry = "";

                                            // send datasource row

                                            List<string> rowList = new List<string>();
                                            // Same column order as the contact rows and the
                                            // declared fields.
                                            rowList.Add(Identifier);
                                            rowList.Add(DisplayName);
                                            rowList.Add(Phone);
                                            rowList.Add(MobilePhone);
                                            rowList.Add(HomePhone);
                                            rowList.Add(OtherPhone);
                                            rowList.Add(PopUpUri);
                                            rowList.Add(Type);
                                            rowList.Add(Email);
                                            rowList.Add(SecondaryEmail);
                                            rowList.Add(Address);
                                            rowList.Add(Zip);
                                            rowList.Add(City);
                                            rowList.Add(Country);
                                            rowList.Add(Organization);
                                            rowList.Add(BillingAddress);
                                            rowList.Add(BillingZip);
                                            rowList.Add(BillingCity);
                                            rowList.Add(BillingCountry);

                                            // Each value is trimmed; none is null here.
                                            aList.Add(rowList.Select(d => d.Trim()).ToArray());

                                        }
                                    }
                                }

                            }


                            // A page with any non-null lead advances paging; a page of only null
                            // entries ends leads.
                            if (somethingParsed)
                            {
                                mLeadsPage++;
                            }
                            else
                            {
                                mLeadsDone = true;
                            }
                        }
                    }
                }

                #endregion Download leads
            }
            catch (Exception e)
            {
                // Logs and rethrows unchanged; AddDatasourceRows adds its own log entry with a
                // lead prefix.
                FireLogEvent(TDatasourceLogLevelEnum.Error, $"Error reading lead. {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Does for accounts what the contact helper does for contacts. An account qualifies with
        /// an id and a Phone or Custom_Phone value. Its shipping address fills the main address
        /// columns, its billing address fills the billing columns, and its parent account name
        /// fills Organization.
        /// </summary>
        protected void AddDatasourceRowsAccounts(List<string[]> aList)
        {
            try
            {
                #region Download accounts

                // https://www.zohoapis.com/crm/v2/accounts?page=1&per_page=100

                // create request

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create($"{mBaseDomain}/v2/accounts?page={mAccountsPage.ToString()}&per_page=100");

                request.Headers.Add("Authorization", $"Zoho-oauthtoken {mAccessToken}");
                request.Accept = "application/json";
                request.Method = "GET";
                request.Timeout = 5000; // 5 seconds

                // get response as string

                using (HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream httpResponseStream = httpResponse.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(httpResponseStream))
                        {
                            bool somethingParsed = false;
                            string jsonString = streamReader.ReadToEnd();
                            ZohoCRMNewGetResponseAccounts accounts = JsonConvert.DeserializeObject<ZohoCRMNewGetResponseAccounts>(jsonString);

                            // Any of these ends account paging, which is the last module, so once
                            // this is set AddDatasourceRows returns false.
                            if ((accounts == null) || (accounts.data == null) || (accounts.data.Count < 1))
                            {
                                mAccountsDone = true;

                                return;
                            }

                            foreach (ZohoCRMNewGetResponseAccountsAccount x in accounts.data)
                            {
                                if (x != null)
                                {
                                    // Set before the id and phone tests, so a page of skipped
                                    // accounts still advances paging.
                                    somethingParsed = true;

                                    if (!string.IsNullOrEmpty(x.id))
                                    {
                                        // Custom_Phone counts as a phone for accounts and goes
                                        // into the OtherPhone column below.
                                        if ((!string.IsNullOrEmpty(x.Phone)) || (!string.IsNullOrEmpty(x.Custom_Phone)))
                                        {
                                            mAccountsFound++;

                                            string Identifier = x.id;
                                            string DisplayName = x.Account_Name ?? "";
                                            string Phone = x.Phone ?? "";
                                            // Accounts fill no mobile, home or email values, so
                                            // these columns stay empty.
                                            string MobilePhone = "";
                                            string HomePhone = "";
                                            string OtherPhone = x.Custom_Phone ?? "";
                                            string PopUpUri = $"https://crm.zoho{mSettings.Domain}/crm/EntityInfo.do?module=Accounts&id={Identifier}";
                                            string Type = "Accounts";
                                            string Email = "";
                                            string SecondaryEmail = "";
                                            // The shipping set fills Address, Zip, City and
                                            // Country, with Shipping_Code as the postal code.
                                            string Address = x.Shipping_Street ?? "";
                                            string Zip = x.Shipping_Code ?? "";
                                            string City = x.Shipping_City ?? "";
                                            string Country = x.Shipping_Country ?? "";
                                            // Empty when the account has no parent account.
                                            string Organization = x.Parent_Account?.name ?? "";
                                            // Accounts are the only rows that fill the billing
                                            // columns.
                                            string BillingAddress = x.Billing_Street ?? "";
                                            string BillingZip = x.Billing_Code ?? "";
                                            string BillingCity = x.Billing_City ?? "";
                                            string BillingCountry = x.Billing_Country ?? "";

                                            // send datasource row

                                            List<string> rowList = new List<string>();
                                            // Same column order as the other two modules and the
                                            // declared fields.
                                            rowList.Add(Identifier);
                                            rowList.Add(DisplayName);
                                            rowList.Add(Phone);
                                            rowList.Add(MobilePhone);
                                            rowList.Add(HomePhone);
                                            rowList.Add(OtherPhone);
                                            rowList.Add(PopUpUri);
                                            rowList.Add(Type);
                                            rowList.Add(Email);
                                            rowList.Add(SecondaryEmail);
                                            rowList.Add(Address);
                                            rowList.Add(Zip);
                                            rowList.Add(City);
                                            rowList.Add(Country);
                                            rowList.Add(Organization);
                                            rowList.Add(BillingAddress);
                                            rowList.Add(BillingZip);
                                            rowList.Add(BillingCity);
                                            rowList.Add(BillingCountry);

                                            aList.Add(rowList.Select(d => d.Trim()).ToArray());

                                        }
                                    }
                                }
                            }

                            // A page with any non-null account advances paging; a page of only
                            // null entries ends accounts.
                            if (somethingParsed)
                            {
                                mAccountsPage++;
                            }
                            else
                            {
                                mAccountsDone = true;
                            }
                        }
                    }
                }

                #endregion Download accounts
            }
            catch (Exception e)
            {
                // Logs and rethrows unchanged; AddDatasourceRows adds its own log entry with an
                // account prefix.
                FireLogEvent(TDatasourceLogLevelEnum.Error, $"Error reading account. {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Declares the 19 columns in the same order the three row builders fill them, each enabled
        /// and typed so the host can tell identifiers, phones, emails, addresses, cities and
        /// countries apart.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Identifier",
                FieldLabel = "Identifier",
                FieldType = TDatasourceFieldTypeEnum.dsftIdentifier,
                Disabled = false,
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "DisplayName",
                FieldLabel = "DisplayName",
                FieldType = TDatasourceFieldTypeEnum.dsftDisplayName,
                Disabled = false,
            });

            // The identifier "Phone" is shown with the label "WorkPhone"; each module's main Phone
            // value goes into this column.
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Phone",
                FieldLabel = "WorkPhone",
                FieldType = TDatasourceFieldTypeEnum.Phone,
                Disabled = false,
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "MobilePhone",
                FieldLabel = "MobilePhone",
                FieldType = TDatasourceFieldTypeEnum.Phone,
                Disabled = false,
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "HomePhone",
                FieldLabel = "HomePhone",
                FieldType = TDatasourceFieldTypeEnum.Phone,
                Disabled = false,
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "OtherPhone",
                FieldLabel = "OtherPhone",
                FieldType = TDatasourceFieldTypeEnum.Phone,
                Disabled = false,
            });

            // Carries the per-record link into the CRM web app, typed as a URL.
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "PopUpUri",
                FieldLabel = "PopUpUri",
                FieldType = TDatasourceFieldTypeEnum.URL,
                Disabled = false,
            });

            // Holds the module name of the row: "Contacts", "Leads" or "Accounts".
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Type",
                FieldLabel = "Type",
                FieldType = TDatasourceFieldTypeEnum.dsftStandard,
                Disabled = false,
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Email",
                FieldLabel = "Email",
                FieldType = TDatasourceFieldTypeEnum.EmailAddress,
                Disabled = false,
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "SecondaryEmail",
                FieldLabel = "SecondaryEmail",
                FieldType = TDatasourceFieldTypeEnum.EmailAddress,
                Disabled = false,
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Address",
                FieldLabel = "Address",
                FieldType = TDatasourceFieldTypeEnum.dsftAddress,
                Disabled = false,
            });

            // Zip uses the standard type, while City and Country have dedicated types.
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Zip",
                FieldLabel = "Zip",
                FieldType = TDatasourceFieldTypeEnum.dsftStandard,
                Disabled = false,
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "City",
                FieldLabel = "City",
                FieldType = TDatasourceFieldTypeEnum.dsftCity,
                Disabled = false,
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Country",
                FieldLabel = "Country",
                FieldType = TDatasourceFieldTypeEnum.dsftCountry,
                Disabled = false,
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Organization",
                FieldLabel = "Organization",
                FieldType = TDatasourceFieldTypeEnum.dsftOrganization,
                Disabled = false,
            });

            // The billing columns reuse the address, city and country types; only account rows
            // fill them.
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "BillingAddress",
                FieldLabel = "BillingAddress",
                FieldType = TDatasourceFieldTypeEnum.dsftAddress,
                Disabled = false,
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "BillingZip",
                FieldLabel = "BillingZip",
                FieldType = TDatasourceFieldTypeEnum.dsftStandard,
                Disabled = false,
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "BillingCity",
                FieldLabel = "BillingCity",
                FieldType = TDatasourceFieldTypeEnum.dsftCity,
                Disabled = false,
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "BillingCountry",
                FieldLabel = "BillingCountry",
                FieldType = TDatasourceFieldTypeEnum.dsftCountry,
                Disabled = false,
            });
        }

        /// <summary>
        /// Exchanges the refresh token for a new access token with a form-encoded POST to the
        /// accounts host for the configured Domain, then stores both tokens and the expiry time. If
        /// the reply has no access token, nothing is stored and the previously held mAccessToken is
        /// returned. It reads mSettings.Domain, so it works only after InitializeDatasource has set
        /// mSettings.
        /// </summary>
        protected override string GetTokens(string aRefreshToken)
        {
            // https://accounts.zoho.com/oauth/v2/token

            // create request

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create($"https://accounts.zoho{mSettings.Domain}/oauth/v2/token");

            request.Accept = "application/json";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Method = "POST";
            request.Timeout = 5000; // 5 seconds

            // ParseQueryString on an empty string yields a collection whose ToString builds a
            // URL-encoded string such as
            // client_id=…&client_secret=…&grant_type=refresh_token&refresh_token=…, which becomes
            // the form body.
            NameValueCollection parameters = HttpUtility.ParseQueryString(string.Empty);

            parameters["client_id"] = cClientID;
            parameters["client_secret"] = cClientSecret;
            parameters["grant_type"] = "refresh_token";
            parameters["refresh_token"] = aRefreshToken;

            string reqParameters = parameters.ToString();

            // UTF8Encoding(false) writes no byte order mark, so the body begins directly with the
            // first parameter name.
            byte[] reqParametersBytesData = new UTF8Encoding(false).GetBytes(reqParameters);
            // The body has to be written and its stream closed before GetResponse is called below.
            using (var stream = request.GetRequestStream())
            {
                stream.Write(reqParametersBytesData, 0, reqParametersBytesData.Length);
                stream.Close();
            }

            // get response as string

            using (HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse())
            {
                using (Stream httpResponseStream = httpResponse.GetResponseStream())
                {
                    using (StreamReader streamReader = new StreamReader(httpResponseStream))
                    {
                        string jsonString = streamReader.ReadToEnd();

                        ZohoCRMNewAccessTokenResponse result = JsonConvert.DeserializeObject<ZohoCRMNewAccessTokenResponse>(jsonString);

                        // A reply without access_token, for example an error object, leaves all
                        // token fields untouched.
                        if ((result != null) && (!string.IsNullOrEmpty(result.access_token)))
                        {
                            mAccessToken = result.access_token;
                            // The refresh token that just succeeded is kept, so mRefreshToken
                            // always matches the current access token.
                            mRefreshToken = aRefreshToken;
                            if (result.expires_in_sec.HasValue)
                            {
                                // Expiry is the current UTC time plus the lifetime; for example,
                                // 3600 seconds gives an expiry one hour after the reply was read.
                                mAccessTokenExpireAt = DateTime.UtcNow.AddSeconds(Convert.ToDouble(result.expires_in_sec));
                            }
                        }
                    }
                }
            }

            return mAccessToken;
        }

        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            // A settings text of "null" deserializes to null and is rejected just below; malformed
            // JSON makes the deserializer throw.
            mSettings = JsonConvert.DeserializeObject<ZohoCRMNewSettings>(aJsonDatasourceSettings);

            if (mSettings == null)
            {
                // Every failed check throws ArgumentException before any field other than
                // mSettings is changed.
                throw new ArgumentException("Invalid ZohoCRM Datasource settings");
            }

            if (string.IsNullOrEmpty(mSettings.RefreshToken))
            {
                throw new ArgumentException("Invalid refresh token in Datasource settings");
            }

            if (string.IsNullOrEmpty(mSettings.Domain))
            {
                throw new ArgumentException("Invalid Domain in Datasource settings");
            }

            // Built before the base initialization, so the API base is ready before any page
            // request.
            mBaseDomain = $"https://www.zohoapis{mSettings.Domain}/crm";

            // The base receives the same raw settings JSON, after this class has validated it.
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);
        }

        protected override string DatasourceCaption()
        {
            return "ZohoCRMNew";
        }

        /// <summary>
        /// Answers only the exact, case-sensitive key "ActiveSettings", returning the Domain, the
        /// current access token and its expiry time; any other key yields null. It reads
        /// mSettings.Domain, so calling it before InitializeDatasource throws a
        /// NullReferenceException.
        /// </summary>
        protected override object DatasourceGetInfo(string aInfo)
        {
            FireLogEvent(TDatasourceLogLevelEnum.Trace, $"DatasourceGetInfo (Info={aInfo})");

            if (aInfo == "ActiveSettings")
            {
                Dictionary<string, object> res = new Dictionary<string, object>();
                res["Domain"] = mSettings.Domain;
                res["AccessToken"] = mAccessToken;
                // This is the only place mAccessTokenExpireAt is read, and it reports the initial
                // construction time until a token reply has set an expiry.
                res["ExpireAt"] = mAccessTokenExpireAt;
                return res;
            }

            return null;
        }
    }
}
