using System;

namespace BravaLor.Datasources.Exceptions
{
    /// <summary>
    /// Datasource wraps other failures in this type, and BridelixComDllToFile rethrows it as is.
    /// </summary>
    [Serializable]
    public class DatasourceException : Exception
    {
        public DatasourceException() { }
        public DatasourceException(string message) : base(message) { }
        public DatasourceException(string message, Exception inner) : base(message, inner) { }
        protected DatasourceException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
