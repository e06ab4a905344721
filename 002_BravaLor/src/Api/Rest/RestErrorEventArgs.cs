/*
 * Event arguments that carry the WebException of a failed web request and a message text; both are
 * set by the constructor and are read-only to callers.
 */
namespace BravaLor.Api.Rest
{
    using System;
    using System.Net;
    
    public class RestErrorEventArgs : EventArgs {
        private readonly WebException _error;

        public RestErrorEventArgs(WebException error, string errorMessage) {
            _error = error;
            ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; private set; }
        public WebException Error {
            get { return _error; }
        }
    }
}
