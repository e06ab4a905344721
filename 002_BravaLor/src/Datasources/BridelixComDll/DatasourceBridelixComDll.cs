/*
 * Abstract base for a datasource behind the BridelixComDll interface, plus a comma-text quoting
 * helper. Subclasses implement export, request, settings and test. The protected
 * datasource_OnProgress and datasource_OnLog methods match the signatures of Datasource's progress
 * and log delegates, so they can be attached to a Datasource's events. They relay those events as
 * this class's simpler OnProgress and OnLog events.
 */
namespace BravaLor.Datasources.BridelixComDll
{
    using System;
    using Interface;
    using Support;

    public abstract class DatasourceBridelixComDll : IDatasourceBridelixComDll
    {
        public abstract bool ExportData(string aFileName);
        public abstract string RequestData(int aCount);
        public abstract void SetSettings(string aSettings);
        public abstract string Test();

        private string jsonSettings;
        public string JsonSettings { get { return jsonSettings; } set { jsonSettings = value; } }

        public delegate void DatasourceBridelixComDllProgressEventHandler(int ExportIndex, int RecordCount);
        public delegate void DatasourceBridelixComDllLogEventHandler(string Log);
                        
        public event DatasourceBridelixComDllProgressEventHandler OnProgress;
        public event DatasourceBridelixComDllLogEventHandler OnLog;

        protected void datasource_OnProgress(string Info, int Progress, int? Target)
        {
            // A missing target becomes -1 so that handlers always get a plain int; for example
            // ("x", 40, null) fires (40, -1).
            if (Target == null)
            {
                fireProgress(Progress, -1);
            }
            else
            {
                fireProgress(Progress, (int)Target);
            }
        }

        protected void datasource_OnLog(LogLevel Level, string LogMessage)
        {
            // The level's enum name goes in brackets, and fireLog then prefixes the local
            // timestamp, giving "<time>: [Error]: msg".
            fireLog("[" + Level.ToString() + "]: " + LogMessage);
        }

        protected void fireProgress(int ExportIndex, int RecordCount) {
            if(OnProgress != null)
                OnProgress.Invoke(ExportIndex, RecordCount);            
        }

        protected void fireLog(string Log) {
            if(OnLog != null)
                OnLog.Invoke(DateTime.Now.ToString() + ": " + Log);            
        }
    }

    public static class BridelixSupport 
    {
        /// <summary>
        /// Each value is wrapped in quotes with any inner quotes doubled, and null becomes an empty
        /// quoted field, so [a"b, null] gives "a""b","".
        /// </summary>
        public static string listToCommaText(System.Collections.Generic.IEnumerable<string> record)
        {
            System.Collections.Generic.List<string> formattedList = new System.Collections.Generic.List<string>();

            foreach (string val in record) {
                if(val != null) {
                    formattedList.Add("\"" + val.Replace("\"", "\"\"") + "\"");   
                    continue;
                }
            
                formattedList.Add("\"\"");
            }

            return string.Join(",", formattedList);            
        }
    }
}
