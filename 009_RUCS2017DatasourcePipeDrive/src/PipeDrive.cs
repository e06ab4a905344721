/*
 * Imports a Pipedrive account's persons and users as phone-keyed rows for the base datasource.
 * InitializeDatasource validates the JSON settings and builds the account's base URL. It then
 * loads every person with a phone into mPersons, and afterwards tags each of them with their most
 * recently updated deal and lead. AddDatasourceRows is then called repeatedly. It first drains
 * mPersons one person at a time, emitting one row per distinct phone, and on a later call fetches
 * all users in a single request. Its return value reports whether either source still has rows
 * left.
 */
using BravaLor.Datasource2;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;

//https://developers.pipedrive.com/docs/api/v1/Persons
//https://developers.pipedrive.com/docs/api/v1/Users
//https://developers.pipedrive.com/docs/api/v1/Leads#getLeads
//https://developers.pipedrive.com/docs/api/v1/Deals#getDeals

namespace RUCS2017DatasourcePipeDrive
{
    /// <summary>
    /// Deserialized from the datasource settings JSON. InitializeDatasource rejects it when either
    /// property is null or empty.
    /// </summary>
    public class PipeDriveSettings
    {
        public string Url { get; set; }
        public string ApiToken { get; set; }
    }

    /// <summary>
    /// The response classes mirror the API's JSON shape: a top-level data array whose item
    /// properties Json.NET matches to the JSON keys by name.
    /// </summary>
    public class PipeDriveGetResponsePersons
    {
        public List<PipeDriveGetResponsePersonsItem> data { get; set; }
    }
    public class PipeDriveGetResponsePersonsItem
    {
        public int? id { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public List<PipeDriveGetResponsePersonsItemPhone> phone { get; set; }
        public string primary_email { get; set; }
        public string postal_address_route { get; set; }
        public string postal_address_sublocality { get; set; }
        public string postal_address_country { get; set; }
        public string org_name { get; set; }
        /// <summary>
        /// Filled in by PreloadDeals and PreloadLeads. Until then the times stay at
        /// DateTime.MinValue and the link strings stay null, and those preload methods test the
        /// link for empty before comparing times.
        /// </summary>
        public DateTime LastDealTime { get; set; }
        public string LastDeal { get; set; }
        public DateTime LastLeadTime { get; set; }
        public string LastLead { get; set; }
    }
    public class PipeDriveGetResponsePersonsItemPhone
    {
        public string value { get; set; }
    }

    public class PipeDriveGetResponseUsers
    {
        public List<PipeDriveGetResponseUsersItems> data { get; set; }
    }
    public class PipeDriveGetResponseUsersItems
    {
        public int id { get; set; }
        public string name { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
    }

    public class PipeDriveGetResponseDeals
    {
        public List<PipeDriveGetResponseDealsItem> data { get; set; }
    }
    public class PipeDriveGetResponseDealsItem
    {
        public int? id { get; set; }
        /// <summary>
        /// Deals carry the person as an object whose value is the id, whereas leads carry a plain
        /// nullable integer.
        /// </summary>
        public PipeDriveGetResponseDealsItemPerson person_id { get; set; }
        public DateTime update_time { get; set; }
    }
    public class PipeDriveGetResponseDealsItemPerson
    {
        public int value { get; set; }
    }

    public class PipeDriveGetResponseLeads
    {
        public List<PipeDriveGetResponseLeadsItem> data { get; set; }
    }
    public class PipeDriveGetResponseLeadsItem
    {
        /// <summary>
        /// Lead ids are strings and are inserted into the inbox link unchanged.
        /// </summary>
        public string id { get; set; }
        public int? person_id { get; set; }
        public DateTime update_time { get; set; }
    }

