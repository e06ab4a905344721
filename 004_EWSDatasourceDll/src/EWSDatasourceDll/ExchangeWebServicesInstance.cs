/*
 * Wraps one Exchange Web Services session that reads the mailbox's Contacts folder.
 * GetServiceBinding creates the ExchangeService from a given URL or by autodiscover on the
 * username. BindContactsFolder then loads the folder's total count, and the record methods turn
 * contacts into quoted comma-text rows. The calls must come in that order, because the record code
 * reads _service, _contactsfolder and _username set by the earlier steps. Each row uses one column
 * layout: CompleteName properties, one column per PhoneNumberKey value, then StoreId, EntryId and
 * OwaUrl, with a parallel map line giving each column a C or S.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Exchange.WebServices.Data;
using System.Reflection;
using System.Web;
using System.Security.Cryptography;
using System.Deployment.Internal;
using Microsoft.Exchange.WebServices.Autodiscover;

namespace EWSDatasourceDll
{
    class ExchangeWebServicesInstance
    {
        private ExchangeService _service = null;

        private ContactsFolder _contactsfolder = null;

        private string _serviceurl = "";

        private string _autodiscoverurl = "";

        private string _username = "";

        /// <summary>
        /// The label and map lines are built from this cached array. The value loop calls
        /// GetProperties again on the same type.
        /// </summary>
        private PropertyInfo[] _completename = typeof(CompleteName).GetProperties();

        /// <summary>
        /// One phone column per enum value, in the order Enum.GetValues returns them.
        /// </summary>
        private Array _phonenumberkeys = Enum.GetValues(typeof(PhoneNumberKey));


        public event LogEventHandler OnLog;
        public event ProgressEventHandler OnProgress;

        public string ExchangeServiceUrl
        {
            get
            {
                return this._serviceurl;
            }
        }

        /// <summary>
        /// Stores the username for the later store-id and OWA lookups. It returns false when
        /// binding yields null or throws, and logs the exception message.
        /// </summary>
        public bool GetServiceBinding(string Username, string Password, string ExchangeServiceUrl)
        {
            bool result;
            try
            {
                this._username = Username;
                this._service = this.getBinding(Username, Password, ExchangeServiceUrl);
                if (this._service != null)
                {
                    // The Url is read back from the service because autodiscover fills it in when
                    // no URL was given.
                    this._serviceurl = this._service.Url.ToString();
                    this.FireLog("Service URL: " + this._serviceurl);
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            catch (Exception ex)
            {
                this.FireLog(ex.Message);
                result = false;
            }
            return result;
        }

        public bool BindContactsFolder()
        {
            bool result;
            try
            {
                // Only the id and TotalCount are loaded. TotalCount later caps the page size that
                // getContactRecordValues requests.
                this._contactsfolder = ContactsFolder.Bind(this._service, WellKnownFolderName.Contacts, new PropertySet(BasePropertySet.IdOnly, new PropertyDefinitionBase[]
				{
					FolderSchema.TotalCount
				}));
                result = ((this._contactsfolder != null) ? true : false);
            }
            catch (Exception ex)
            {
                this.FireLog(ex.Message);
                if (ex.InnerException != null)
                {
                    this.FireLog(ex.InnerException.Message);
                }
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Returns a one-element list with the quoted label line, or null after logging if building
        /// it throws.
        /// </summary>
        public List<string> GetFieldLabels()
        {
            List<string> result;
            List<string> list = new List<string>();
            try
            {
                list.Add(this.getContactRecordFieldLabels());
            }
            catch (Exception ex)
            {
                this.FireLog(ex.Message);
                result = null;
                return result;
            }
            result = list;
            return result;
        }

        /// <summary>
        /// Returns a one-element list with the C/S map line, or null after logging if building it
        /// throws.
        /// </summary>
        public List<string> GetFieldMap()
        {
            List<string> result;
            List<string> list = new List<string>();
            try
            {
                list.Add(this.getContactRecordFieldMap());
            }
            catch (Exception ex)
            {
                this.FireLog(ex.Message);
                result = null;
                return result;
            }
            result = list;
            return result;
        }

        /// <summary>
        /// The header label line comes first, then one line per contact. Any exception gives null,
        /// so a partial list is never returned.
        /// </summary>
        public List<string> GetRecords(int Count)
        {
            List<string> result;
            List<string> list = new List<string>();
            try
            {
                list.Add(this.getContactRecordFieldLabels());
                list.AddRange(this.getContactRecordValues(Count));
            }
            catch (Exception ex)
            {
                this.FireLog(ex.Message);
                result = null;
                return result;
            }
            result = list;
            return result;
        }

        /// <summary>
        /// Each row is already comma-text and is quoted again as a single field. For example, a row
        /// "A","B" becomes """A"",""B""" inside the result, so readers must unquote twice.
        /// </summary>
        public string GetCommaTextRecords(int Count)
        {
            string result;
            List<string> list = new List<string>();
            try
            {
                list.Add(this.getContactRecordFieldLabels());
                list.Add(this.getContactRecordFieldMap());
                list.AddRange(this.getContactRecordValues(Count));
            }
            catch (Exception ex)
            {
                this.FireLog(ex.Message);
                result = null;
                return result;
            }
            result = this.listToCommaText(list);
            return result;
        }

        /// <summary>
        /// Column names are the CompleteName property names, then the PhoneNumberKey names, then
        /// three fixed names. This count must equal the number of values getContactRecordValues
        /// writes per contact.
        /// </summary>
        private string getContactRecordFieldLabels()
        {
            List<string> list = new List<string>();
            PropertyInfo[] completename = this._completename;
            for (int i = 0; i < completename.Length; i++)
            {
                PropertyInfo propertyInfo = completename[i];
                list.Add(propertyInfo.Name);
            }
            Array phonenumberkeys = this._phonenumberkeys;
            for (int i = 0; i < phonenumberkeys.Length; i++)
            {
                PhoneNumberKey phoneNumberKey = (PhoneNumberKey)phonenumberkeys.GetValue(i);
                list.Add(phoneNumberKey.ToString());
            }
            list.Add("StoreId");
            list.Add("EntryId");
            list.Add("OwaUrl");
            return this.listToCommaText(list);
        }

        /// <summary>
        /// Writes C for each CompleteName column and each fixed column, and S for each phone
        /// column, in the same order and count as the labels.
        /// </summary>
        private string getContactRecordFieldMap()
        {
            List<string> list = new List<string>();
            PropertyInfo[] completename = this._completename;
            for (int i = 0; i < completename.Length; i++)
            {
                PropertyInfo propertyInfo = completename[i];
                list.Add("C");
            }
            Array phonenumberkeys = this._phonenumberkeys;
            for (int i = 0; i < phonenumberkeys.Length; i++)
            {
                PhoneNumberKey phoneNumberKey = (PhoneNumberKey)phonenumberkeys.GetValue(i);
                list.Add("S");
            }
            list.Add("C");
            list.Add("C");
            list.Add("C");
            return this.listToCommaText(list);
        }

        /// <summary>
        /// Fetches one page of items from the Contacts folder with first-class properties, the
        /// store entry id and binary extended property 4095. Each contact becomes a row in the
        /// shared column layout. No further pages are requested.
        /// </summary>
        private List<string> getContactRecordValues(int Count)
        {
            List<string> list = new List<string>();
            PropertyInfo[] properties = typeof(CompleteName).GetProperties();
            Array values = Enum.GetValues(typeof(PhoneNumberKey));
            // Takes the smaller of the two values. With TotalCount 250, a Count of 100000 gives
            // 100 -> wait
            var num = this._contactsfolder.TotalCount < Count ? this._contactsfolder.TotalCount : Count;
            // A page holds at least one item, so an empty folder or a Count of 0 gives no rows.
            if (num < 1) return list;
            ItemView itemView = new ItemView(num);
            PropertySet propertySet = new PropertySet(BasePropertySet.FirstClassProperties);
            ExtendedPropertyDefinition extendedPropertyDefinition = new ExtendedPropertyDefinition(4095, MapiPropertyType.Binary);
            propertySet.Add(ItemSchema.StoreEntryId);
            propertySet.Add(extendedPropertyDefinition);
            itemView.PropertySet = propertySet;
            FindItemsResults<Item> findItemsResults = this._service.FindItems(WellKnownFolderName.Contacts, itemView);
            this.FireLog("Found Items: " + findItemsResults.Count());
            int currentRecord = 0;
            // Computed once per call through autodiscover and repeated on every row.
            string storeId = GetStoreId(this._username, this._service);
            foreach (Item current in findItemsResults)
            {
                // Items that are not Contact objects get no row but still advance progress, so the
                // final progress index can exceed the number of rows.
                if (current is Contact)
                {
                    Contact contact = current as Contact;
                    List<string> list2 = new List<string>();
                    PropertyInfo[] array = properties;
                    for (int i = 0; i < array.Length; i++)
                    {
                        PropertyInfo propertyInfo = array[i];
                        try
                        {
                            // Any exception from the getter or the cast becomes an empty cell,
                            // which keeps the column count fixed. A null value is written as an
                            // empty quoted field by listToCommaText.
                            list2.Add((string)propertyInfo.GetValue(contact.CompleteName, null));
                        }
                        catch
                        {
                            list2.Add("");
                        }
                    }
                    Array array2 = values;
                    for (int i = 0; i < array2.Length; i++)
                    {
                        PhoneNumberKey key = (PhoneNumberKey)array2.GetValue(i);
                        try
                        {
                            // Any exception while reading the number for this key becomes an empty
                            // cell.
                            list2.Add(contact.PhoneNumbers[key]);
                        }
                        catch
                        {
                            list2.Add("");
                        }
                    }
                    list2.Add(storeId);
                    byte[] value = null;
                    string text = ""; //for getting a unique Id in the outlook store
                    bool flag = contact.TryGetProperty<byte[]>(extendedPropertyDefinition, out value);
                    if (flag)
                    {                                                  
                        // Bytes are written as hex with the dashes removed; for example, 0x0A and
                        // 0xFF give "0AFF". The cell stays empty when the property is absent.
                        text = BitConverter.ToString(value).Replace("-", "");
                    }

                    list2.Add(text);
                    // Binds the contact again on the server, which costs one extra request per
                    // row.
                    var oRet = getOWAURLFromContact(contact, this._service, this._username);
                    list2.Add(oRet);
                    string item = this.listToCommaText(list2);
                    this.FireLog("Add contactRecord: " + item);
                    list.Add(item);
                }
                this.FireProgress(++currentRecord, num);
            }
            return list;
        }

        /// <summary>
        /// Builds a hex string from fixed hex segments, then the RPC client server name and the
        /// user DN from autodiscover user settings, each hex-encoded and followed by 00. It returns
        /// an empty string when fewer than two settings come back or an AutodiscoverLocalException
        /// occurs. Other exceptions propagate and make the whole record read fail.
        /// </summary>
        private string GetStoreId(string emEmailAddress, ExchangeService service)
        {
            string result = "";
            try
            {
                // Autodiscover is pointed at the authority of the already-bound EWS URL and reuses
                // that service's credentials.
                AutodiscoverService autodiscoverService = new AutodiscoverService(service.Url.Authority, ExchangeVersion.Exchange2013);
                autodiscoverService.Credentials = service.Credentials;
                autodiscoverService.EnableScpLookup = false;
                autodiscoverService.RedirectionUrlValidationCallback = new AutodiscoverRedirectionUrlValidationCallback(this.redirectionUrlValidationCallback);
                autodiscoverService.PreAuthenticate = true;
                autodiscoverService.KeepAlive = false;
                GetUserSettingsResponse userSettings = autodiscoverService.GetUserSettings(emEmailAddress, new UserSettingName[]
				{
					UserSettingName.UserDN,
					UserSettingName.InternalRpcClientServer
				});
                // Both requested settings are needed for the two lookups below.
                if (userSettings.Settings.Count >= 2)
                {
                    string arg = (string)userSettings.Settings[UserSettingName.UserDN];
                    string arg3 = (string)userSettings.Settings[UserSettingName.InternalRpcClientServer];
                    string text = "00000000";
                    string text2 = "38A1BB1005E5101AA1BB08002B2A56C2";
                    string text3 = "0000";
                    string text4 = "454D534D44422E444C4C00000000"; ///emsmdb.dll + 0x00 as hex bytes
                    string text5 = "00000000";
                    string text6 = "1B55FA20AA6611CD9BC800AA002FC45A";
                    string text7 = "0C000000";
                    // For example, a server name "ab" appends 616200: the two characters in
                    // lower-case hex, then the 00 terminator.
                    result = text + text2 + text3 + text4 + text5 + text6 + text7 + StringToHex(arg3) + "00" + StringToHex(arg) + "00";
                }
            }
            catch (AutodiscoverLocalException ex)
            {
                result = "";
                this.FireLog("AutodiscoverLocalException Message=" + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Writes each char's UTF-16 code as lower-case hex with at least two digits. 'A' gives 41,
        /// and a char above 0xFF gives more than two digits.
        /// </summary>
        private static string StringToHex(string asciiString)
        {
            string text = "";
            string text2 = asciiString;
            for (int i = 0; i < text2.Length; i++)
            {
                char c = text2[i];
                int num = (int)c;
                text += string.Format("{0:x2}", Convert.ToUInt32(num.ToString()));
            }
            return text;
        }

        /// <summary>
        /// Wraps each field in quotes and doubles any inner quotes; a null field becomes "". Fields
        /// are joined by commas with no spaces. For example, say "hi" and null give "say
        /// ""hi""","". An empty list gives an empty string.
        /// </summary>
        private string listToCommaText(List<string> record)
        {
            List<string> list = new List<string>();
            foreach (string current in record)
            {
                if (current != null)
                {
                    list.Add("\"" + current.Replace("\"", "\"\"") + "\"");
                }
                else
                {
                    list.Add("\"\"");
                }
            }
            return string.Join(",", list);
        }

        private string contactPropertyAsString(string Property)
        {
            return Property;
        }

        /// <summary>
        /// Uses the Exchange2010_SP2 schema. A non-empty url is used as given; otherwise
        /// autodiscover resolves the endpoint from the username as an email address. Only
        /// AutodiscoverRemoteException is mapped to null. Other failures throw to
        /// GetServiceBinding, which also returns false.
        /// </summary>
        private ExchangeService getBinding(string username, string password, string url)
        {
            ExchangeService result;
            ExchangeService exchangeService = new ExchangeService(ExchangeVersion.Exchange2010_SP2);
            exchangeService.Credentials = new WebCredentials(username, password);
            try
            {
                if (url != "")
                {
                    exchangeService.Url = new Uri(url);
                }
                else
                {
                    exchangeService.AutodiscoverUrl(username, new AutodiscoverRedirectionUrlValidationCallback(this.redirectionUrlValidationCallback));
                }
            }
            catch (AutodiscoverRemoteException ex)
            {
                this.FireLog(ex.Message);
                result = null;
                return result;
            }
            result = exchangeService;
            return result;
        }

        private string getOWAURLFromContact(Contact contact, ExchangeService service, string username)
        {
            ExchangeServerInfo serverInfo = service.ServerInfo;
            string fragment = string.Empty;
            string uniqueId = contact.Id.UniqueId;
            string result = string.Empty;

            Contact contact2 = Microsoft.Exchange.WebServices.Data.Contact.Bind(service, contact.Id);
            contact2.Load(new PropertySet(BasePropertySet.IdOnly, new PropertyDefinitionBase[]
			{
				ItemSchema.WebClientReadFormQueryString
			}));

            if (serverInfo.MajorVersion == 15 && serverInfo.MajorBuildNumber < 775 && serverInfo.MinorBuildNumber < 9)
            {
                fragment = string.Format("#viewmodel=_y.$Ep&ItemID={0}", HttpUtility.UrlEncode(uniqueId, Encoding.UTF8));

            } else
            {
                fragment = contact2.WebClientReadFormQueryString;
            }
            
            Uri uri = service.Url;
            result = string.Format("{0}://{1}/owa/{2}", uri.Scheme, uri.Host, fragment);
            return result;
        }

        /// <summary>
        /// Accepts only absolute https redirection URLs and records the last one accepted.
        /// Returning false keeps autodiscover from following any other URL.
        /// </summary>
        private bool redirectionUrlValidationCallback(string redirectionUrl)
        {
            Uri redirectionUri;
            if (!Uri.TryCreate(redirectionUrl, UriKind.Absolute, out redirectionUri) || redirectionUri.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }
            this._autodiscoverurl = redirectionUrl;
            return true;
        }

        /// <summary>
        /// Tags each message with the class name so the relayed log shows where it came from.
        /// Subscriber exceptions are swallowed.
        /// </summary>
        protected virtual void FireLog(string Log)
        {
            try
            {
                if (this.OnLog != null)
                {
                    this.OnLog("[ExchangeWebServicesInstance]: " + Log);
                }
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Subscriber exceptions are swallowed so a failing handler cannot stop the record loop.
        /// Handlers after the failing one are skipped for that call.
        /// </summary>
        protected virtual void FireProgress(int ExportIndex, int RecordCount)
        {
            try
            {
                if (this.OnProgress != null)
                {
                    this.OnProgress(ExportIndex, RecordCount);
                }
            }
            catch
            {
                return;
            }
        }
    }
}
