/*
 * Runs the OAuth2 authorization-code and refresh-token exchanges against a token endpoint and
 * hands the access token to waiting callers. Setting AuthorizationCode or RefreshToken starts an
 * asynchronous form-encoded POST. The JSON reply replaces the stored AuthenticationResult and
 * Authenticated fires, with null arguments on failure. A handler attached in the constructor then
 * clears the authenticating flag under the _sync lock and drains the queued callbacks.
 * GetAccessCode answers at once with an unexpired token; otherwise it queues the callback and,
 * when a token exists but has expired, starts a refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace BravaLor.Api.OAuth2.Authentication
{
    public class Process
    {
        #region Public properties

        public string ApprovalEndPoint { get; private set; }
        public string AuthEndPoint { get; private set; }

        /// <summary>
        /// The query holds client_id, redirect_uri, scope and response_type=code, each escaped by
        /// CreateQueryString. It is appended to BaseUri plus AuthEndPoint with no separator added,
        /// and a null value among them makes escaping throw.
        /// </summary>
        public string AuthenticationUri
        {
            get
            {
                var parameters = new Dictionary<string, string>
                                     {
                                         {"client_id", ClientId},
                                         {"redirect_uri", RedirectUri},
                                         {"scope", Scope},
                                         {"response_type", "code"}
                                     };

                return string.Format("{0}{1}?{2}", BaseUri, AuthEndPoint, MessagingUtils.CreateQueryString(parameters));
            }
        }

        /// <summary>
        /// Null until the first successful exchange, and null again after Logout or Revoke.
        /// </summary>
        public AuthenticationResult AuthenticationResult
        {
            get { return _authenticationResult; }
            private set { _authenticationResult = value; }
        }

        public string BaseUri { get; set; }
        public string ClientId { get; private set; }
        public string ClientSecret { get; private set; }

        public string AuthorizationCode
        {
            get { return _code; }
            set
            {
                // The form hands over the still escaped code, e.g. 'a%2Fb' becomes 'a/b' here, and
                // CreateQueryString escapes it again for the POST; a null value throws from
                // UnescapeDataString.
                _code = Uri.UnescapeDataString(value);
                // Setting the code immediately starts the exchange, and the getter reads back the
                // unescaped value.
                ExchangeAuthorizationCodeForTokens(AuthorizationCode);
            }
        }

        public string RedirectUri { get; set; }

        public string RefreshToken
        {
            // Reading needs a stored result, since _authenticationResult is dereferenced directly.
            get { return _authenticationResult.refresh_token; }
            // Setting starts a refresh with the given token; the getter keeps returning the old
            // value until the reply has replaced the stored result.
            set { RefreshAuthenticationToken(value); }
        }

        public string Scope { get; private set; }
        public string TokenEndPoint { get; private set; }

        public DateTime TokenExpiresAt
        {
            get
            {
                // Gives MinValue when no access token is held; an expired token still returns its
                // past expiry time.
                lock (_sync)
                {
                    if (HasAuthenticated)
                        return AuthenticationResult.ExpiresAt;
                }

                return DateTime.MinValue;
            }
        }

        #endregion

        /// <summary>
        /// Taken by GetAccessCode, Logout, TokenExpiresAt and the Authenticated handler, which
        /// between them own _isAuthenticating and the queue.
        /// </summary>
        private readonly object _sync = new object();
        private string _code;
        /// <summary>
        /// Set when GetAccessCode starts waiting and cleared by the next Authenticated event; while
        /// it is set, callers are only queued.
        /// </summary>
        private bool _isAuthenticating;

        /// <summary>
        /// Callbacks waiting for an access token, drained in arrival order by the Authenticated
        /// handler.
        /// </summary>
        private readonly Queue<Action<string>> _queuedRequests = new Queue<Action<string>>();
        private AuthenticationResult _authenticationResult;

        public Process(Settings settings)
        {
            BaseUri = settings.Server.BaseUri;
            RedirectUri = settings.Server.RedirectUri;
            ApprovalEndPoint = settings.Server.ApprovalEndPoint;
            TokenEndPoint = settings.Server.TokenEndPoint;
            AuthEndPoint = settings.Server.AuthenticationEndPoint;
            ClientId = settings.Client.ClientId;
            ClientSecret = settings.Client.Secret;
            Scope = settings.Client.Scope;

            // Attached before any outside subscriber can be, so it runs first each time the event
            // fires, and queued callbacks are answered before OAuth2Client hears of the result.
            Authenticated += _authenticationProcessOnAuthenticated;
        }

        /// <summary>
        /// Exchange AuthorizationCode for AccessToken and optionally RefreshToken
        /// </summary>
        public void ExchangeAuthorizationCodeForTokens(string AuthorizationCode)
        {
            if (string.IsNullOrEmpty(AuthorizationCode))
            {
                OnAuthenticated(null);
                return;
            }

            // GetAccessToken receives the parsed reply on the response thread, stores it and
            // raises Authenticated.
            ExchangeCodeForToken(AuthorizationCode, GetAccessToken, TokenEndPoint, ClientId, ClientSecret);
        }

        public void GetAccessCode(Action<string> Callback)
        {
            lock (_sync)
            {
                // A refresh or exchange is already awaited, so this caller waits for the same
                // result.
                if (_isAuthenticating)
                {
                    _queuedRequests.Enqueue(Callback);
                    return;
                }

                if (HasAuthenticated)
                {
                    // With a fresh token the callback runs at once, still under the lock.
                    if (!AuthenticationResult.IsExpired)
                    {
                        Callback(AuthenticationResult.access_token);
                        return;
                    }

                    _isAuthenticating = true;
                    _queuedRequests.Enqueue(Callback);

                    // This only begins the refresh, and the lock is released long before the reply
                    // arrives; the event handler then takes the lock to answer the queue.
                    RefreshAuthenticationToken(_authenticationResult.refresh_token);
                }
                else
                {
                    // With no token nothing is requested here; the callback waits until a code
                    // exchange or refresh stores a result and fires Authenticated.
                    _isAuthenticating = true;
                    _queuedRequests.Enqueue(Callback);
                }
            }
        }

        /// <summary>
        /// Checks only for a non-empty access token, not for expiry.
        /// </summary>
        public bool HasAuthenticated { get { return _authenticationResult != null && !string.IsNullOrEmpty(_authenticationResult.access_token); } }

        public event EventHandler<AuthenticatedEventArgs> Authenticated;

        public void Logout()
        {
            lock (_sync)
            {
                // Both steps only drop the local result: no request reaches the server, and the
                // queue and the flag are left unchanged.
                Revoke();
                AuthenticationResult = null;
            }
        }

        /// <summary>
        /// Revokes current access token
        /// </summary>
        public void Revoke()
        {
            _authenticationResult = null;
        }

        private void _authenticationProcessOnAuthenticated(object sender, EventArgs e)
        {
            lock (_sync)
            {
                _isAuthenticating = false;

                // After a failed refresh the old result is still stored, so the queue is answered
                // with the expired access token. After a failed first exchange nothing is stored,
                // and the callbacks stay queued.
                if (AuthenticationResult != null)
                {
                    while (_queuedRequests.Count > 0)
                    {
                        // Each callback runs under the lock, on the thread that completed the web
                        // request.
                        var requests = _queuedRequests.Dequeue();
                        requests(AuthenticationResult.access_token);
                    }
                }
            }
        }

        private void ExchangeCodeForToken(string code, Action<AuthenticationResult> responseAction, string tokenEndpoint, string clientId, string secret)
        {
            // Form body for the authorization_code grant; the client secret travels in the body,
            // not in a header.
            var parameters = new Dictionary<string, string>
                                 {
                                     {"code", code},
                                     {"client_id", clientId},
                                     {"client_secret", secret},
                                     {"redirect_uri", RedirectUri},
                                     {"grant_type", "authorization_code"},
                                 };

            var postdata = MessagingUtils.CreateQueryString(parameters);
            var request = (HttpWebRequest)WebRequest.Create(BaseUri + tokenEndpoint);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            // The request object rides along as AsyncState, so the callback can end the stream
            // call and later start the response.
            request.BeginGetRequestStream(a =>
            {
                var webRequest = (HttpWebRequest)a.AsyncState;

                var enc = new UTF8Encoding(false);
                var data = enc.GetBytes(postdata);

                // A request that cannot be sent, such as on a refused connection, fails as a
                // rejected code does: Authenticated fires with null arguments.
                try
                {
                    using (var postStream = webRequest.EndGetRequestStream(a))
                    {
                        postStream.Write(data, 0, data.Length);
                    }
                }
                catch (WebException)
                {
                    OnAuthenticated(null);
                    return;
                }

                // Started only after the using block has closed the request stream, which finishes
                // sending the body.
                webRequest.BeginGetResponse(b =>
                {
                    try
                    {
                        using (var httpResponse = (HttpWebResponse)webRequest.EndGetResponse(b))
                        {
                            var responseData = httpResponse.GetResponseStream();
                            var responseReader = new StreamReader(responseData);
                            var responseText = responseReader.ReadToEnd();

                            var responseObj = JsonConvert.DeserializeObject<AuthenticationResult>(responseText);

                            responseAction(responseObj);
                        }
                    }
                    catch (WebException eerrr)
                    {
                        // The error body is read to its end and the response closed, with its
                        // content discarded, which releases the connection.
                        if (eerrr.Response != null)
                        {
                            var responseData = eerrr.Response.GetResponseStream();
                            var responseReader = new StreamReader(responseData);
                            responseReader.ReadToEnd();
                            eerrr.Response.Close();
                        }

                        // No result is stored. Authenticated fires with null arguments, which
                        // clears the authenticating flag.
                        OnAuthenticated(null);
                    }
                }, webRequest);
            }, request);
        }

        private void GetAccessToken(AuthenticationResult Response)
        {
            // The whole reply replaces any earlier result, including its refresh token.
            _authenticationResult = Response;
            OnAuthenticated(new AuthenticatedEventArgs(RefreshToken));
        }

        /// <summary>
        /// Exchanges the RefreshToken for a new AccessToken.
        /// </summary>
        private void RefreshAuthenticationToken(string refreshToken)
        {
            var request = (HttpWebRequest)WebRequest.Create(BaseUri + TokenEndPoint);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.BeginGetRequestStream(a =>
            {
                var webRequest = (HttpWebRequest)a.AsyncState;

                // Body for the refresh_token grant; unlike the code exchange, no redirect_uri is
                // sent.
                var parameters = new Dictionary<string, string>
                                     {
                                         {"refresh_token", refreshToken},
                                         {"client_id", ClientId},
                                         {"client_secret", ClientSecret},
                                         {"grant_type", "refresh_token"},
                                     };
                string postString = MessagingUtils.CreateQueryString(parameters);
                byte[] postData = System.Text.Encoding.UTF8.GetBytes(postString);

                try
                {
                    using (var postStream = webRequest.EndGetRequestStream(a))
                    {
                        postStream.Write(postData, 0, postData.Length);
                    }
                }
                catch (WebException)
                {
                    // As a refused refresh: the previous result is kept.
                    OnAuthenticated(null);
                    return;
                }

                webRequest.BeginGetResponse(b =>
                                                {
                                                    try
                                                    {
                                                        using (var httpResponse =
                                                            (HttpWebResponse)
                                                            webRequest.EndGetResponse(b))
                                                        {
                                                            var responseData = httpResponse.GetResponseStream();
                                                            var responseReader = new StreamReader(responseData);
                                                            var responseText = responseReader.ReadToEnd();

                                                            // The result is replaced wholesale, so if the reply
                                                            // carries no refresh_token, RefreshToken reads null
                                                            // afterwards.
                                                            _authenticationResult =
                                                                JsonConvert.DeserializeObject<AuthenticationResult>(
                                                                    responseText);
                                                        }
                                                    }
                                                    catch (WebException eerrr)
                                                    {
                                                        if (eerrr.Response != null)
                                                        {
                                                            var responseData = eerrr.Response.GetResponseStream();
                                                            var responseReader = new StreamReader(responseData);
                                                            responseReader.ReadToEnd();
                                                            eerrr.Response.Close();
                                                        }

                                                        OnAuthenticated(null);

                                                        return;
                                                    }

                                                    // Reached only after the new result is stored, so
                                                    // the event carries the refresh token from that new
                                                    // result.
                                                    OnAuthenticated(new AuthenticatedEventArgs(RefreshToken));
                                                }, webRequest);
            }, request);
        }

        protected virtual void OnAuthenticated(AuthenticatedEventArgs args)
        {
            // Copying the delegate first means an unsubscribe between the null test and the call
            // cannot lead to a null invocation.
            var temp = Authenticated;
            if (temp != null)
                temp(this, args);
        }
    }
}
