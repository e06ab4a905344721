/*
 * Abstract endpoint that buffers records and hands them out in portions.
 * GetNextNumberReplicationData first runs the subclass's ReadNextNumberReplicationData. It then
 * takes up to Portion records from the front of UnprocessedRecords, the buffer that subclasses
 * reach through that protected property. HasNext turns false once the buffer is empty after
 * ExportCompleted has been set. Datasource reads HasNext to decide when to stop asking this
 * endpoint.
 */
namespace BravaLor.Datasources {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Exceptions;
    using Support;

    public abstract class DatasourceEndpoint {
        public delegate void EndpointLogEventHandler(LogLevel Level, string LogMessage);
        public delegate void EndpointProgressEventHandler(string Info, int Progress, int Target);

        public event EndpointLogEventHandler OnLog;
        public event EndpointProgressEventHandler OnProgress;

        private LogLevel _loglevel = LogLevel.Info;
        public LogLevel LogLevel {
            get {
                return _loglevel;
            }
            set {
                _loglevel = value;
            }
        }

        /// <summary>
        /// Any failure other than an authorization failure becomes a DatasourceEndpointException
        /// that carries only the original message; Datasource logs these per endpoint and goes on.
        /// </summary>
        public IEnumerable<NumberReplicationDataRecord> GetNextNumberReplicationData(int Portion) {
            try {
                fireLog(LogLevel.Debug, "Get next number replication data, portion size: "+Portion);
                ReadNextNumberReplicationData(Portion);
                return processNumberReplicationData(Portion);
            }
            catch (DatasourceNotAuthorizedException) {
                throw;
            }
            catch (Exception ex) {
                throw new DatasourceEndpointException("Exception in GetNextNumberReplicationData(): " + ex.Message);
            }
        }

        /// <summary>
        /// Returns whatever TestData reports, possibly null, and wraps errors the same way
        /// GetNextNumberReplicationData does.
        /// </summary>
        public int? Test() {
            try {
                fireLog(LogLevel.Debug, "Test endpoint");
                return TestData();
            }
            catch (DatasourceNotAuthorizedException) {
                throw;
            }
            catch (Exception ex) {
                throw new DatasourceEndpointException("Exception in Test(): " + ex.Message);
            }
        }

        protected abstract void ReadNextNumberReplicationData(int Portion);
        protected abstract void ReadNextJsonReplicationData(int Portion);
        protected abstract int? TestData();

        /// <summary>
        /// Starts true and is only ever set to false, by processNumberReplicationData; nothing here
        /// sets it back, so a drained endpoint stays drained.
        /// </summary>
        private bool hasNext = true;
        public bool HasNext {
            get {
                return hasNext;
            }
            private set {
                hasNext = value;
            }
        }

        /// <summary>
        /// Read by processNumberReplicationData: while it is false, an emptied buffer keeps HasNext
        /// true and an empty buffer is an error.
        /// </summary>
        private bool exportCompleted;
        protected bool ExportCompleted {
            get {
                return exportCompleted;
            }
            set {
                exportCompleted = value;
            }
        }

        private List<NumberReplicationDataRecord> unprocessedRecords = new List<NumberReplicationDataRecord>();
        protected List<NumberReplicationDataRecord> UnprocessedRecords {
            get {
                return unprocessedRecords;
            }
            set {
                unprocessedRecords = value;
            }
        }

        /// <summary>
        /// With 750 buffered records and Portion 500, this returns the first 500 and leaves 250.
        /// The next call returns those 250 and, if ExportCompleted is set, turns HasNext false.
        /// GetRange copies the records, so the returned list is unaffected by the removal that
        /// follows.
        /// </summary>
        private List<NumberReplicationDataRecord> processNumberReplicationData(int Portion) {
            try {
                int remainingRecords = UnprocessedRecords.Count();
                // An empty list throws rather than returning nothing, unless the export is
                // complete; the catch below wraps that too.
                if (remainingRecords > 0) {
                    int recordCount = Portion;

                    if (remainingRecords < Portion) {
                        recordCount = remainingRecords;
                    }

                    fireLog(LogLevel.Info, "Processing..");
                    fireLog(LogLevel.Debug, "Unprocessed records: " + remainingRecords + ", process:" + recordCount);
                    List<NumberReplicationDataRecord> processedRecords = unprocessedRecords.GetRange(0, recordCount);

                    UnprocessedRecords.RemoveRange(0, recordCount);
                    remainingRecords = UnprocessedRecords.Count();
                    fireLog(LogLevel.Debug, "Records left unprocessed: " + remainingRecords);

                    if (remainingRecords == 0 && ExportCompleted) {
                        fireLog(LogLevel.Trace, "Replication completed and no more unprocessed records.");
                        hasNext = false;
                    }

                    return processedRecords;
                }

                if (!ExportCompleted)
                    throw new DatasourceEndpointException("No records to process.");

                // The last read brought nothing new: the endpoint is finished.
                hasNext = false;
                return new List<NumberReplicationDataRecord>();
            }
            catch (Exception ex) {
                // This also wraps the exception thrown just above, and
                // GetNextNumberReplicationData then wraps it once more.
                throw new DatasourceEndpointException("Exception occurred in ProcessRecords()", ex);
            }
        }

        protected void fireProgress(string info, int progress, int target)
        {
            if (OnProgress != null)
                OnProgress.Invoke(info, progress, target);

            if (LogLevel >= LogLevel.Trace)
                fireLog(LogLevel.Trace, "Fired Progress info: \"" + info + "\", progress:" + progress + ",  target:" + target);
        }

        /// <summary>
        /// Uses the same threshold rule and type-name prefix as Datasource.fireLog; when Datasource
        /// has subscribed, it relays these through its own fireLog, where its own threshold applies
        /// a second time.
        /// </summary>
        protected void fireLog(LogLevel level, string message)
        {
            if (OnLog != null && this.LogLevel >= level)
                OnLog.Invoke(level, GetType().Name + "> " + message);
        }
    }
}
