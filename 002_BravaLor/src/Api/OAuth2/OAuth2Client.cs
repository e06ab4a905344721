/*
 * Front end over Process for a desktop app. Initialize builds a Process from Settings and relays
 * its Authenticated event. Authorize obtains an authorization code through the browser dialog or
 * from the caller, and Authenticate starts a refresh from a saved refresh token. These paths only
 * start asynchronous requests, and the outcome arrives later as Authenticated, preceded by
 * AuthenticationFailed when the exchange failed. The remaining helpers raise log, traffic and REST
 * error events with this client as the sender.
 */
using BravaLor.Api.OAuth2.Authentication;
using BravaLor.Api.Rest;
using BravaLor.Datasources.Support;
using System;
using System.Net;
using System.Windows.Forms;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace BravaLor.Api.OAuth2
{
    public enum GrantType { AuthorizationCode, Implicit, ResourceOwnerPasswordCredentials, ClientCredentials }
    public delegate void LogEventHandler(string Log);

    public class OAuth2Client
    {
        protected Process Process { get; set; }
        /// <summary>
        /// Must be set before Initialize, which throws without it.
        /// </summary>
        protected Settings Settings { get; set; }
        protected IRestRequestBuilder RestRequestBuilder { get; set; }

        protected const string redirectUri = "https://auth.vendor.example/webapi/oauth2";

        #region Events

        public event EventHandler<LogEventArgs> OnLog;

        public event EventHandler<AuthenticatedEventArgs> Authenticated;

        public event EventHandler AuthenticationFailed;

        public event EventHandler NetworkTrafficStarted;

        public event EventHandler NetworkTrafficStopped;

        public event EventHandler<RestErrorEventArgs> ErrorOccured;

        #endregion Events

        /// <summary>
        /// Indicates if we're initialized
        /// </summary>
        public bool HasInitialized
        {
            get
            {
                // True once Initialize has run; Authorize and Authenticate need it, since they use
                // Process directly.
                return Process != null;
            }
        }        

        /// <summary>
        /// Indicates if we're authenticated with a valid access token
        /// </summary>
        public bool HasAuthenticated
        {
            get
            {
                // True with any stored access token, even an expired one.
                return Process != null ? Process.HasAuthenticated : false;
            }
        }

        public void Initialize()
        {
            FireLog(LogLevel.Info, "Initialize OAuth2Client");

            if (Settings != null)
            {
                // Each call replaces the Process and discards any token it held.
                Process = new Process(Settings);
                Process.Authenticated += OnProcessAuthenticatedEvent;
            }
            else
            {
                throw new ArgumentNullException("Settings for OAuth2Client required.");
            }
        }

        /// <summary>
        /// Authenticate with saved Refresh Token
        /// </summary>
        public void Authenticate(string RefreshToken)
        {
            if (!string.IsNullOrEmpty(RefreshToken))
            {
                FireLog(LogLevel.Info, "Authenticate using RefreshToken");
                // The setter only starts an asynchronous refresh; success or failure is reported
                // through the events, on the thread where the web request completes.
                Process.RefreshToken = RefreshToken;
            }
            else
            {
                // A null or empty token throws instead of starting a refresh.
                throw new ArgumentNullException(RefreshToken, "Refreshtoken is required. Please Authorize first to obtain a RefreshToken");
            }
        }

        /// <summary>
        /// Authorize Client's account for use of API
        /// </summary>
        public void Authorize()
        {
            FireLog(LogLevel.Info, "Authorize application for AuthorizationCode");

            // Authenticate
            using (var OAuthWindow = new OAuth2AuthorizationForm())
            {
                var url = Process.AuthenticationUri;
                FireLog(LogLevel.Debug, "Navigate form to Url " + url);
                OAuthWindow.Navigate(Process.AuthenticationUri);
                // Blocks until the dialog closes; closing it without a code leaves DialogResult
                // not OK, so nothing is exchanged and no event fires.
                OAuthWindow.ShowDialog();
                FireLog(LogLevel.Debug, "DialogResult=" + OAuthWindow.DialogResult);

                if (OAuthWindow.DialogResult == DialogResult.OK)
                {
                    FireLog(LogLevel.Info, "Use AuthorizationCode to access data");
                    FireLog(LogLevel.Trace, "AuthorizationCode received");
                    // Code is still escaped here, and the Process setter unescapes it. An empty
                    // Code, e.g. from a query with 'xcode=' but no code parameter, ends in
                    // AuthenticationFailed.
                    Process.AuthorizationCode = OAuthWindow.Code;
                }
            }
        }

        /// <summary>
        /// Authorize Client's account for use of API with the AuthorizationCode.
        /// </summary>
        public void Authorize(string AuthorizationCode)
        {
            FireLog(LogLevel.Info, "Authorize application using AuthorizationCode");
            // A null or empty code is ignored, and no event is raised.
            if (!string.IsNullOrEmpty(AuthorizationCode))
            {
                Process.AuthorizationCode = AuthorizationCode;
            }
        }

        /// <summary>
        /// Re-raises the event with this client as the sender. Null arguments mean the exchange
        /// failed, so AuthenticationFailed is raised first.
        /// </summary>
        private void OnProcessAuthenticatedEvent(object sender, AuthenticatedEventArgs e)
        {
            if (e == null)
                OnProcessAuthenticationFailedEvent(sender, EventArgs.Empty);
            // Authenticated is still raised after a failure, with null arguments, so its handlers
            // must accept a null e.
            FireAuthenticatedEvent(e);
        }
        private void OnProcessAuthenticationFailedEvent(object sender, EventArgs e)
        {
            FireAuthenticationFailedEvent();
        }


        /// <summary>
        /// These protected virtual raisers let subclasses intercept the events, and each reads the
        /// delegate into a local before testing it.
        /// </summary>
        protected virtual void FireAuthenticatedEvent(AuthenticatedEventArgs args)
        {
            var handler = Authenticated;
            if (handler != null)
                handler(this, args);
        }

        protected virtual void FireAuthenticationFailedEvent()
        {
            var handler = AuthenticationFailed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        protected virtual void FireLog(LogLevel level, string message)
        {
            var handler = OnLog;
            if (handler != null)
            {
                LogEventArgs args = new LogEventArgs(level, message);

                handler(this, args);
            }
        }

        protected virtual void FireNetworkTrafficStartedEvent()
        {
            var handler = NetworkTrafficStarted;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        protected virtual void FireNetworkTrafficStoppedEvent()
        {
            var handler = NetworkTrafficStopped;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        protected virtual void OnErrorOccured<T>(Action<RestResult<T>> responseAction, WebException exception)
        {
            var response = new RestResult<T>
                               {
                                   Exception = exception
                               };

            bool isHandled = false;

            // A refused connection, for example, gives 'Cannot connect to host'; other statuses
            // give an empty message.
            switch (exception.Status)
            {
                case WebExceptionStatus.ConnectFailure:
                    response.FriendlyErrorMessage = "Cannot connect to host";
                    break;
                default:
                    response.FriendlyErrorMessage = string.Empty;
                    break;
            }

            try
            {
                // The callback may set IsErrorHandled to stop ErrorOccured; if it throws, the
                // exception is swallowed and the error counts as unhandled.
                responseAction(response);

                isHandled = response.IsErrorHandled;
            }
            catch (Exception)
            { }

            if (!isHandled)
            {
                var handler = ErrorOccured;
                if (handler != null)
                    handler(this, new RestErrorEventArgs(response.Exception, response.FriendlyErrorMessage));
            }
        }

    }
}