    public class TDatasourcePipeDrive : TDatasourceBase
    {
        /// <summary>
        /// Stays null until InitializeDatasource has run, and every request builder reads the
        /// ApiToken from it.
        /// </summary>
        private PipeDriveSettings mSettings;
        private string mDomain = "";
        /// <summary>
        /// Holds only persons that have at least one phone entry, keyed by their id. Rows are read
        /// from it by position, using mPersonStart as the index.
        /// </summary>
        private Dictionary<int?, PipeDriveGetResponsePersonsItem> mPersons = new Dictionary<int?, PipeDriveGetResponsePersonsItem>();
        /// <summary>
        /// Counts emitted person rows, not persons, so a person with two distinct phones adds 2.
        /// </summary>
        private int mPersonsFound = 0;
        /// <summary>
        /// Index of the next person in mPersons to turn into rows.
        /// </summary>
        private int mPersonStart = 0;
        private bool mPersonsDone = false;
        private int mUsersFound = 0;
        private bool mUsersDone = false;

        /// <summary>
        /// Fills aList up to roughly aRequestSize rows per call. It can overshoot, because each
        /// person's rows are all added together. For example, with a request size of 50 and 49 rows
        /// already in the list, a person with three phones brings the count to 52. Users are only
        /// fetched once the person rows are exhausted and there is still room in the batch. Errors
        /// are logged and rethrown with the inner exception's message appended.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            //Person
            try
            {
                //always make sure the total is updated
                int? previousTotal = null;
                // Each pass consumes exactly one person, so the loop ends once the batch is full
                // or mPersons runs out.
                while ((aList.Count < aRequestSize) && (!mPersonsDone))
                {
                    //add persons
                    this.AddDatasourceRowsPersons(aList);
                    //update the progress bar, if the amount hasnt changed dont bother
                    if (previousTotal == null || previousTotal + 100 <= mPersonStart || mPersonStart >= mPersons.Count)
                    {
                        // Progress fires on the first pass, then after every 100 persons consumed,
                        // and once more when the last person is reached. For example, if
                        // previousTotal is 0, nothing fires again until mPersonStart reaches 100.
                        previousTotal = mPersonStart;
                        FireProgressInfoEvent(TDatasourceStatusEnum.Import, mPersonsFound + mUsersFound, aTotal);
                    }
                }
            }
            catch (Exception ex)
            {
                // The original exception is replaced by a plain Exception carrying both messages,
                // so callers see only the text.
                String error = "Error querying person: " + ex.Message + ". " + (ex.InnerException != null ? ex.InnerException.Message : "");
                FireLogEvent(TDatasourceLogLevelEnum.Error, error);
                throw new Exception(error);
            }

            //Users
            try
            {
                // Users are fetched in a single request, so this branch runs on at most one call.
                // AddDatasourceRowsUsers sets mUsersDone once the request succeeds.
                if ((aList.Count < aRequestSize) && (!mUsersDone))
                {
                    //add users
                    this.AddDatasourceRowsUsers(aList);
                    FireProgressInfoEvent(TDatasourceStatusEnum.Import, mPersonsFound + mUsersFound, aTotal);
                }
            }
            catch (Exception ex)
            {
                String error = "Error querying user: " + ex.Message + ". " + (ex.InnerException != null ? ex.InnerException.Message : "");
                FireLogEvent(TDatasourceLogLevelEnum.Error, error);
                throw new Exception(error);
            }
            // Reports the running total of rows emitted across all calls, not the size of this
            // batch.
            aIndex = mPersonsFound + mUsersFound;
            // Returns false only when both persons and users are finished.
            return !mPersonsDone || !mUsersDone;
        }

