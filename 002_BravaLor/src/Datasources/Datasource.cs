/*
 * Abstract datasource that pulls number replication records from its endpoints in portions and
 * writes them out as JSON lines or comma text. A subclass supplies the RecordSet object.
 * getNextNumberReplicationDataRecordSet empties that one shared set, refills it from Endpoints in
 * list order up to the requested portion, and updates HasNext. Preview, ToFiles,
 * BridelixComDllPreview and BridelixComDllToFile all read from it. Because every call reuses the
 * same set, callers must consume its records before asking for the next portion. Failures are
 * logged through OnLog and wrapped in DatasourceException, except authorization failures and
 * writeToFile's catch-all.
 */
namespace BravaLor.Datasources {
    using System;
    using System.Collections.Generic;
    using Support;
    using Exceptions;
    using Newtonsoft.Json;
    using System.IO;
    using System.Linq;

    public abstract class Datasource : Interface.IDatasource
    {
        public delegate void DatasourceLogEventHandler(LogLevel Level, string LogMessage);
        public delegate void DatasourceProgressEventHandler(string Info, int Progress, int? Target);

        public event DatasourceProgressEventHandler OnProgress;
        public event DatasourceLogEventHandler      OnLog;

        public LogLevel LogLevel {
            get {
                return loglevel;
            }
            set {
                loglevel = value;
            }
        }

        protected List<DatasourceEndpoint> Endpoints {
            get {
                return endpoints;
            }
        }

        /// <summary>
        /// Starts true so that the first fetch runs; in this class only
        /// getNextNumberReplicationDataRecordSet changes it, setting it false once no endpoint
        /// reports more data.
        /// </summary>
        public bool HasNext {
            get {
                return hasNext;
            }
            protected set {
                hasNext = value;
            }
        }

        protected string Settings {
            get {
                return jsonSettings;
            }
        }

        /// <summary>
        /// The raw settings string from the constructor, exposed to subclasses through Settings;
        /// nothing here parses it.
        /// </summary>
        private readonly string jsonSettings;
        /// <summary>
        /// Default threshold for fireLog, also copied onto each endpoint by testDatasource.
        /// </summary>
        private LogLevel loglevel = LogLevel.Info;
        private List<DatasourceEndpoint> endpoints = new List<DatasourceEndpoint>();
        private bool hasNext = true;

        public Datasource(string JsonSettings) {
            jsonSettings = JsonSettings;
        }

        public void Test() {
            fireLog(LogLevel.Info, "Datasource Test()");
            testDatasource();
        }

        /// <summary>
        /// The next Count records, one JSON object a line, as ToFiles writes them.
        /// </summary>
        public string Preview(int Count = 100) {
            // This fetches a real portion, so it advances the endpoints and HasNext just like an
            // export does, and later calls do not return the previewed records again.
            return string.Join(Environment.NewLine, getNextNumberReplicationDataRecordSet(Count).Records.Select(record => record.AsJSON()));
        }

        public IEnumerable<string> ToFiles(string Path, string Name, int RecordsPerFile) {
            return writeToFile(Path, Name, RecordsPerFile);
        }
        
        /// <summary>
        /// Returns one comma-text string whose fields are whole lines: the column-name line, the
        /// one-character format line, then one line per record. Each line is quoted a second time
        /// by listToCommaText, so a header line "a","b" becomes the field """a"",""b""".
        /// </summary>
        public virtual string BridelixComDllPreview(int Count)
        {
            NumberReplicationDataRecordSet RecordSet = getNextNumberReplicationDataRecordSet(Count);

            List<string> tempResult = new List<string>();

            if(RecordSet != null)
            {
                tempResult.AddRange(
                    serializePreviewColumnsToCommaTextString(RecordSet.Columns));

                foreach(NumberReplicationDataRecord record in RecordSet.Records)
                {
                    tempResult.Add(record.AsCommaText());
                }
            }

            return listToCommaText(tempResult);
        }

        /// <summary>
        /// Exports every remaining record to one comma-text file: a line of column names first,
        /// then records fetched 500 at a time until HasNext turns false.
        /// </summary>
        public virtual bool BridelixComDllToFile(string FileName)
        {           
            try
            {
                int totalRecordsWritten = 0;
                bool firstIteration = true;

                while(HasNext)
                {
                    NumberReplicationDataRecordSet RecordSet = getNextNumberReplicationDataRecordSet(500);

                    if (firstIteration)
                    {
                        // WriteAllLines replaces any existing file, so an earlier export under the
                        // same name is overwritten by the header line; later portions are only
                        // appended.
                        File.WriteAllLines(FileName, serializeExportColumnsToCommaTextString(RecordSet.Columns));
                        firstIteration = false;
                    }

                    List<string> tempResult = new List<string>();
                    foreach(NumberReplicationDataRecord record in RecordSet.Records) {
                        tempResult.Add(record.AsCommaText());
                    }
                            
                    File.AppendAllLines(FileName, tempResult);

                    // The running total drives progress; the target of -1 is the same value
                    // DatasourceBridelixComDll uses when no target is known.
                    totalRecordsWritten += RecordSet.Records.Count();
                    fireProgress("NumberReplicationDataRecords added", totalRecordsWritten, -1);                    
                }

                fireLog(LogLevel.Info, "Created file: \""+FileName+"\"");
                return true;
            }
            catch (Exceptions.DatasourceNotAuthorizedException) {
                // Authorization failures and already-wrapped datasource failures pass through
                // unchanged; anything else, such as an I/O error, is logged and wrapped.
                throw;
            }
            catch (Exceptions.DatasourceException) {
                throw;
            }
            catch (Exception ex) {
                fireLog(LogLevel.Error, "Create file: \""+FileName+"\" failed, Exception: "+ex.Message);
                throw new DatasourceException("Exception while executing BridelixComDllToFile(): ", ex);                    
            }
        }

