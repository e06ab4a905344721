/*
 * Exposes a COM object that stores connection settings and uses them to export records to a file,
 * fetch a preview as comma text, or test a connection. SetSettings fills three credential strings.
 * ExportData, RequestData and Test each build a new AfasOnlineSoapInstance, connect it with those
 * strings and hand the work to it. Log and progress events from that instance are relayed through
 * private handlers to this object's own OnLog and OnProgress events. Log lines get a local
 * timestamp prefix on the way. No connection is kept between calls, so until SetSettings has run
 * every call connects with empty strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AfasOnlineDatasourceDll
{
    /// <summary>
    /// Raised by AfasOnlineSoapInstance with the running count of exported records and -1 as
    /// RecordCount while paging, then once at the end with the total in both arguments.
    /// </summary>
    public delegate void ProgressEventHandler(int ExportIndex, int RecordCount);
    public delegate void LogEventHandler(string Log);

    /// <summary>
    /// A dual interface lets clients call these members either early-bound through the vtable or
    /// late-bound through IDispatch.
    /// </summary>
    [ComVisible(true)]
    [Guid("0B9BBFDD-7B17-42CC-A684-D111AED95EE8")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IAfasOnlineApi
    {
        bool Connected { get; }

        int ExportIndex { get; }

        int RecordCount { get; }

        bool ExportData(string aFileName);

        string RequestData(int aCount);

        void SetSettings(string aSettings);

        string Test();
    }

    /// <summary>
    /// COM event sinks bind to this dispatch-only interface, and ComSourceInterfaces matches its
    /// method names to the class events OnProgress and OnLog by name, so renaming either side
    /// breaks delivery to COM clients.
    /// </summary>
    [ComVisible(true)]
    [Guid("972283FF-C4DF-4AEE-BA37-B9B196B0E77E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IAfasOnlineApiEvents
    {
        // - Support creator to catch events
        void OnProgress(int ExportIndex, int RecordCount);
        void OnLog(string Log);
    }

    /// <summary>
    /// ClassInterfaceType.None exposes only IAfasOnlineApi. Clients create it by the ProgId
    /// "AfasOnlineApi".
    /// </summary>
    [ComVisible(true)]
    [Guid("3A68FBC5-E184-4A03-BA00-02463509F9C8")]
    [ComSourceInterfaces(typeof(IAfasOnlineApiEvents))]
    [ProgId("AfasOnlineApi")]
    [ClassInterface(ClassInterfaceType.None)]
    public class AfasOnlineApi : IAfasOnlineApi
    {
        /// <summary>
        /// Explicit backing delegates let FireProgress and FireLog null-check and invoke the
        /// handler lists directly.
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

        /// <summary>
        /// These three start as "" and change only in SetSettings; every connect reads them.
        /// </summary>
        private string _environmentid = "";

        private string _userid = "";

        private string _password = "";

        #region IAfasOnlineApi Members

        /// <summary>
        /// Returns false whatever calls came before, and ExportIndex and RecordCount below return 0
        /// the same way; progress reaches clients only through OnProgress.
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
        /// Each call connects a fresh instance with its events wired, and unhooks them at the end.
        /// The file gets the label row and values but no field map.
        /// </summary>
        public bool ExportData(string aFileName)
        {
            bool result = false;

            FireLog("Start Export");

            AfasOnlineSoapInstance afasOnline = new AfasOnlineSoapInstance();
            // Handlers are attached before Connect so that its failure messages reach this
            // object's OnLog.
            afasOnline.OnLog += new LogEventHandler(this.OnLogAfasOnlineInstance);
            afasOnline.OnProgress += new ProgressEventHandler(this.OnProgressAfasOnlineInstance);

            if (afasOnline.Connect(_environmentid, _userid, _password))
            {
                FireLog("Connect success");
                try
                {
                    // Exceptions thrown while fetching a page are not caught inside
                    // WriteRecordsToFile, so they surface here and the export reports false.
                    result = afasOnline.WriteRecordsToFile(aFileName);
                }
                catch (Exception ex)
                {
                    FireLog("Export to file: '" + aFileName + "' failed, Exception: " + ex.Message);
                    result = false;
                }
            }
            else
            {
                //export failed
                FireLog("Connect failed");
                result = false;
            }

            FireLog("End Export");

            // Unsubscribing with a new delegate instance works because delegates compare equal
            // when target and method match.
            afasOnline.OnLog -= new LogEventHandler(this.OnLogAfasOnlineInstance);
            afasOnline.OnProgress -= new ProgressEventHandler(this.OnProgressAfasOnlineInstance);

            return result;
        }

        /// <summary>
        /// Returns "" when connecting fails. When reading fails, GetCommaTextRecords returns null and
        /// that null is passed back unchanged.
        /// </summary>
        public string RequestData(int aCount)
        {
            FireLog("Start RequestData");

            string result = "";

            AfasOnlineSoapInstance afasOnline = new AfasOnlineSoapInstance();
            afasOnline.OnLog += new LogEventHandler(this.OnLogAfasOnlineInstance);
            afasOnline.OnProgress += new ProgressEventHandler(this.OnProgressAfasOnlineInstance);

            if (afasOnline.Connect(_environmentid, _userid, _password))
            {
                FireLog("Connect success");
                // The text holds a label row, a field-map row, then at most aCount record rows,
                // joined by listToCommaText.
                result = afasOnline.GetCommaTextRecords(aCount);
            }
            else
            {
                FireLog("Connect failed");
                result = "";
            }

            FireLog("End RequestData");

            afasOnline.OnLog -= new LogEventHandler(this.OnLogAfasOnlineInstance);
            afasOnline.OnProgress -= new ProgressEventHandler(this.OnProgressAfasOnlineInstance);

            return result;
        }

        /// <summary>
        /// Expects "key=value" pairs separated by commas: environmentid, userid and password; a
        /// value runs from the first '=' on. Keys missing from the string leave earlier values in
        /// place. A duplicate key or a pair without
        /// '=' throws, and so does an empty string.
        /// </summary>
        public void SetSettings(string aSettings)
        {
            //Convert comma text serialized properties string to dictionary
            Dictionary<string, string> _settings = new Dictionary<string, string>();
            // Because pairs are split on every comma, a value cannot itself contain a comma;
            // whatever follows a comma is parsed as the next pair.
            string[] properties = aSettings.Split(new char[] { ',' });
            foreach (string property in properties)
            {
                // The limit of 2 keeps later '=' signs in the value: "password=a=b" stores key
                // "password" with value "a=b".
                _settings.Add(property.Split(new char[] { '=' }, 2)[0], property.Split(new char[] { '=' }, 2)[1]);
            }

            // Keys compare case-sensitively, so "UserId=x" does not set _userid, and unknown keys
            // are stored and ignored.
            if (_settings.ContainsKey("environmentid")) _environmentid = _settings["environmentid"];

            if (_settings.ContainsKey("userid")) _userid = _settings["userid"];

            if (_settings.ContainsKey("password")) _password = _settings["password"];
        }

        /// <summary>
        /// Returns "" when Connect succeeds, otherwise a message for the user. Only log events are
        /// forwarded during a test.
        /// </summary>
        public string Test()
        {
            FireLog("Starting test");

            string result;

            AfasOnlineSoapInstance afasOnline = new AfasOnlineSoapInstance();
            // The instance's OnProgress is not hooked here, because Connect only raises log
            // events.
            afasOnline.OnLog += new LogEventHandler(this.OnLogAfasOnlineInstance);

            if (afasOnline.Connect(_environmentid, _userid, _password))
            {
                FireLog("Connect success");
                result = "";
            }
            else
            {
                result = "Connecting to AFAS Online failed. Check the environment id, user id and password.";
                FireLog("Test unsuccesfull: " + result);
            }

            afasOnline.OnLog -= new LogEventHandler(this.OnLogAfasOnlineInstance);

            return result;
        }

        #endregion

        /// <summary>
        /// A throwing client handler is swallowed here so that it cannot abort an export midway.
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

        private void OnLogAfasOnlineInstance(string Log)
        {
            FireLog(Log);
        }

        private void OnProgressAfasOnlineInstance(int ExportIndex, int RecordCount)
        {
            FireProgress(ExportIndex, RecordCount);
        }

        protected virtual void FireLog(string Log)
        {
            try
            {
                if (_OnLog != null)
                {
                    // DateTime.Now.ToString() uses the current culture, so the timestamp format
                    // varies with the machine's settings.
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
