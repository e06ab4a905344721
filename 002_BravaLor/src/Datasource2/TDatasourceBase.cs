using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace BravaLor.Datasource2
{
    public delegate void TDatasourceLogEvent(TDatasourceBase aSender, TDatasourceLogLevelEnum aLevel, string aMessage);
    public delegate void TDatasourceProgressEvent(TDatasourceBase aSender, TDatasourceStatusEnum aStatus, int aIndex, int? aTotal);

    /// <summary>
    /// The base of the RUCS2017 datasources. The host side, in the order a host calls it:
    /// <list type="number">
    /// <item>create the datasource (parameterless constructor); subscribe to OnLog(sender, level,
    /// message) and OnProgress(sender, status, index, total).</item>
    /// <item>set IntegrationGuid: the integration's id, or "" (the default) while the settings are
    /// only being tried.</item>
    /// <item>Initialize(settingsJson, fullImport): runs the datasource's InitializeDatasource (sign-in,
    /// checks); its exceptions reach the host with the datasource's own message. Clears Failed.</item>
    /// <item>GetFields(): the columns (CreateDatasourceFields), in row order.</item>
    /// <item>GetData(new TDatasourceDataRequest { RequestSize = n }): the rows, one list a batch,
    /// enumerated lazily: ValidateGetDataRequest, GetTotal, then AddDatasourceRows until it returns
    /// false; a batch is handed over when it holds rows, the last one included.</item>
    /// <item>Failed: true when the datasource reported that the import did not complete (then the
    /// host does not mark the run as done).</item>
    /// <item>GetInfo(key): the datasource's answer to a named question (DatasourceGetInfo), null when
    /// it has none; Caption names the datasource.</item>
    /// </list>
    /// A datasource overrides InitializeDatasource (calling base first), CreateDatasourceFields (with
    /// AddDatasourceField) and AddDatasourceRows; optionally ValidateGetDataRequest, GetTotal,
    /// DatasourceGetInfo, DatasourceCaption, PerformHttpRequestBeforeRepeat and PerformHttpRequestPrepareRepeat. It reports through
    /// FireLogEvent, FireProgressInfoEvent and Failed, and may send requests through PerformHttpRequest.
    /// </summary>
    public abstract class TDatasourceBase
    {
        public event TDatasourceLogEvent OnLog;
        public event TDatasourceProgressEvent OnProgress;

        private readonly List<TDatasourceField> mFields = new List<TDatasourceField>();

        /// <summary>
        /// The integration's id; empty while the settings are only being tried.
        /// </summary>
        public string IntegrationGuid { get; set; } = "";

        /// <summary>
        /// Set by the datasource when the import did not complete.
        /// </summary>
        public bool Failed { get; protected set; }

        public string Caption => DatasourceCaption();

        public void Initialize(string aJsonDatasourceSettings, bool aFullImport = true)
        {
            Failed = false;
            InitializeDatasource(aJsonDatasourceSettings, aFullImport);
        }

        public List<TDatasourceField> GetFields()
        {
            mFields.Clear();
            CreateDatasourceFields();
            return mFields.ToList();
        }

        public IEnumerable<List<string[]>> GetData(TDatasourceDataRequest aRequest)
        {
            if (!ValidateGetDataRequest(aRequest))
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Invalid data request");
                Failed = true;
                yield break;
            }
            int? lTotal = GetTotal();
            int lIndex = 0;
            bool lMore;
            do
            {
                List<string[]> lList = new List<string[]>();
                lMore = AddDatasourceRows(ref lIndex, aRequest.RequestSize, lTotal, lList);
                if (lList.Count > 0)
                {
                    yield return lList;
                }
            } while (lMore);
        }

        public object GetInfo(string aInfo)
        {
            return DatasourceGetInfo(aInfo);
        }

        protected virtual void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
        }

        protected abstract void CreateDatasourceFields();

        /// <summary>
        /// Adds the next rows to aList (values in field order) and moves aIndex on; returns false when
        /// there are no more rows after these.
        /// </summary>
        protected abstract bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList);

        protected virtual bool ValidateGetDataRequest(TDatasourceDataRequest aRequest)
        {
            return true;
        }

        /// <summary>
        /// The number of records expected, or null when unknown.
        /// </summary>
        protected virtual int? GetTotal()
        {
            return null;
        }

        protected virtual object DatasourceGetInfo(string aInfo)
        {
            return null;
        }

        protected virtual string DatasourceCaption()
        {
            return GetType().Name;
        }

        protected void AddDatasourceField(TDatasourceField aField)
        {
            mFields.Add(aField);
        }

        protected void FireLogEvent(TDatasourceLogLevelEnum aLevel, string aMessage)
        {
            OnLog?.Invoke(this, aLevel, aMessage);
        }

        protected void FireProgressInfoEvent(TDatasourceStatusEnum aStatus, int aIndex, int? aTotal)
        {
            OnProgress?.Invoke(this, aStatus, aIndex, aTotal);
        }

        /// <summary>
        /// Sends aRequest and reads the answer: aResponseStatus (WebExceptionStatus.Success when an
        /// answer came without error), aResponseCode (null when no answer came) and aResponseBody.
        /// Returns true on a 2xx answer. A failed request is repeated once for each delay in
        /// aRepeatDelays (ms, waited before the repeat) when its status code is in aRepeatStatusCodes,
        /// or it is any HTTP error and aRepeatOnHttpError, or no answer came and aRepeatOnNoResponse;
        /// and only when PerformHttpRequestBeforeRepeat then says true. The repeat sends a fresh copy
        /// of the request (url, method, headers, timeout; a body written to the request is not
        /// copied), given to PerformHttpRequestPrepareRepeat first.
        /// </summary>
        protected bool PerformHttpRequest(HttpWebRequest aRequest, HttpStatusCode[] aRepeatStatusCodes, bool aRepeatOnHttpError, bool aRepeatOnNoResponse, int[] aRepeatDelays,
            ref WebExceptionStatus aResponseStatus, ref HttpStatusCode? aResponseCode, ref string aResponseBody)
        {
            HttpWebRequest lRequest = aRequest;
            for (int lAttempt = 0; ; lAttempt++)
            {
                aResponseCode = null;
                aResponseBody = null;
                try
                {
                    using (HttpWebResponse lResponse = (HttpWebResponse)lRequest.GetResponse())
                    {
                        aResponseStatus = WebExceptionStatus.Success;
                        aResponseCode = lResponse.StatusCode;
                        aResponseBody = ReadResponseBody(lResponse);
                    }
                    if ((int)aResponseCode >= 200 && (int)aResponseCode < 300)
                    {
                        return true;
                    }
                }
                catch (WebException e)
                {
                    aResponseStatus = e.Status;
                    if (e.Response is HttpWebResponse lResponse)
                    {
                        using (lResponse)
                        {
                            aResponseCode = lResponse.StatusCode;
                            aResponseBody = ReadResponseBody(lResponse);
                        }
                    }
                }

                bool lRepeat = aRepeatDelays != null && lAttempt < aRepeatDelays.Length &&
                    (aResponseCode.HasValue
                        ? aRepeatOnHttpError || (aRepeatStatusCodes != null && aRepeatStatusCodes.Contains(aResponseCode.Value))
                        : aRepeatOnNoResponse);
                if (!lRepeat)
                {
                    return false;
                }
                FireLogEvent(TDatasourceLogLevelEnum.Debug, "Request " + lRequest.RequestUri + " failed (" + aResponseStatus + " " + aResponseCode + "); repeating in " + aRepeatDelays[lAttempt] + " ms");
                Thread.Sleep(aRepeatDelays[lAttempt]);
                if (!PerformHttpRequestBeforeRepeat(aResponseStatus, aResponseCode, aResponseBody))
                {
                    return false;
                }
                lRequest = CopyHttpRequest(lRequest);
                PerformHttpRequestPrepareRepeat(lRequest);
            }
        }

        /// <summary>
        /// Asked before each repeat of PerformHttpRequest, with the failed attempt's outcome; the
        /// request is repeated only on true.
        /// </summary>
        protected virtual bool PerformHttpRequestBeforeRepeat(WebExceptionStatus aResponseStatus, HttpStatusCode? aResponseCode, string aResponseBody)
        {
            return true;
        }

        /// <summary>
        /// Given the fresh copy before it is sent as the repeat, so the datasource can put in what
        /// PerformHttpRequestBeforeRepeat changed (e.g. a refreshed token in a header).
        /// </summary>
        protected virtual void PerformHttpRequestPrepareRepeat(HttpWebRequest aRequest)
        {
        }

        private static string ReadResponseBody(HttpWebResponse aResponse)
        {
            using (Stream lStream = aResponse.GetResponseStream())
            {
                if (lStream == null)
                {
                    return null;
                }
                using (StreamReader lReader = new StreamReader(lStream))
                {
                    return lReader.ReadToEnd();
                }
            }
        }

        private static HttpWebRequest CopyHttpRequest(HttpWebRequest aRequest)
        {
            HttpWebRequest lCopy = (HttpWebRequest)WebRequest.Create(aRequest.RequestUri);
            lCopy.Method = aRequest.Method;
            lCopy.Timeout = aRequest.Timeout;
            lCopy.Accept = aRequest.Accept;
            lCopy.ContentType = aRequest.ContentType;
            lCopy.UserAgent = aRequest.UserAgent;
            foreach (string lKey in aRequest.Headers.AllKeys)
            {
                if (!WebHeaderCollection.IsRestricted(lKey))
                {
                    lCopy.Headers[lKey] = aRequest.Headers[lKey];
                }
            }
            if (aRequest.Method != "GET" && aRequest.Method != "HEAD")
            {
                lCopy.ContentLength = 0;
            }
            return lCopy;
        }
    }
}