        /// <summary>
        /// Tests each endpoint in turn after giving it this source's LogLevel. A
        /// DatasourceEndpointException from one endpoint is logged and the rest are still tested.
        /// An authorization failure ends the loop and propagates unchanged.
        /// </summary>
        protected void testDatasource()
        {
            try {                
                fireLog(LogLevel.Debug, "testDatasource()");
                foreach (DatasourceEndpoint endpoint in Endpoints) {
                    try {
                        endpoint.LogLevel = LogLevel;
                        // Removing the handler before adding it keeps a single subscription when
                        // Test runs more than once, so endpoint messages are not relayed twice.
                        endpoint.OnLog -= new DatasourceEndpoint.EndpointLogEventHandler(datasourceEndpointOnLog);
                        endpoint.OnLog += new DatasourceEndpoint.EndpointLogEventHandler(datasourceEndpointOnLog);
                        endpoint.Test();
                    }                    
                    catch (DatasourceEndpointException ex) {
                        fireLog(LogLevel.Error, "Exception in endpoint: "+endpoint.ToString()+", Message: "+ex.Message);
                    }
                }
            }
            catch (DatasourceNotAuthorizedException) {
                throw;
            }
            catch (DatasourceEndpointException ex) {
                throw new DatasourceException("DatasourceEndpointException: \"" + ex.Message + "\"", ex);
            }
            catch (Exception ex) {
                fireLog(LogLevel.Error, "Exception while executing testDatasource(): \"" + ex.Message + "\"");
                throw new DatasourceException("Exception: \"" + ex.Message + "\"", ex);
            }            
        }

        /// <summary>
        /// Refills the shared RecordSet from the endpoints until it holds Portion records, then
        /// returns that same object. With Portion 500, an endpoint that yields 300 and then runs
        /// dry is followed by the next endpoint, which is asked for 200.
        /// </summary>
        protected NumberReplicationDataRecordSet getNextNumberReplicationDataRecordSet(int Portion)
        {
            fireLog(LogLevel.Debug, "getNextNumberReplicationDataRecordSet() Portion:"+Portion);

            // When the subclass gives no RecordSet, this throws instead of returning null.
            if(RecordSet != null)
            {
                try {
                    // Clear any records in the RecordSet from previous operations
                    RecordSet.Records.Clear();
                    
                    bool portionSatisfied = false;
                    bool allEndpointsHasNoNext = true;

                    foreach (DatasourceEndpoint endpoint in endpoints)
                    {
                        try 
                        {
                            // Each request asks only for the shortfall, and an endpoint never
                            // returns more than it is asked for, so the count lands on Portion
                            // exactly and an equality test is enough; once the portion is filled,
                            // later endpoints fetch nothing.
                            while(endpoint.HasNext && !portionSatisfied) {
                                IEnumerable<NumberReplicationDataRecord> records = endpoint.GetNextNumberReplicationData(Portion - RecordSet.Records.Count());
                                RecordSet.Records.AddRange(records);

                                if(RecordSet.Records.Count() == Portion)
                                    portionSatisfied = true;
                            }

                            // This check also runs for endpoints skipped after the portion filled,
                            // so HasNext stays true while any endpoint still has data.
                            if(endpoint.HasNext)
                                allEndpointsHasNoNext = false;
                        }
                        catch (DatasourceEndpointException ex) {
                            // This also catches an endpoint whose queue was empty before its
                            // export completed. A throwing endpoint skips the HasNext check, so it
                            // cannot keep this source's HasNext true.
                            fireLog(LogLevel.Error, "Exception in endpoint: "+endpoint.ToString()+", Message: "+ex.Message);
                        }
                    }
                    HasNext = !allEndpointsHasNoNext;
                }
                catch (DatasourceNotAuthorizedException) {
                    throw;
                }
                catch (DatasourceEndpointException ex) {
                    throw new DatasourceException("DatasourceEndpointException: \"" + ex.Message + "\"", ex);
                }
                catch (Exception ex) {
                    fireLog(LogLevel.Error, "Exception while executing getNextNumberReplicationDataRecordSet(): \"" + ex.Message + "\"");
                    throw new DatasourceException("Exception: \"" + ex.Message + "\"", ex);
                }            
            }
            else
            {
                throw new DatasourceException("RecordSet property is undefined");
            }

            return RecordSet;
        }

