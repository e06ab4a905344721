/*
 * Exposes a COM object that exports mailbox contacts through Exchange Web Services. SetSettings
 * stores a username, password and service URL. ExportData, RequestData and Test then each create a
 * fresh ExchangeWebServicesInstance, bind the service, and bind the Contacts folder; the first two
 * also fetch contacts as quoted comma-text rows. Log and progress events from that instance are
 * relayed through FireLog and FireProgress to COM sinks declared by IExchangeWebServicesEvents,
 * and log lines get a timestamp. Only the three settings strings survive between calls, so
 * SetSettings has to come first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Exchange.WebServices.Data;
using System.IO;
using Microsoft.Exchange.WebServices.Autodiscover;

namespace EWSDatasourceDll
{
    /// <summary>
    /// Dual interface, so late-bound script clients and early-bound vtable clients can both call
    /// it. The class exposes only this interface because it uses ClassInterfaceType.None.
    /// </summary>
    [ComVisible(true), Guid("328373B4-B325-4589-98A9-4BF133D4A8EE"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExchangeWebServices
    {
        bool Connected
        {
            get;
        }
        int ExportIndex
        {
            get;
        }
        int RecordCount
        {
            get;
        }
        bool ExportData(string aFileName);
        string RequestData(int aCount);
        void SetSettings(string aSettings);
        string Test();
    }

    /// <summary>
    /// Dispatch-only event interface. ComSourceInterfaces on the class maps the class's OnProgress
    /// and OnLog events to these methods by name, so the names and signatures must stay in step.
    /// </summary>
    [Guid("A732FC12-D0F5-4F12-A8A1-CA010C823142"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), ComVisible(true)]
    public interface IExchangeWebServicesEvents
    {
        void OnProgress(int ExportIndex, int RecordCount);
        void OnLog(string Log);
    }

    /// <summary>
    /// ExchangeWebServicesInstance raises events of these same delegate types, which lets this
    /// class hook its private relay methods straight onto them.
    /// </summary>
    public delegate void ProgressEventHandler(int ExportIndex, int RecordCount);
    public delegate void LogEventHandler(string Log);

    [Guid("94B285F3-4861-4033-B571-FF237647CAB0"), ComSourceInterfaces(typeof(IExchangeWebServicesEvents)), ProgId("ExchangeWebServices"), ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class ExchangeWebServices : IExchangeWebServices
    {
        /// <summary>
        /// Backing fields for the explicit event accessors below. FireProgress and FireLog invoke
        /// these fields directly.
        /// </summary>
        private ProgressEventHandler _OnProgress = null;
        private LogEventHandler _OnLog = null;

        public event ProgressEventHandler OnProgress
        {
            add
            {
                _OnProgress += value;
            }
            remove
            {
                _OnProgress -= value;
            }
        }

        public event LogEventHandler OnLog
        {
            add
            {
                _OnLog += value;
            }
            remove
            {
                _OnLog -= value;
            }
        }

        private string _username = "";

        private string _password = "";

        private string _serviceurl = "";

        public ExchangeWebServices()
        {

        }

        ~ExchangeWebServices()
        {

        }

        #region IExchangeWebServices Members

        /// <summary>
        /// Always false, because no connection is kept between calls; every operation binds anew.
        /// </summary>
        public bool Connected
        {
            get { return false; }
        }

        public int ExportIndex
        {
            get { return 0; }
        }

        public int RecordCount
        {
            get { return 0; }
        }

        /// <summary>
        /// Writes one label header line, then one quoted comma-text line per contact, up to 100000
        /// contacts, to aFileName. It returns true only when the service bind, the folder bind, the
        /// record fetch and the file write all succeed. Each failing stage is logged and yields
        /// false.
        /// </summary>
        public bool ExportData(string aFileName)
        {
            bool result = false;

            FireLog("Start Export");

            ExchangeWebServicesInstance exchangeWebServices = new ExchangeWebServicesInstance();
            // The handlers are attached to a new instance on every call, so progress raised while
            // GetRecords runs reaches this object's OnProgress subscribers.
            exchangeWebServices.OnLog += new LogEventHandler(this.OnLogExchangeInstance);
            exchangeWebServices.OnProgress += new ProgressEventHandler(this.OnProgressExchangeInstance);

            //bind the service
            if (exchangeWebServices.GetServiceBinding(_username, _password, _serviceurl))
            {
                FireLog("GetServiceBinding success");

                //bind the contacts folder
                if (exchangeWebServices.BindContactsFolder())
                {
                    FireLog("BindContactsFolder success");

                    //get the contactrecords
                    List<string> Records = exchangeWebServices.GetRecords(100000);
                    // GetRecords returns null when reading throws. An empty folder still returns a
                    // list holding the header line, so the file is written.
                    if (Records != null)
                    {
                        FireLog("GetRecords success");
                        FireLog("Write to file: '" + aFileName + "'");

                        //write the contactrecords to file
                        try
                        {
                            // WriteAllLines creates the file or overwrites an existing one. Path
                            // or access errors land in the catch below.
                            File.WriteAllLines(aFileName, Records);

                            FireLog("Write to file: '" + aFileName + "' succes");

                            //export is ok
                            result = true;
                        }
                        catch (Exception ex)
                        {
                            FireLog("Write to file: '" + aFileName + "' failed, Exception: " + ex.Message);

                            //export failed
                            result = false;
                        }
                    }
                    else
                    {
                        //export failed
                        FireLog("GetRecords failed");
                        result = false;
                    }
                }
                else
                {
                    //export failed
                    FireLog("BindContactsFolder failed");
                    result = false;
                }
            }
            else
            {
                //export failed
                FireLog("GetServiceBinding failed");
                result = false;
            }

            FireLog("End Export");

            // Removing a newly created delegate works because delegate removal matches on target
            // and method, not on the delegate instance.
            exchangeWebServices.OnLog -= new LogEventHandler(this.OnLogExchangeInstance);
            exchangeWebServices.OnProgress -= new ProgressEventHandler(this.OnProgressExchangeInstance);

            return result;
        }


        /// <summary>
        /// Returns a label line, a column-type map line and up to aCount contact lines, all joined
        /// into one comma-text string. It returns an empty string when either bind fails. If
        /// reading records throws, GetCommaTextRecords returns null and that null is returned as
        /// is.
        /// </summary>
        public string RequestData(int aCount)
        {
            FireLog("Start RequestData");

            string result = "";

            ExchangeWebServicesInstance exchangeWebServices = new ExchangeWebServicesInstance();
            exchangeWebServices.OnLog += new LogEventHandler(this.OnLogExchangeInstance);
            exchangeWebServices.OnProgress += new ProgressEventHandler(this.OnProgressExchangeInstance);

            //bind the service
            if (exchangeWebServices.GetServiceBinding(_username, _password, _serviceurl))
            {
                FireLog("GetServiceBinding success");
                //bind the contacts folder
                if (exchangeWebServices.BindContactsFolder())
                {
                    FireLog("BindContactsFolder success");
                    //get the contactrecords

                    string Records = exchangeWebServices.GetCommaTextRecords(aCount);
                    // The full record text goes to the log, so log output grows with the number of
                    // contacts.
                    FireLog("GetCommaTextRecords: " + Records);

                    result = Records;
                }
                else
                {
                    //export failed
                    FireLog("BindContactsFolder failed");
                    result = "";
                }
            }
            else
            {
                //export failed
                FireLog("GetServiceBinding failed");
                result = "";
            }

            FireLog("End RequestData");

            exchangeWebServices.OnLog -= new LogEventHandler(this.OnLogExchangeInstance);
            exchangeWebServices.OnProgress -= new ProgressEventHandler(this.OnProgressExchangeInstance);

            return result;
        }

        /// <summary>
        /// Expects "key=value" pairs separated by commas; a value runs from the first '=' on. Keys
        /// missing from the string leave earlier values in place. A duplicate key or a pair without
        /// '=' throws, and so does an empty string.
        /// </summary>
        public void SetSettings(string aSettings)
        {
            //Convert comma text serialized properties string to dictionary
            Dictionary<string, string> _settings = new Dictionary<string, string>();
            string[] properties = aSettings.Split(new char[] { ',' });
            foreach (string property in properties)
            {
                _settings.Add(property.Split(new char[] { '=' }, 2)[0], property.Split(new char[] { '=' }, 2)[1]);
            }

            // Key matching is case-sensitive and nothing is trimmed. "Username=x" or "a=1,
            // username=x", with its leading space, changes nothing, and unknown keys are ignored.
            if (_settings.ContainsKey("username")) _username = _settings["username"];

            if (_settings.ContainsKey("password")) _password = _settings["password"];

            if (_settings.ContainsKey("serviceurl")) _serviceurl = _settings["serviceurl"];
        }

        /// <summary>
        /// Returns an empty string when both binds succeed; otherwise it returns a message naming
        /// the step that failed. No records are read.
        /// </summary>
        public string Test()
        {
            FireLog("Starting test");

            string result;

            ExchangeWebServicesInstance exchangeWebServices = new ExchangeWebServicesInstance();
            exchangeWebServices.OnLog += new LogEventHandler(this.OnLogExchangeInstance);

            //bind the service
            if (exchangeWebServices.GetServiceBinding(_username, _password, _serviceurl))
            {
                FireLog("GetServiceBinding success");
                //bind the contacts folder
                if (exchangeWebServices.BindContactsFolder())
                {
                    FireLog("BindContactsFolder success");
                    result = "";
                }
                else
                {
                    //export failed
                    FireLog("BindContactsFolder failed");
                    result = "Bind to contacts folder failed. Check the credentials";
                }
            }
            else
            {
                //export failed
                FireLog("GetServiceBinding failed");
                result = "Service binding failed. Check the credentials and service url.";
                FireLog("Test unsuccesfull: " + result);
            }

            exchangeWebServices.OnLog -= new LogEventHandler(OnLogExchangeInstance);
            exchangeWebServices.OnProgress -= new ProgressEventHandler(OnProgressExchangeInstance);

            return result;
        }

        #endregion

        /// <summary>
        /// Exceptions thrown by a subscriber are swallowed, so a failing COM sink cannot abort an
        /// export. Any handlers after the failing one in the invocation list are skipped for that
        /// call.
        /// </summary>
        protected virtual void FireProgress(int ExportIndex, int RecordCount)
        {
            try
            {
                if (_OnProgress != null)
                {
                    _OnProgress(ExportIndex, RecordCount);
                }
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Instance messages already carry the instance tag, so sinks see the timestamp first, then
        /// the tag, then the text.
        /// </summary>
        private void OnLogExchangeInstance(string Log)
        {
            FireLog(Log);
        }

        private void OnProgressExchangeInstance(int ExportIndex, int RecordCount)
        {
            FireProgress(ExportIndex, RecordCount);
        }

        /// <summary>
        /// The timestamp uses DateTime.Now.ToString() in the current culture's format. Subscriber
        /// exceptions are swallowed as in FireProgress.
        /// </summary>
        protected virtual void FireLog(string Log)
        {
            try
            {
                if (_OnLog != null)
                {
                    _OnLog(System.DateTime.Now.ToString() + ": " + Log);
                }
            }
            catch
            {
                return;
            }
        }

    }

}
