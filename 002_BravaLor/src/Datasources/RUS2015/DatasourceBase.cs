/*
 * Adapts a concrete datasource to the RUS2015 host: each public call logs its name at Debug, runs
 * the matching hook through run, and surfaces any unexpected exception as a DatasourceException.
 * It keeps a private NumberReplicationDataRecordSet as its RecordSet, tracks FinishedReading from
 * portion sizes, and offers two shorthands for fireProgress.
 */
namespace BravaLor.Datasources.RUS2015
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BravaLor.Datasources.Exceptions;
    using BravaLor.Datasources.RUS2015.Support;
    using BravaLor.Datasources.Support;

    /// <summary>
    /// The RUS2015 host's lifecycle: GetInfo, Initialize, AutoCreateFields, PrepareForRead,
    /// GetTotalRecords, ReadNextData until FinishedReading, then FinalizeDatasource. Each public
    /// member hands on to its abstract Datasource* member. A missing authorization and a
    /// DatasourceException pass through; any other failure becomes a DatasourceException.
    /// </summary>
    public abstract class DatasourceBase : Datasource
    {
        /// <summary>
        /// Created once per datasource and handed out by RecordSet, so every reader sees the same
        /// instance.
        /// </summary>
        private readonly NumberReplicationDataRecordSet recordSet = new NumberReplicationDataRecordSet();

        public DatasourceBase() : base(null) { }

        public DatasourceBase(string JsonSettings) : base(JsonSettings) { }

        /// <summary>
        /// The fields to read; null reads all fields. AutoCreateFields fills it.
        /// </summary>
        public IEnumerable<DatasourceField> DatasourceFields { get; set; }

        /// <summary>
        /// Set by ReadNextData once a portion comes back shorter than asked for.
        /// </summary>
        public bool FinishedReading { get; protected set; }

        public object GetInfo(string JsonDatasourceGetInfoRequest)
        {
            return run("GetInfo", () => DatasourceGetInfo(JsonDatasourceGetInfoRequest));
        }

        public string Initialize(string JsonDatasourceSettings, bool FullImport = true)
        {
            return run("Initialize", () => DatasourceInitialize(JsonDatasourceSettings, FullImport));
        }

        public IEnumerable<DatasourceField> AutoCreateFields()
        {
            // ToList runs the hook inside run, so an exception from a lazily enumerated result is
            // caught and wrapped here rather than later, when the host enumerates it.
            return DatasourceFields = run("AutoCreateFields", () => DatasourceAutoCreateFields().ToList());
        }

        public void PrepareForRead()
        {
            // Reset before the hook so that a new read starts out unfinished, even if the hook
            // throws.
            FinishedReading = false;
            // run needs a return value, so the void hook is wrapped in a lambda returning true.
            run("PrepareForRead", () => { DatasourcePrepareForRead(); return true; });
        }

        public int GetTotalRecords()
        {
            return run("GetTotalRecords", () => DatasourceGetTotalRecords());
        }

        public IEnumerable<object> ReadNextData(int Portion)
        {
            List<object> data = run("ReadNextData", () => DatasourceReadNextData(Portion).ToList());
            // A short portion ends reading: asking for 50 and getting 30 sets FinishedReading;
            // getting exactly 50 leaves it false, so one more call, which may return 0 rows, is
            // needed.
            if (data.Count < Portion)
                FinishedReading = true;
            return data;
        }

        public void FinalizeDatasource()
        {
            run("FinalizeDatasource", () => { DatasourceFinalize(); return true; });
        }

        protected abstract object DatasourceGetInfo(string JsonDatasourceGetInfoRequest);
        protected abstract string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);
        protected abstract IEnumerable<DatasourceField> DatasourceAutoCreateFields();
        protected abstract int DatasourceGetTotalRecords();
        protected abstract void DatasourcePrepareForRead();
        protected abstract IEnumerable<object> DatasourceReadNextData(int Portion);
        protected abstract void DatasourceFinalize();

        protected override NumberReplicationDataRecordSet RecordSet {
            get {
                return recordSet;
            }
        }

        protected void fireProgressInfo(string Info)
        {
            fireProgress(Info, 0, -1);
        }

        protected void fireDatasourceEndpointProgressInfo(int Progress, int Target)
        {
            fireProgress("Datasource endpoint progress", Progress, Target);
        }

        /// <summary>
        /// DatasourceNotAuthorizedException and DatasourceException are rethrown unchanged; any
        /// other exception is logged at Error and wrapped with the original as the inner exception,
        /// e.g. an exception with message x becomes a DatasourceException with message Exception:
        /// "x".
        /// </summary>
        private T run<T>(string name, Func<T> action)
        {
            try {
                fireLog(LogLevel.Debug, name + "()");
                return action();
            }
            catch (DatasourceNotAuthorizedException) {
                throw;
            }
            catch (DatasourceException) {
                throw;
            }
            catch (Exception ex) {
                fireLog(LogLevel.Error, "Exception while executing " + name + "(): \"" + ex.Message + "\"");
                throw new DatasourceException("Exception: \"" + ex.Message + "\"", ex);
            }
        }
    }
}
