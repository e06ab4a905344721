/*
 * Talks to a GetConnector SOAP service through the connector id CTI_Export and turns its XML rows
 * into quoted comma-separated lines. Connect stores the credentials, creates the proxy and probes
 * it by asking for one row. The other public methods read that proxy, so Connect must return true
 * first. WriteRecordsToFile pages through the data 1000 rows at a time, writing a label row and
 * then appending each page. GetCommaTextRecords builds an in-memory preview of a label row, a
 * field-map row and the first rows. Every page passes through SkipAndTakeGetConnector, which
 * parses XML into AfasCTIExportRecord objects and derives Organization, Contact and ActionUrl; the
 * records are then serialised by AfasOnlineExportRecordsToCommaTextList and listToCommaText.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.XPath;
using AfasOnlineDatasourceDll.nl.afasonline.profitweb;

namespace AfasOnlineDatasourceDll
{
    /// <summary>
    /// Logica voor toegang tot de AfasOnline service
    /// </summary>
    internal class AfasOnlineSoapInstance
    {
        
        private string _environmentId = "";
        private string _userId = "";
        private string _password = "";

        private const string AfasGetConnector = "CTI_Export";

        public event ProgressEventHandler OnProgress;
        public event LogEventHandler OnLog;

        /// <summary>
        /// Holds sixteen entries, one per column in the order
        /// AfasOnlineExportRecordsToCommaTextList writes and one per AfasCTIExportRecord property;
        /// adding a column means extending all three together.
        /// </summary>
        private readonly string[] fieldMap = new string[] { "C", "C", "C", "C", "C", "C", "S", "S", "S", "S", "S", "S", "S", "S", "C", "C" };

        private GetConnector _getconnector;

        /// <summary>
        /// Create a new connection to AfasOnline
        /// </summary>
        public bool Connect(string environmentId, string userId, string password)
        {
            _environmentId = environmentId;
            _userId = userId;
            _password = password;
            _getconnector = new GetConnector();
            // Besides the credentials sent inside each SOAP call, the proxy also carries them as a
            // network credential with the domain "AOL".
            _getconnector.Credentials = new NetworkCredential(_userId, _password, "AOL");
            try
            {
                // Only whether the call throws is checked; the returned XML is ignored, so an
                // environment with no rows still connects successfully.
                string f1 = "<Options><Skip>0</Skip><Take>1</Take></Options>";
                _getconnector.GetDataWithOptions(_environmentId, _userId, _password, string.Empty, AfasGetConnector, string.Empty, f1);
            }
            catch (SoapException werror)
            {
                // The proxy is cleared on failure, so any later paging call on this instance fails
                // and reaches callers as a SystemException.
                _getconnector = null;
                FireLog("SoapException message:" + werror.Message);
                return false;
            }
            catch (Exception utilerr)
            {
                _getconnector = null;
                FireLog("Exception message:" + utilerr.Message);
                return false;
            }
            FireLog("Succesfully tested credentials with GetConnector");
            return true;
        }

        public bool WriteRecordsToFile(string FileName)
        {
            bool res = false;
            List<AfasCTIExportRecord> output;
            List<string> output2 = new List<string>();

            //while not done, get x records from AfasOnline
            int take = 1000;
            int skip = 0;
            int exported = 0;
            bool done = false;

            try
            {
                // WriteAllLines creates or overwrites the file with just the label row. If this
                // fails, the loop still runs, and AppendAllLines creates the file when it is
                // missing.
                output2.Add(getFieldLabels());
                FireLog("Created file: '" + FileName + "' with fieldlabels");
                File.WriteAllLines(FileName, output2);
            }
            catch (Exception fe)
            {
                FireLog("Create file: '" + FileName + "' failed, Exception: " + fe.Message);
                res = false;
            }

            while (!done)
            {
                // This call is outside any try, so a fetch or parse exception leaves this method
                // and reaches the caller.
                output = SkipAndTakeGetConnector(AfasGetConnector, skip, take);
                // Skip advances before the null check, so the next request always starts after the
                // rows just asked for.
                skip += take;
                if (output != null)
                {
                    if (output.Count < take)
                    {
                        done = true;
                    }
                    try
                    {
                        exported += output.Count();
                        output2 = AfasOnlineExportRecordsToCommaTextList(output);
                        FireLog("Append records to file: '" + FileName + "'");
                        File.AppendAllLines(FileName, output2);
                        // Without Force, progress fires only when the running total is a multiple
                        // of 1000: after 1000 and 2000 rows, but not after 2500.
                        FireProgress(exported, -1, false);
                        // The result turns true once any page has been appended, even if a later
                        // append fails.
                        res = true;
                    }
                    catch (Exception fe)
                    {
                        FireLog("Append to file: '" + FileName + "' failed, Exception: " + fe.Message);
                    }
                }
                else
                {
                    done = true;
                }
            }
            // This forced event always fires, even with zero rows, and carries the final total in
            // both arguments.
            FireProgress(exported, exported, true);
            return res;
        }

        public string GetCommaTextRecords(int Count)
        {
            List<string> output = new List<string>();
            try
            {
                // Any exception from labels, map or preview is logged and turns into a null return
                // instead of a throw.
                output.Add(getFieldLabels());
                output.Add(getFieldMap());
                output.AddRange(PreviewRecords(Count));
            }
            catch (Exception ex)
            {
                FireLog(ex.Message);
                return null;
            }
            return listToCommaText(output);
        }

        /// <summary>
        /// Get a comma delmited string of the export field names from the class column labels
        /// </summary>
        private string getFieldLabels()
        {
            // Labels are the property names in the order reflection returns them. Data rows are
            // built in a fixed order elsewhere, and the two line up only while that order matches.
            var recordType = typeof(AfasCTIExportRecord);
            var props = recordType.GetProperties();
            List<string> ListOfProperties = new List<string>();
            foreach (PropertyInfo myPropInfo in props)
            {
                ListOfProperties.Add(myPropInfo.Name);
            }
            return listToCommaText(ListOfProperties);
        }
 
        /// <summary>
        /// Get a comma delimited string from the hardcoded column type array
        /// </summary>
        private string getFieldMap()
        {
            List<string> ListOfProperties = new List<string>();
            foreach (string elem in fieldMap)
            {
                ListOfProperties.Add(elem);
            }
            return listToCommaText(ListOfProperties);
        }

        //Get a maximum X amount of records and return it as a comma delimited list
        private List<string> PreviewRecords(int Requested)
        {
            int amount;
            List<string> output = new List<string>();
            try
            {
                // Requested is passed as Take, so the service sends at most that many rows. If
                // none come back, the null result makes the conversion below throw, the catch
                // rethrows, and GetCommaTextRecords returns null.
                List<AfasCTIExportRecord> items = SkipAndTakeGetConnector(AfasGetConnector, 0, Requested);
                List<string> data = AfasOnlineExportRecordsToCommaTextList(items);
                FireLog("Found records: " + data.Count);
                output.AddRange(data.Take(Requested));
                amount = data.Take(Requested).Count();
            }
            catch (Exception ex)
            {
                output = null;
                throw new SystemException("Exception occured while processing PreviewRecords: " + ex.Message);
            }
            return output;
        }


        private List<AfasCTIExportRecord> SkipAndTakeGetConnector(string Connector, int Skip, int Take)
        {
            List<AfasCTIExportRecord> output = new List<AfasCTIExportRecord>();
            try
            {
                // For Skip 2000 and Take 1000 this yields
                // "<Options><Skip>2000</Skip><Take>1000</Take></Options>".
                string Options = "<Options><Skip>" + Skip + "</Skip><Take>" + Take + "</Take></Options>";
                FireLog("GetDataWithOptions environment=" + _environmentId + ", connector=" + Connector + ", options=" + Options);
                string getconnectorResult = _getconnector.GetDataWithOptions(_environmentId, _userId, _password, string.Empty, Connector, string.Empty, Options);
                Skip += Take;

                MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes((getconnectorResult)));
                // A response that contains a DTD fails to parse, and no external resources are
                // fetched while reading.
                XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                XPathDocument xmlDocument = new XPathDocument(XmlReader.Create(stream, readerSettings));
                XPathNavigator documentNavigator = xmlDocument.CreateNavigator();

                // Each row is a child of the root named after the connector, for example
                // /AfasGetConnector/CTI_Export.
                XPathNodeIterator outputNodes = documentNavigator.Select("/AfasGetConnector/" + Connector);
                FireLog("Amount of records in XML: " + outputNodes.Count);

                if (outputNodes.Count > 0)
                {
                    while (outputNodes.MoveNext())
                    {
                        XPathNavigator nodeNavigator = outputNodes.Current;

                        // XPath string(...) yields "" for a missing element, so none of these
                        // fields is null after parsing.
                        AfasCTIExportRecord Record = new AfasCTIExportRecord
                        {
                            Id = (string)nodeNavigator.Evaluate("string(Id)"),
                            RawName = (string)nodeNavigator.Evaluate("string(Naam)"),
                            RawOrganisation = (string)nodeNavigator.Evaluate("string(Organisatie)"),
                            RawPerson = (string)nodeNavigator.Evaluate("string(Persoon)"),
                            PhoneWork = (string)nodeNavigator.Evaluate("string(TelWerk)"),
                            FaxWork = (string)nodeNavigator.Evaluate("string(FaxWerk)"),
                            ContactPhoneWork = (string)nodeNavigator.Evaluate("string(ContactTelWerk)"),
                            ContactFaxWork = (string)nodeNavigator.Evaluate("string(ContactFaxWerk)"),
                            ContactMobileWork = (string)nodeNavigator.Evaluate("string(ContactMobWerk)"),
                            ContactPhonePrivate = (string)nodeNavigator.Evaluate("string(ContactTelPrive)"),
                            RelPhoneWork = (string)nodeNavigator.Evaluate("string(GekOrgPerTelWerk)"),
                            RelFaxWork = (string)nodeNavigator.Evaluate("string(GekOrgPerFaxWerk)"),
                            ExportType = (string)nodeNavigator.Evaluate("string(Soort_contact)")
                        };

                        // The contact kind decides the derived fields. "Persoon" gives an empty
                        // Organization, RawPerson as Contact and a CdId link. "Organisatie" gives
                        // a BcId link with no Contact. Any unlisted kind is treated like "Afdeling
                        // bij organisatie".
                        switch (Record.ExportType)
                        {
                            case "Afdeling bij organisatie":
                                Record.Organization = Record.RawOrganisation;
                                Record.Contact = string.Empty;
                                Record.ActionUrl = "contactpersoon-beknopt-prs?CdId=" + Record.Id;
                                break;
                            case "Afleveradres":
                                Record.Organization = Record.RawOrganisation;
                                Record.Contact = string.Empty;
                                Record.ActionUrl = "contactpersoon-beknopt-prs?CdId=" + Record.Id;
                                break;
                            case "Organisatie":
                                Record.Organization = Record.RawOrganisation;
                                Record.Contact = string.Empty;
                                Record.ActionUrl = "organisatie-beknopt-prs?BcId=" + Record.Id;
                                break;
                            case "Persoon":
                                Record.Organization = string.Empty;
                                Record.Contact = Record.RawPerson;
                                Record.ActionUrl = "contactpersoon-beknopt-prs?CdId=" + Record.Id;
                                break;
                            case "Persoon bij organisatie":
                                Record.Organization = Record.RawOrganisation;
                                Record.Contact = Record.RawPerson;
                                Record.ActionUrl = "contactpersoon-beknopt-prs?CdId=" + Record.Id;
                                break;
                            default:
                                Record.Organization = Record.RawOrganisation;
                                Record.Contact = string.Empty;
                                Record.ActionUrl = "contactpersoon-beknopt-prs?CdId=" + Record.Id;
                                break;
                        }
                        FireLog("Add record: Id=" + Record.Id + ", Name=" + Record.RawName);
                        output.Add(Record);
                    }
                }
                else
                {
                    // A page without rows returns null rather than an empty list;
                    // WriteRecordsToFile treats this as the end of the data.
                    FireLog("No data in xml result.");
                    return null;
                }
            }
            catch (SoapException werror)
            {
                output = null;
                FireLog("SoapException message:" + werror.Message);
                // The SOAP message goes only to the log; callers see a generic IOException, while
                // other errors are wrapped as SystemException with their message.
                throw new IOException("Failed to communicate with AFAS Online. See SoapException for further details");
            }
            catch (Exception ex)
            {
                output = null;
                FireLog("Exception message:" + ex.Message);
                throw new SystemException("Exception occured while processing AFAS Online skip and take Organisaties: " + ex.Message);
            }
            return output;
        }

        /// <summary>
        /// Every record becomes one line of sixteen quoted fields in a fixed order, which must
        /// match fieldMap and the label row.
        /// </summary>
        private List<String> AfasOnlineExportRecordsToCommaTextList(List<AfasCTIExportRecord> records)
        {
            //Process receveid records to delimited records
            List<string> output = new List<string>();
            foreach (AfasCTIExportRecord Record in records)
            {
                var OutputRecord = new List<string>();
                OutputRecord.Add(Record.Id);
                OutputRecord.Add(Record.Organization);
                OutputRecord.Add(Record.Contact);
                OutputRecord.Add(Record.RawName);
                OutputRecord.Add(Record.RawOrganisation);
                OutputRecord.Add(Record.RawPerson);
                OutputRecord.Add(Record.PhoneWork);
                OutputRecord.Add(Record.FaxWork);
                OutputRecord.Add(Record.ContactPhoneWork);
                OutputRecord.Add(Record.ContactFaxWork);
                OutputRecord.Add(Record.ContactMobileWork);
                OutputRecord.Add(Record.ContactPhonePrivate);
                OutputRecord.Add(Record.RelPhoneWork);
                OutputRecord.Add(Record.RelFaxWork);
                OutputRecord.Add(Record.ExportType);
                OutputRecord.Add(Record.ActionUrl);

                output.Add(listToCommaText(OutputRecord));
            }
            FireLog("Exporting non-duplicates");
            return output;
        }

        private string listToCommaText(List<string> record)
        {
            List<string> recordEncapsulated = new List<string>();

            foreach (string field in record)
            {
                // A null field is written as an empty quoted field, so every line keeps sixteen
                // columns.
                if (field != null)
                {
                    // Embedded quotes are doubled: the value Acme "X" becomes "Acme ""X""", and
                    // ["1", null] joins to "1","".
                    recordEncapsulated.Add("\"" + field.Replace("\"", "\"\"") + "\"");
                }
                else
                {
                    recordEncapsulated.Add("\"\"");
                }
            }
            return string.Join(",", recordEncapsulated);
        }

        protected virtual void FireLog(string Log)
        {
            try
            {
                if (OnLog != null)
                {
                    // AfasOnlineApi adds its timestamp in front, so a client sees "time:
                    // [AfasOnlineSoapInstance]: message".
                    OnLog("[AfasOnlineSoapInstance]: " + Log);
                }
            }
            catch
            {
                //ignore error
            }
        }

        protected virtual void FireProgress(int ExportIndex, int RecordCount, bool Force)
        {
            try
            {
                // Force skips the modulo test, which is how the final event at the end of
                // WriteRecordsToFile always gets through.
                if (ExportIndex % 1000 == 0 || Force)
                {
                    if (OnProgress != null)
                    {
                        OnProgress(ExportIndex, RecordCount);
                    }
                }
            }
            catch
            {
                //ignore error
            }
        }

        /// <summary>
        /// Holds one parsed row as sixteen string properties. Their names, read by reflection, form
        /// the label row of every export and preview.
        /// </summary>
        public class AfasCTIExportRecord
        {
            public string Id { get; set; }

            public string Organization { get; set; }

            public string Contact { get; set; }

            public string RawName { get; set; }

            public string RawOrganisation { get; set; }

            public string RawPerson { get; set; }

            public string PhoneWork { get; set; }

            public string FaxWork { get; set; }

            public string ContactPhoneWork { get; set; }

            public string ContactFaxWork { get; set; }

            public string ContactMobileWork { get; set; }

            public string ContactPhonePrivate { get; set; }

            public string RelPhoneWork { get; set; }

            public string RelFaxWork { get; set; }

            public string ExportType { get; set; }

            public string ActionUrl { get; set; }
        }
    }
}