        protected void AddDatasourceRowsPersons(List<string[]> aList)
        {
            // Guards the empty case, for example when no person had a phone or the preload failed.
            if (mPersonStart >= mPersons.Count)
            {
                mPersonsDone = true;
                return;
            }
            // ElementAt walks the dictionary in its enumeration order. This relies on mPersons not
            // changing between calls, so that each index names the same person every time.
            var item = mPersons.ElementAt(mPersonStart);
            // Duplicate and blank numbers are dropped. For example, the phones "555", "555" and ""
            // produce a single row for "555".
            var uniquePhones = new HashSet<string>();
            foreach (var phone in item.Value.phone)
            {
                if (phone != null && !string.IsNullOrEmpty(phone.value))
                {
                    uniquePhones.Add(phone.value);
                }
            }
            // A person whose phone entries are all blank produces no rows, but is still counted as
            // consumed below.
            if (uniquePhones != null && uniquePhones.Count > 0)
            {
                foreach (var phone in uniquePhones)
                {
                    mPersonsFound++;
                    String id = item.Key.ToString();
                    // Missing name parts become empty before trimming. For example, a null first
                    // name with the last name "Lee" gives "Lee" rather than " Lee".
                    String displayname = ((item.Value.first_name ?? "") + " " + (item.Value.last_name ?? "")).Trim();
                    String organization = item.Value.org_name ?? "";
                    String email = item.Value.primary_email ?? "";
                    String address = item.Value.postal_address_route ?? "";
                    String city = item.Value.postal_address_sublocality ?? "";
                    String country = item.Value.postal_address_country ?? "";
                    String lastdealpopupuri = "";
                    if (!string.IsNullOrEmpty(item.Value.LastDeal))
                    {
                        lastdealpopupuri = item.Value.LastDeal;
                    }
                    String lastleadpopupuri = "";
                    if (!string.IsNullOrEmpty(item.Value.LastLead))
                    {
                        lastleadpopupuri = item.Value.LastLead;
                    }
                    
                    // The column order must match CreateDatasourceFields: phone, name,
                    // organization, email, address, city, country, person link, last deal link,
                    // last lead link. Every value is non-null at this point, so the Trim call
                    // cannot fail.
                    aList.Add(new String[] {
                        phone,
                        displayname,
                        organization,
                        email,
                        address,
                        city,
                        country,
                        mDomain + @"/person/" + id,
                        lastdealpopupuri,
                        lastleadpopupuri
                    }.Select(d => d.Trim()).ToArray());
                }
            }

            // Advancing here rather than inside the phone loop means that a person with no usable
            // phone still moves the cursor.
            mPersonStart++;
            if (mPersonStart >= mPersons.Count)
                mPersonsDone = true;
        }

        /// <summary>
        /// Reads the full user list in one unpaged request. Each user with a non-empty phone
        /// becomes an 8-column row. The two last-deal and last-lead columns are left off, so those
        /// fields have no value for user rows.
        /// </summary>
        protected void AddDatasourceRowsUsers(List<string[]> aList)
        {
            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(mDomain + "/v1/users?api_token=" + mSettings.ApiToken);
            webrequest.Accept = "application/json";
            webrequest.Method = "GET";
            // The timeout is in milliseconds, so 5000 is 5 seconds. A timeout throws, and
            // AddDatasourceRows turns that into its "Error querying user" exception.
            webrequest.Timeout = 5000;
            using (HttpWebResponse response = (HttpWebResponse)webrequest.GetResponse())
            {
                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string responseText = reader.ReadToEnd();
                        PipeDriveGetResponseUsers responseObject = JsonConvert.DeserializeObject<PipeDriveGetResponseUsers>(responseText);
                        // A response without a data array emits nothing but still marks users as
                        // done.
                        if (responseObject != null && responseObject.data != null)
                        {
                            foreach (PipeDriveGetResponseUsersItems item in responseObject.data)
                            {
                                try
                                {
                                    // Users without a phone are skipped, and a failure on one user
                                    // is logged without stopping the others.
                                    if ((item != null) && (!string.IsNullOrEmpty(item.id.ToString())) && (!string.IsNullOrEmpty(item.phone)))
                                    {
                                        mUsersFound++;
                                        String phone = item.phone;
                                        String id = item.id.ToString();
                                        String displayname = item.name ?? "";
                                        String organization = "";
                                        String email = item.email ?? "";
                                        String address = "";
                                        String city = "";
                                        String country = "";
                                        // The same column order as for person rows, minus the last
                                        // two columns. Users link to their details page instead of
                                        // a person page.
                                        aList.Add(new String[] {
                                            phone,
                                            displayname,
                                            organization,
                                            email,
                                            address,
                                            city,
                                            country,
                                            mDomain + @"/users/details/" + id
                                        }.Select(d => d.Trim()).ToArray());
                                    }
                                }
                                catch (Exception ex1)
                                {
                                    FireLogEvent(TDatasourceLogLevelEnum.Error, "Error reading user. " + ex1.Message);
                                }
                            }
                        }
                    }
                }
            }
            // Only reached when the request and the parsing succeeded, so a thrown error leaves
            // mUsersDone false.
            mUsersDone = true;
        }