        protected abstract NumberReplicationDataRecordSet RecordSet {
            get;
        }

        protected void datasourceEndpointOnProgress(string Info, int Progress, int Target)
        {
            fireProgress(Info, Progress, Target);
        }

        protected void datasourceEndpointOnLog(LogLevel Level, string LogMessage)
        {
            fireLog(Level, LogMessage);
        }        

        /// <summary>
        /// Raises OnProgress, then at Trace level also logs a bare "Progress" entry.
        /// </summary>
        protected void fireProgress(string info, int progress, int target)
        {
            if (OnProgress != null)
                OnProgress.Invoke(info, progress, target);

            if(LogLevel >= LogLevel.Trace)
                fireLog(LogLevel.Trace, "Progress");
        }

        /// <summary>
        /// A message goes out only when the configured LogLevel compares at least as high as the
        /// message's level. It is prefixed with the runtime type name, so a subclass named MySource
        /// logs "MySource&gt; text".
        /// </summary>
        protected void fireLog(LogLevel level, string message)
        {
            if(OnLog != null && this.LogLevel >= level)
                OnLog.Invoke(level, GetType().Name+"> "+message);
        }

        /// <summary>
        /// Returns two comma-text lines: the column names, then one character per column made by
        /// casting the FieldType value to char, so a value of 65 gives "A".
        /// </summary>
        protected IEnumerable<string> serializePreviewColumnsToCommaTextString(
            IEnumerable<NumberReplicationDataColumn> columns
        )
        {
            List<string> result          = new List<string>();
            List<string> columnHeaders   = new List<string>();
            List<string> columnFormats   = new List<string>();

            foreach (NumberReplicationDataColumn column in columns)
            {
                columnHeaders.Add(column.ColumnName);
                columnFormats.Add(((char)((int)column.FieldType)).ToString());
            }

            result.Add(listToCommaText(columnHeaders));
            result.Add(listToCommaText(columnFormats));
            
            return result;
        }

        /// <summary>
        /// Same as the preview header but without the format line; BridelixComDllToFile writes it
        /// once at the top of its file.
        /// </summary>
        protected IEnumerable<string> serializeExportColumnsToCommaTextString(
            IEnumerable<NumberReplicationDataColumn> columns
        )
        {
            List<string> result          = new List<string>();
            List<string> columnHeaders   = new List<string>();

            foreach (NumberReplicationDataColumn column in columns)
            {
                columnHeaders.Add(column.ColumnName);
            }

            result.Add(listToCommaText(columnHeaders));
            
            return result;
        }

        /// <summary>
        /// Quotes every value with inner quotes doubled and turns null into an empty quoted field,
        /// then joins the fields with commas.
        /// </summary>
        protected string listToCommaText(IEnumerable<string> record)
        {
            List<string> formattedList = new List<string>();

            foreach (string val in record) {
                if(val != null) {
                    formattedList.Add("\"" + val.Replace("\"", "\"\"") + "\"");   
                    continue;
                }
            
                formattedList.Add("\"\"");
            }

            return string.Join(",", formattedList);            
        }

        /// <summary>
        /// Writes one numbered UTF-8 file of JSON lines per portion, named as name plus a
        /// four-digit index, so "exp" gives exp0000.txt, exp0001.txt and so on. It stops after a
        /// portion smaller than recordsPerFile. When the data ends exactly on a portion boundary,
        /// the next pass finds zero records and still creates an empty file before stopping.
        /// </summary>
        private IEnumerable<string> writeToFile(string path, string name, int recordsPerFile) {
            List<string> resultFiles    = new List<string>();
            bool stopWriting            = false;
            int fileIndex               = 0;

            try
            {
                while(!stopWriting) {
                    var dataRecordSet = getNextNumberReplicationDataRecordSet(recordsPerFile);
                    if(dataRecordSet != null)
                    {
                        var records = new List<string>();
                        foreach (NumberReplicationDataRecord record in dataRecordSet.Records) {
                            records.Add(record.AsJSON());
                        }

                        string counter = fileIndex++.ToString("D4");

                        string resultFileName = Path.Combine(path, (name+counter+".txt"));
                    
                        // AppendAllLines adds to a file that already exists under that name rather
                        // than replacing it.
                        File.AppendAllLines(resultFileName, records, System.Text.Encoding.UTF8);
                        resultFiles.Add(resultFileName);

                        if(dataRecordSet.Records.Count() < recordsPerFile) {
                            stopWriting = true;
                        }
                    }
                    else
                    {
                        stopWriting = true;
                    }
                }
            }
            catch
            {
                // Any failure, an authorization failure included, ends the export with a null
                // result; files already written stay on disk and are not reported.
                return null;
            }

            return resultFiles;
        }
    }
}
