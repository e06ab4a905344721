/*
 * Generic result holder for a REST call: a typed data object, or the WebException and a friendly
 * message when the call failed. IsException is computed and is true exactly when Exception is set.
 */
namespace BravaLor.Api.Rest
{
    using System;
    using System.Net;

    public class RestResult<TObjectType> {
        private string _friendlyErrorMessage;

        public TObjectType DataObject { get; set; }
        public string FriendlyErrorMessage {
            get {
                return _friendlyErrorMessage;
            }
            set {
                _friendlyErrorMessage = value;
            }
        }

        public bool IsErrorHandled { get; set; }

        public WebException Exception { get; set; }
        public bool IsException {
            get {
                return Exception != null;
            }
        }
    }
}