        /// <summary>
        /// Declares the ten output columns. The row arrays built for persons and users are matched
        /// to these fields by position, so reordering one side requires reordering the other.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField() { Identifier = "Phone", FieldLabel = "Phone", FieldType = TDatasourceFieldTypeEnum.Phone, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.dsftDisplayName, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Organization", FieldLabel = "Organization", FieldType = TDatasourceFieldTypeEnum.dsftOrganization, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Email", FieldLabel = "Email", FieldType = TDatasourceFieldTypeEnum.EmailAddress, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Address", FieldLabel = "Address", FieldType = TDatasourceFieldTypeEnum.dsftAddress, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "City", FieldLabel = "City", FieldType = TDatasourceFieldTypeEnum.dsftCity, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Country", FieldLabel = "Country", FieldType = TDatasourceFieldTypeEnum.dsftCountry, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.URL, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "LastDealPopUpUri", FieldLabel = "LastDealPopUpUri", FieldType = TDatasourceFieldTypeEnum.URL, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "LastLeadPopUpUri", FieldLabel = "LastLeadPopUpUri", FieldType = TDatasourceFieldTypeEnum.URL, Disabled = false });
        }

        /// <summary>
        /// Validates the settings, derives mDomain, and preloads all person, deal and lead data
        /// before any rows are requested.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            //load tenant settings
            mSettings = JsonConvert.DeserializeObject<PipeDriveSettings>(aJsonDatasourceSettings);

            //validate settings
            if (mSettings == null)
            {
                // A null result means the JSON was empty or deserialized to nothing.
                throw new ArgumentException("Invalid settings");
            }
            if (string.IsNullOrEmpty(mSettings.Url))
            {
                throw new ArgumentException("Missing setting Url");
            }
            if (string.IsNullOrEmpty(mSettings.ApiToken))
            {
                throw new ArgumentException("Missing setting ApiToken");
            }

            mDomain = mSettings.Url.TrimEnd('/');
            String protocol = mDomain.StartsWith("https://") ? "" : (mDomain.StartsWith("//") ? "https:" : "https://");
            String fqdn = mDomain.EndsWith(".pipedrive.com") ? "" : ".pipedrive.com";
            mDomain = protocol + mDomain + fqdn;

            // Persons must load first, because the deal and lead passes only annotate ids already
            // present in mPersons. Request failures inside these methods set Failed and return
            // instead of throwing.
            try
            {
                //load contacts
                PreloadPersons();
                //load last deals
                PreloadDeals();
                //load last leads
                PreloadLeads();
            }
            catch(Exception ex)
            {
                String error = "Error preloading: " + ex.Message + ". " + (ex.InnerException != null ? ex.InnerException.Message : "");
                FireLogEvent(TDatasourceLogLevelEnum.Error, error);
                throw new Exception(error);
            }
        }

        protected void PreloadPersons()
        {
            // Paging offset, advanced by the page size after each page that contains a data array.
            int startfrom = 0;
            int personcnt = 0;
            FireLogEvent(TDatasourceLogLevelEnum.Debug, "PreloadPersons start");
            while (true)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Debug, "PreloadPersons startfrom=" + startfrom);
                // Requests pages of up to 10000 persons. Paging stops when a response has no data
                // array, as happens past the last page.
                HttpWebRequest httprequest = (HttpWebRequest)WebRequest.Create(mDomain + "/v1/persons?start=" + startfrom + "&limit=10000&api_token=" + mSettings.ApiToken);
                httprequest.Accept = "application/json";
                httprequest.Method = "GET";
                // The 5-second limit applies to each page request separately.
                httprequest.Timeout = 5000; //5 seconds 
                try
                {
                    using (HttpWebResponse httpresponse = (HttpWebResponse)httprequest.GetResponse())
                    {
                        using (Stream httpstream = httpresponse.GetResponseStream())
                        {
                            using (StreamReader reader = new StreamReader(httpstream))
                            {
                                string responseText = reader.ReadToEnd();
                                PipeDriveGetResponsePersons responseObject = JsonConvert.DeserializeObject<PipeDriveGetResponsePersons>(responseText);
                                if (responseObject != null && responseObject.data != null)
                                {
                                    foreach (PipeDriveGetResponsePersonsItem item in responseObject.data)
                                    {
                                        personcnt++;
                                        try
                                        {
                                            // Persons without any phone entry are never stored, so
                                            // they produce no rows and cannot receive deals or
                                            // leads.
                                            if ((item != null) && (item.id != null) && (item.phone != null) && (item.phone.Count > 0))
                                            {
                                                // Adding an id that is already present throws. The
                                                // inner catch logs it and keeps the first copy, and
                                                // the remaining persons on the page are still read.
                                                mPersons.Add(item.id, item);
                                            }
                                        }
                                        catch (Exception ex1)
                                        {
                                            FireLogEvent(TDatasourceLogLevelEnum.Error, "Error reading person. " + ex1.Message);
                                        }
                                    }
                                    // Any page that has a data array, even an empty one, advances
                                    // the offset and triggers another request.
                                    startfrom += 10000;
                                }
                                else
                                {
                                    // personcnt counts every item received, including those
                                    // skipped for having no phone.
                                    FireLogEvent(TDatasourceLogLevelEnum.Debug, "PreloadPersons done. " + personcnt + " items found");
                                    return;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed request ends preloading for persons but keeps what was already
                    // loaded. Failed is set for the base class, and InitializeDatasource then
                    // continues with deals.
                    FireLogEvent(TDatasourceLogLevelEnum.Error, "Error reading persons. " + ex.Message);
                    Failed = true;
                    return;
                }
            }
        }

        protected void PreloadDeals()
        {
            int startfrom = 0;
            int dealcnt = 0;
            FireLogEvent(TDatasourceLogLevelEnum.Debug, "PreloadDeals start");
            while (true)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Debug, "PreloadDeals startfrom=" + startfrom);
                HttpWebRequest httprequest = (HttpWebRequest)WebRequest.Create(mDomain + "/v1/deals?start=" + startfrom + "&limit=10000&api_token=" + mSettings.ApiToken);
                httprequest.Accept = "application/json";
                httprequest.Method = "GET";
                httprequest.Timeout = 5000; //5 seconds 
                try
                {
                    using (HttpWebResponse httpresponse = (HttpWebResponse)httprequest.GetResponse())
                    {
                        using (Stream httpstream = httpresponse.GetResponseStream())
                        {
                            using (StreamReader reader = new StreamReader(httpstream))
                            {
                                string responseText = reader.ReadToEnd();
                                PipeDriveGetResponseDeals responseObject = JsonConvert.DeserializeObject<PipeDriveGetResponseDeals>(responseText);
                                // Unlike persons, paging also stops on an empty data array.
                                if (responseObject != null && responseObject.data != null && responseObject.data.Count > 0)
                                {
                                    foreach (PipeDriveGetResponseDealsItem item in responseObject.data)
                                    {
                                        dealcnt++;
                                        try
                                        {
                                            // Deals for persons that were never stored, for
                                            // example because they have no phone, are ignored.
                                            if ((item != null) && (item.id != null) && (item.person_id != null) && (mPersons.ContainsKey(item.person_id.value)))
                                            {
                                                // Keeps the most recently updated deal per person.
                                                // For example, if deals 5 and 9 were updated at
                                                // 10:00 and 12:00, the link ends in /deal/9 whatever
                                                // order the pages arrive in. On equal times the deal
                                                // seen first is kept, because the comparison is
                                                // strict.
                                                if (string.IsNullOrEmpty(mPersons[item.person_id.value].LastDeal) || item.update_time > mPersons[item.person_id.value].LastDealTime)
                                                {
                                                    mPersons[item.person_id.value].LastDeal = mDomain + "/deal/" + item.id.ToString();
                                                    mPersons[item.person_id.value].LastDealTime = item.update_time;
                                                }
                                            }
                                        }
                                        catch (Exception ex1)
                                        {
                                            FireLogEvent(TDatasourceLogLevelEnum.Error, "Error reading deal. " + ex1.Message);
                                        }
                                    }
                                    startfrom += 10000;
                                }
                                else
                                {
                                    FireLogEvent(TDatasourceLogLevelEnum.Debug, "PreloadDeals done. " + dealcnt + " items found");
                                    return;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // As with persons, a failure keeps the deal links assigned so far.
                    FireLogEvent(TDatasourceLogLevelEnum.Error, "Error reading deals. " + ex.Message);
                    Failed = true;
                    return;
                }
            }
        }

        protected void PreloadLeads()
        {
            int startfrom = 0;
            int leadcnt = 0;
            FireLogEvent(TDatasourceLogLevelEnum.Debug, "PreloadLeads start");
            while (true)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Debug, "PreloadLeads startfrom=" + startfrom);
                // Leads are requested 1000 per page, and the offset below advances by the same
                // 1000 to stay aligned.
                HttpWebRequest httprequest = (HttpWebRequest)WebRequest.Create(mDomain + "/v1/leads?start=" + startfrom + "&limit=1000&api_token=" + mSettings.ApiToken);
                httprequest.Accept = "application/json";
                httprequest.Method = "GET";
                httprequest.Timeout = 5000; //5 seconds 
                try
                {
                    using (HttpWebResponse httpresponse = (HttpWebResponse)httprequest.GetResponse())
                    {
                        using (Stream httpstream = httpresponse.GetResponseStream())
                        {
                            using (StreamReader reader = new StreamReader(httpstream))
                            {
                                string responseText = reader.ReadToEnd();
                                PipeDriveGetResponseLeads responseObject = JsonConvert.DeserializeObject<PipeDriveGetResponseLeads>(responseText);
                                if (responseObject != null && responseObject.data != null && responseObject.data.Count > 0)
                                {
                                    foreach (PipeDriveGetResponseLeadsItem item in responseObject.data)
                                    {
                                        leadcnt++;
                                        try
                                        {
                                            // A lead needs a string id and a person id that is
                                            // present in mPersons. Leads with no person are
                                            // skipped.
                                            if ((item != null) && (!string.IsNullOrEmpty(item.id)) && (item.person_id.HasValue) && (mPersons.ContainsKey(item.person_id)))
                                            {
                                                // Applies the same newest-wins rule as deals, using
                                                // the lead's update time.
                                                if (string.IsNullOrEmpty(mPersons[item.person_id].LastLead) || item.update_time > mPersons[item.person_id].LastLeadTime)
                                                {
                                                    // The lead link opens the lead in the inbox view,
                                                    // built from the string id as given.
                                                    mPersons[item.person_id].LastLead = mDomain + "/leads/inbox/" + item.id;
                                                    mPersons[item.person_id].LastLeadTime = item.update_time;
                                                }
                                            }
                                        }
                                        catch (Exception ex1)
                                        {
                                            FireLogEvent(TDatasourceLogLevelEnum.Error, "Error reading lead. " + ex1.Message);
                                        }
                                    }
                                    // Advances by the page size requested above.
                                    startfrom += 1000;
                                }
                                else
                                {
                                    FireLogEvent(TDatasourceLogLevelEnum.Debug, "PreloadLeads done. " + leadcnt + " items found");
                                    return;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Sets Failed and keeps whatever lead links were assigned before the failure.
                    FireLogEvent(TDatasourceLogLevelEnum.Error, "Error reading leads. " + ex.Message);
                    Failed = true;
                    return;
                }
            }
        }
    }
}
