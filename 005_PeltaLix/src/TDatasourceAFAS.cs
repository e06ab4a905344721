/*
 * Reads contact phone data from an AFAS Profit REST connector and turns it into rows of strings
 * for the datasource base class. Initialization deserializes the JSON settings, works out the REST
 * and InSite base URLs, then queries metainfo to pick the first connector; later batch reads
 * depend on these fields. Each batch call requests one skip/take page. Each row is mapped either
 * by the legacy mapping (version blank or below 5) or expanded into one row per distinct phone
 * number. Every request carries the token XML, base64-encoded, in an Authorization header; failing
 * rows are skipped, while a failing page marks the import as failed.
 */
using BravaLor.Datasource2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace PeltaLix {
    public class TDatasourceAFAS : TDatasourceBase {

        /// <summary>
        /// Set in InitializeDatasource and read by CreateAFASWebRequest, LegacyConnector and
        /// CreatePhoneRecordLegacy, so initialization must run before any batch read.
        /// </summary>
        private TAFASDatasourceSettings mSettings;
        /// <summary>
        /// Can't be readonly as someone might leave it blank and fill in the details for the endpoints instead.
        /// </summary>
        private string mProfitServicesUrl;
        /// <summary>
        /// Same as above. Personalized url or .afasinsite used to generate links to datarecords.
        /// </summary>
        private string mScreenpopUrl;
        /// <summary>
        /// The actual id of the connector to be used
        /// </summary>
        private string mConnectorId;
        /// <summary>
        /// Data is added in descending order. Thus this one can only be used for batching records, insert/update works as intended.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList) {
            try {
                // Example: aIndex 200 and aRequestSize 100 give
                // "<base>connectors/<id>?skip=200&take=100". The path is appended directly, so the
                // base URL must end in a slash.
                HttpWebRequest webrequest = CreateAFASWebRequest(mProfitServicesUrl + "connectors/" + mConnectorId + "?skip=" + aIndex.ToString() + "&take=" + aRequestSize.ToString());
                // GetResponse throws a WebException on an error status, which lands in the outer
                // catch and stops batching with Failed set.
                HttpWebResponse webResponse = (HttpWebResponse)webrequest.GetResponse();
                
                using (var readStream = new StreamReader(webResponse.GetResponseStream())) {
                    string responseString = readStream.ReadToEnd();
                    
                    JToken jsonResult = JToken.Parse(responseString);

                    JToken jsonDataRows = jsonResult["rows"];
                    // A missing "rows" property or a non-array value ends batching without marking
                    // failure.
                    if(jsonDataRows!=null && jsonDataRows.Type == JTokenType.Array) {                        
                        // Counts every row the server returned, including rows whose mapping
                        // failed or produced nothing, so the page-size test below reflects the
                        // server's page and not what was added.
                        int skipCount = 0; //if one is skipped for whatever reason, the next cycle would start out of sync.                        
                        foreach (JToken row in jsonDataRows) {
                            skipCount++;
                            try {
                                // The legacy mapping yields at most one array per row. The newer
                                // mapping may add several arrays for one row, one per distinct
                                // number.
                                if (LegacyConnector()) {
                                    string[] tmpItem= CreatePhoneRecordLegacy(row);
                                    if(tmpItem!=null) {
                                        aList.Add(tmpItem);
                                    }
                                }
                                else {
                                    AddPhoneRecords(aList, row);
                                }                                
                            }
                            catch {
                                //skip records that fails for any reason (could be empty phonefields etc)
                            }                                                       
                        }
                        // A short page means the last page. Example: take=100 with 37 rows returns
                        // false without moving aIndex. Exactly 100 rows advances and requests
                        // again, and an empty next page then stops at this test.
                        if(skipCount<aRequestSize) {
                            return false;                       
                        }
                        // Advances by the request size rather than by rows added, keeping skip
                        // aligned with the server's record offset.
                        aIndex += aRequestSize;
                        return true;
                    }
                    else {
                        return false; //empty or invalid result. stop batching
                    }
                }
            }
            catch(Exception e) {
                // Any request, stream or JSON parse error ends up here. Rows already added by
                // earlier pages stay in aList.
                FireLogEvent(TDatasourceLogLevelEnum.Error, "AddDatasourceRows raised exception. E=" + e.Message);
                Failed = true; //set the flag to prevent the settings from being saved as completed.
                return false; //stop
            }
        }

        /// <summary>
        /// Non-phone communication types the legacy mapping recognises. They are compared against
        /// the lowercased TypeComm, and matching records are skipped without a warning.
        /// </summary>
        private readonly string[] cKnownTypeComms = new string[] { "www", "e-mail", "fax", "emailp", "facebook", "linkedin", "twitter" };
        /// <summary>
        /// Used by LegacyConnectors Only
        /// </summary>
        private readonly string[] cKnownTypeCommsPhone = new string[] { "tel", "mob", "telp", "mobp", "telnr." };
        /// <summary>
        /// Remembers unknown types already warned about, so each one is logged only once per
        /// instance.
        /// </summary>
        private List<string> mUnknownTypeComms = new List<string>();

        /// <summary>
        /// Process a datarecord with contact details. Add each phone record (tel, mobile) as a row in the database.
        /// </summary>
        /// <param name="aList"></param>
        /// <param name="aDataRow"></param>
        protected void AddPhoneRecords(List<string[]> aList, JToken aDataRow) {
            // Rows added before an exception stay in aList; the failure is logged together with
            // the whole record as JSON.
            try {  
                if(aDataRow["Contacten"]!=null) {
                    // The int cast throws if "Contacten" is not numeric, which sends the record to
                    // the catch below.
                    string contactId = ((int)aDataRow["Contacten"]).ToString();
                    Dictionary<string,string> telnrs = new Dictionary<string,string>();
                    if (!string.IsNullOrEmpty((string)aDataRow["Telefoonnr._werk"])) telnrs["tel"] = (string)aDataRow["Telefoonnr._werk"];
                    if (!string.IsNullOrEmpty((string)aDataRow["Telefoonnr._prive"])) telnrs["telp"] = (string)aDataRow["Telefoonnr._prive"];
                    if (!string.IsNullOrEmpty((string)aDataRow["Mobiel_werk"])) telnrs["mob"] = (string)aDataRow["Mobiel_werk"];
                    if (!string.IsNullOrEmpty((string)aDataRow["Mobiel_prive"])) telnrs["mobp"] = (string)aDataRow["Mobiel_prive"];

                    // A record without any of the four phone fields produces no rows.
                    if(telnrs.Count > 0) {
                        string naam = (string)aDataRow["Naam"];
                        string soortContact = (string)aDataRow["Soort_contact"];
                        string db = (string)aDataRow["Verkooprelatie_2"];
                        string cr = (string)aDataRow["Inkooprelatie"];
                        string omschrijving = (string)aDataRow["Omschrijving"];
                        // Only "organisatie" gets the organisation link; any other value, null
                        // included, gets the contact person link. Example: contactId 123 of
                        // another type gives mScreenpopUrl + "contactpersoon-prs?CdId=123".
                        string linkurl = soortContact=="organisatie" ? mScreenpopUrl + "organisatie-beknopt-prs?BcId=" + contactId : mScreenpopUrl + "contactpersoon-prs?CdId=" + contactId;
                        // Relation links stay empty when the relation id is missing, so no
                        // half-built URL is stored.
                        string dburl = string.IsNullOrEmpty(db) ? "" : mScreenpopUrl + "verkooprelatie-prs?DbId=" + db;
                        string crurl = string.IsNullOrEmpty(cr) ? "" : mScreenpopUrl + "inkooprelatie-prs?CrId=" + cr;
                        List<string> processedTelNrs = new List<string>();
                        foreach (KeyValuePair<string,string> kv in telnrs) {
                            // The same number under two labels, for example work and mobile both
                            // "0612", yields a single row with the first label seen.
                            if(!processedTelNrs.Contains(kv.Value)) { //Eliminates some duplicates
                                List<string> row = new List<string>();
                                row.Add(contactId.ToString()); //Identifier
                                row.Add(naam ?? ""); //DisplayName
                                row.Add(kv.Value); //PhoneNumber
                                row.Add(kv.Key); //PhoneLabel
                                row.Add(soortContact ?? ""); //Type;
                                row.Add(linkurl); //PopUpUri
                                row.Add(dburl); //RelationPopUpUriDb
                                row.Add(crurl); //RelationPopUpUriCr
                                row.Add(db??""); //DbId
                                row.Add(cr??""); //CrId
                                row.Add(omschrijving??""); //Description
                                // The 11 values follow the column order of CreateDatasourceFields.
                                // Nulls were already replaced with "", so Trim cannot fail here.
                                aList.Add(row.Select(d => d.Trim()).ToArray());
                                processedTelNrs.Add(kv.Value);
                            }
                        }   
                    }
                }
            }
            catch(Exception e) {
                FireLogEvent(TDatasourceLogLevelEnum.Error, "AddPhoneRecords failed to process record; record skipped. Error=" + e.Message + ". Record=" + JsonConvert.SerializeObject(aDataRow));
            }
        }

        /// <summary>
        /// This handles the data modelv1-4 format. 5 onward uses AddPhoneRecords.
        /// </summary>
        /// <param name="aDataRow"></param>
        /// <returns></returns>
        protected string[] CreatePhoneRecordLegacy(JToken aDataRow) {
            try {
                // Column count per legacy version: 6 for blank, "1" or any other value, 7 for "2",
                // 8 for "3" and 10 for "4". All are shorter than the 11 declared fields, which the
                // base class has to accept.
                int itemCount = 6;
                if (mSettings.DatasourceVersion == "4") { itemCount = 10; }
                else if (mSettings.DatasourceVersion == "3") { itemCount = 8; }
                else if (mSettings.DatasourceVersion == "2") { itemCount = 7; }
                string[] item = new string[itemCount];
                // The pre-filled "" values keep untouched columns empty and make the item[5] == ""
                // test below meaningful.
                for (int i = 0; i < itemCount; i++) { item[i] = ""; } //initialize the array to make sure it always contains i rows.

                // Records lacking Number or TypeComm fall through and return null.
                if (aDataRow["Number"] != null && aDataRow["TypeComm"] != null) {
                    string phonenumber = ((object)aDataRow["Number"]).ToString();
                    string phonetypecomm = ((object)aDataRow["TypeComm"]).ToString();
                    string phonetypecommcheck = phonetypecomm.ToLower();

                    // When IntegrationGuid is "", both this check and the phone-type check are
                    // bypassed. Otherwise the number must be non-empty and TypeComm must be a
                    // known phone type.
                    if (IntegrationGuid == "" || phonenumber != "") { //This is a datarecord with phonedata, add it to database
                        if (IntegrationGuid == "" || Array.IndexOf(cKnownTypeCommsPhone, phonetypecommcheck) > -1) {
                            if (aDataRow["ContactId"] != null) item[0] = ((object)aDataRow["ContactId"]).ToString(); //IDENTIFIER
                            if (aDataRow["Name"] != null) item[1] = ((object)aDataRow["Name"]).ToString(); //DISPLAYNAME
                            item[2] = phonenumber; //PHONENUMBER
                            item[3] = phonetypecomm; //PHONELABEL
                            if (aDataRow["TypeContaxct"] != null) {
                                item[4] = ((object)aDataRow["TypeContaxct"]).ToString(); //TYPE
                                // AFD, PER, PRS and AFL give a contact person link and ORG gives
                                // an organisation link. Any other type leaves item[5] empty, and
                                // the row is logged and dropped below.
                                switch (item[4]) {
                                    case "AFD": item[5] = mScreenpopUrl + "contactpersoon-prs?CdId=" + item[0]; break;
                                    case "ORG": item[5] = mScreenpopUrl + "organisatie-beknopt-prs?BcId=" + item[0]; break;
                                    case "PER": item[5] = mScreenpopUrl + "contactpersoon-prs?CdId=" + item[0]; break;
                                    case "PRS": item[5] = mScreenpopUrl + "contactpersoon-prs?CdId=" + item[0]; break;
                                    case "AFL": item[5] = mScreenpopUrl + "contactpersoon-prs?CdId=" + item[0]; break;
                                }
                            }
                            if (item[5] == "") {
                                FireLogEvent(TDatasourceLogLevelEnum.Info, "Empty Url for row " + String.Join(", ", item) + ". Skipping row.");
                                return null;
                            }
                            if (mSettings.DatasourceVersion == "4") {
                                // A missing DbId leaves the URL ending in "DbId=" instead of
                                // empty, unlike AddPhoneRecords. Example: DbId 5001 gives
                                // "...verkooprelatie-prs?DbId=5001".
                                item[6] = mScreenpopUrl + "verkooprelatie-prs?DbId=" + ((object)aDataRow["DbId"] ?? (JToken)"").ToString();//POPUPURIDB
                                item[7] = mScreenpopUrl + "inkooprelatie-prs?CrId=" + ((object)aDataRow["CrId"] ?? (JToken)"").ToString(); //POPUPURICR
                                item[8] = (string)aDataRow["DbId"] ?? ""; //DBID
                                item[9] = (string)aDataRow["CrId"] ?? ""; //CRID
                            }
                            else if (mSettings.DatasourceVersion == "3") {
                                item[6] = mScreenpopUrl + "verkooprelatie-prs?DbId=" + ((object)aDataRow["DbId"] ?? (JToken)"").ToString();//POPUPURIDB
                                item[7] = mScreenpopUrl + "inkooprelatie-prs?CrId=" + ((object)aDataRow["CrId"] ?? (JToken)"").ToString(); //POPUPURICR
                            }
                            else if (mSettings.DatasourceVersion == "2") {
                                item[6] = mScreenpopUrl + "verkooprelatie-prs?DbId=" + ((object)aDataRow["DbId"] ?? (JToken)"").ToString();//POPUPURIDB
                            }
                            return item;
                        }
                        else { //Unknown TypeComm. Datafailures. Datasource not multitype 
                            if (Array.IndexOf(cKnownTypeComms, phonetypecommcheck) < 0 && !mUnknownTypeComms.Contains(phonetypecommcheck)) {
                                mUnknownTypeComms.Add(phonetypecommcheck);
                                FireLogEvent(TDatasourceLogLevelEnum.Warning, "Unable to synchronize some records. Unknown TypeComm: " + phonetypecomm);
                            }
                        }
                    }
                }
            }
            catch {
                
            }
            // Null tells AddDatasourceRows to add nothing. It covers skipped records and
            // exceptions, which the empty catch swallows.
            return null;
        }

        /// <summary>
        /// Declares the 11 columns in the order AddPhoneRecords fills them. Legacy arrays fill the
        /// first 6 to 10 positions in the same order.
        /// </summary>
        protected override void CreateDatasourceFields() {
            AddDatasourceField(new TDatasourceField() { Identifier = "Identifier", FieldLabel = "Identifier", FieldType = TDatasourceFieldTypeEnum.Text });
            AddDatasourceField(new TDatasourceField() { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.String });
            AddDatasourceField(new TDatasourceField() { Identifier = "PhoneNumber", FieldLabel = "PhoneNumber", FieldType = TDatasourceFieldTypeEnum.Phone });
            AddDatasourceField(new TDatasourceField() { Identifier = "PhoneLabel", FieldLabel = "PhoneLabel", FieldType = TDatasourceFieldTypeEnum.Text });
            AddDatasourceField(new TDatasourceField() { Identifier = "Type", FieldLabel = "Type", FieldType = TDatasourceFieldTypeEnum.Text });
            AddDatasourceField(new TDatasourceField() { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.URL });
            AddDatasourceField(new TDatasourceField() { Identifier = "RelationPopUpUriDb", FieldLabel = "RelationPopUpUriDb", FieldType = TDatasourceFieldTypeEnum.URL });
            AddDatasourceField(new TDatasourceField() { Identifier = "RelationPopUpUriCr", FieldLabel = "RelationPopUpUriCr", FieldType = TDatasourceFieldTypeEnum.URL });
            AddDatasourceField(new TDatasourceField() { Identifier = "DbId", FieldLabel = "DbId", FieldType = TDatasourceFieldTypeEnum.Text });
            AddDatasourceField(new TDatasourceField() { Identifier = "CrId", FieldLabel = "CrId", FieldType = TDatasourceFieldTypeEnum.Text });
            AddDatasourceField(new TDatasourceField() { Identifier = "Description", FieldLabel = "Description", FieldType = TDatasourceFieldTypeEnum.Text });
        }

        private HttpWebRequest CreateAFASWebRequest(string aUrl) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(aUrl);

            // The token XML becomes the value of an "AfasToken <base64>" Authorization header on
            // every request built here.
            Byte[] TokenBytes = Encoding.ASCII.GetBytes(string.Format("{0}", mSettings.TokenXml));
            string base64Token = Convert.ToBase64String(TokenBytes);
            request.Headers["Authorization"] = "AfasToken " + base64Token;
            request.ContentType = "application/json ";
            request.Method = "GET";
            return request;
        }

        /// <summary>
        /// Get the first connectorId in the list. If you want a different one specify it manually.
        /// </summary>
        protected void GetConnectorId() {
            // Takes the "id" of the first getConnectors entry. A missing or non-array property
            // leaves mConnectorId unchanged, and InitializeDatasource then rejects it if it is
            // empty. An empty array throws on index 0. Every failure is rethrown as
            // InvalidOperationException carrying only the inner message.
            try {
                HttpWebRequest webrequest = CreateAFASWebRequest(mProfitServicesUrl + "metainfo");
                HttpWebResponse webResponse = (HttpWebResponse)webrequest.GetResponse();
                using(var readStream = new StreamReader(webResponse.GetResponseStream())) {
                    string responseString = readStream.ReadToEnd();
                    JToken jsonResult = JToken.Parse(responseString);
                    JToken jsonConnectorsRows = jsonResult["getConnectors"];
                    if(jsonConnectorsRows!=null && jsonConnectorsRows.Type == JTokenType.Array) {
                        mConnectorId = ((object)(((JToken)jsonConnectorsRows[0])["id"])).ToString();
                    }
                }                
            }
            catch(Exception e) {
                throw new InvalidOperationException("Failed to detect GetConnector Endpoints: " + e.Message);
            }
        }

        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport) {
            // Base initialization runs first; the AFAS-specific checks follow.
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            mSettings = JsonConvert.DeserializeObject<TAFASDatasourceSettings>(aJsonDatasourceSettings);
            // The JSON literal "null" deserializes to null and is rejected here.
            if (mSettings == null) throw new ArgumentException("Invalid AFAS settings.");
            if (string.IsNullOrEmpty(mSettings.TokenXml)) throw new ArgumentNullException("TokenXml");
            if (!string.IsNullOrEmpty(mSettings.ParticipantNumber)) { 
                mProfitServicesUrl = string.Format("https://{0}.rest.afas.online/profitrestservices/", mSettings.ParticipantNumber);
                mScreenpopUrl = string.Format("https://{0}.afasinsite.nl/", mSettings.ParticipantNumber);
            }
            else if (!string.IsNullOrEmpty(mSettings.ProfitServicesUrl) && !string.IsNullOrEmpty(mSettings.InSiteUrl)) { //Custom URL used.
                // Used as entered. Only the InSite URL gets a trailing slash added, so this one
                // must already end in "/" for the "metainfo" and "connectors/" paths to join.
                mProfitServicesUrl = mSettings.ProfitServicesUrl;
                mScreenpopUrl = mSettings.InSiteUrl;
                if (!mScreenpopUrl.EndsWith("/")) mScreenpopUrl += "/";
            }
            else { // FAILED
                throw new Exception("AFAS needs either a ParticipantNumber or both a ProfitServicesUrl and a InSiteUrl");
            }

            // Needs the resolved base URL and the token, so it must follow URL resolution. Without
            // a connector id, initialization fails.
            GetConnectorId();
            if (string.IsNullOrEmpty(mConnectorId)) throw new Exception("Unable to find a connector");
        }

        /// <summary>
        /// Quick check
        /// </summary>
        /// <returns></returns>
        protected bool LegacyConnector() {
            // A blank version counts as legacy. A non-numeric value makes int.Parse throw, which
            // fails the calling row mapping.
            return (string.IsNullOrEmpty(mSettings.DatasourceVersion) || int.Parse(mSettings.DatasourceVersion) < 5);
        }
    }
}
