/*
 * Signals an authorization failure. GetNextNumberReplicationData, Test, testDatasource and
 * BridelixComDllToFile rethrow it unchanged rather than wrapping it, so callers can tell it apart
 * from other failures.
 */
using System;

namespace BravaLor.Datasources.Exceptions
{
    [Serializable]
    public class DatasourceNotAuthorizedException : Exception
    {
        public DatasourceNotAuthorizedException() { }
        public DatasourceNotAuthorizedException(string message) : base(message) { }
        public DatasourceNotAuthorizedException(string message, Exception inner) : base(message, inner) { }
        protected DatasourceNotAuthorizedException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
