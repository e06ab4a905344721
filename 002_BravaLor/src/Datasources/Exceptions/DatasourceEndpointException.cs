/*
 * Exception an endpoint raises, or wraps other failures into, when reading, processing or testing
 * fails; Datasource catches it per endpoint and logs it instead of stopping.
 */
using System;

namespace BravaLor.Datasources.Exceptions
{
    [Serializable]
    public class DatasourceEndpointException : Exception
    {
        public DatasourceEndpointException() { }
        public DatasourceEndpointException(string message) : base(message) { }
        public DatasourceEndpointException(string message, Exception inner) : base(message, inner) { }
        protected DatasourceEndpointException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
