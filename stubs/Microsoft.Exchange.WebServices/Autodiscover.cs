// Stand-in for the EWS managed API's autodiscover service: GetUserSettings is a JSON POST with the
// credentials to https://DOMAIN/autodiscover/autodiscover.svc, else to https://autodiscover.DOMAIN/…,
// answered by the stub server's EwsHandler from the mailbox's settings. There is no SCP lookup and
// no redirection here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Autodiscover
{
    public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);

    public enum UserSettingName
    {
        UserDN,
        InternalRpcClientServer,
        ExternalEwsUrl
    }

    public class GetUserSettingsResponse
    {
        public IDictionary<UserSettingName, object> Settings { get; } = new Dictionary<UserSettingName, object>();

        /// <summary>The server's message when it refused the user; null otherwise.</summary>
        internal string ErrorMessage;
    }

    public class AutodiscoverService
    {
        private readonly string domain;
        private readonly ExchangeVersion requestedServerVersion;

        public AutodiscoverService(string domain, ExchangeVersion requestedServerVersion)
        {
            this.domain = domain;
            this.requestedServerVersion = requestedServerVersion;
        }

        public ExchangeCredentials Credentials { get; set; }

        public bool EnableScpLookup { get; set; } = true;

        public AutodiscoverRedirectionUrlValidationCallback RedirectionUrlValidationCallback { get; set; }

        /// <summary>The credentials go with the first request either way.</summary>
        public bool PreAuthenticate { get; set; }

        public bool KeepAlive { get; set; } = true;

        /// <summary>Throws AutodiscoverLocalException when the service does not answer.</summary>
        public GetUserSettingsResponse GetUserSettings(string userSmtpAddress, params UserSettingName[] userSettingNames)
        {
            var request = new JObject
            {
                ["User"] = userSmtpAddress,
                ["Settings"] = new JArray(userSettingNames.Select(name => name.ToString())),
                ["Version"] = requestedServerVersion.ToString()
            };
            JObject answer = null;
            foreach (var host in new[] { domain, "autodiscover." + domain })
            {
                try
                {
                    answer = ExchangeService.Post(new Uri("https://" + host + "/autodiscover/autodiscover.svc"), Credentials, request, KeepAlive);
                    break;
                }
                catch (WebException) { }
            }
            if (answer == null)
                throw new AutodiscoverLocalException("The Autodiscover service couldn't be located.");
            var response = new GetUserSettingsResponse { ErrorMessage = (string)answer["ErrorMessage"] };
            foreach (var setting in (JObject)answer["Settings"] ?? new JObject())
                response.Settings[(UserSettingName)Enum.Parse(typeof(UserSettingName), setting.Key)] = (string)setting.Value;
            return response;
        }
    }
}

namespace Microsoft.Exchange.WebServices.Data
{
    public class AutodiscoverLocalException : Exception
    {
        public AutodiscoverLocalException(string message) : base(message) { }
    }

    public class AutodiscoverRemoteException : Exception
    {
        public AutodiscoverRemoteException(string message) : base(message) { }
    }
}
