// Stand-in for the EWS managed API's ExchangeService, its credentials, version and server info: not
// a SOAP client. Each call is a JSON POST with Basic credentials to the service URL, answered by the
// stub server's EwsHandler; every answer carries the server's version, kept in ServerInfo.
using System;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Exchange.WebServices.Autodiscover;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion
    {
        Exchange2010_SP2,
        Exchange2013
    }

    public abstract class ExchangeCredentials
    {
        internal abstract void Apply(HttpWebRequest request);
    }

    public class WebCredentials : ExchangeCredentials
    {
        private readonly string username;
        private readonly string password;

        public WebCredentials(string username, string password)
        {
            this.username = username;
            this.password = password;
        }

        internal override void Apply(HttpWebRequest request)
        {
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
        }
    }

    public class ExchangeServerInfo
    {
        public int MajorVersion { get; set; }
        public int MajorBuildNumber { get; set; }
        public int MinorBuildNumber { get; set; }
    }

    public class ExchangeService
    {
        private readonly ExchangeVersion requestedServerVersion;

        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
            this.requestedServerVersion = requestedServerVersion;
        }

        public ExchangeCredentials Credentials { get; set; }

        public Uri Url { get; set; }

        /// <summary>The version of the server that answered the last call; null before the first.</summary>
        public ExchangeServerInfo ServerInfo { get; private set; }

        /// <summary>Asks the autodiscover service of the address's domain for the external EWS URL.</summary>
        public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrlCallback)
        {
            var autodiscover = new AutodiscoverService(emailAddress.Substring(emailAddress.IndexOf('@') + 1), requestedServerVersion);
            autodiscover.Credentials = Credentials;
            autodiscover.RedirectionUrlValidationCallback = validateRedirectionUrlCallback;
            var response = autodiscover.GetUserSettings(emailAddress, UserSettingName.ExternalEwsUrl);
            if (response.ErrorMessage != null)
                throw new AutodiscoverRemoteException(response.ErrorMessage);
            Url = new Uri((string)response.Settings[UserSettingName.ExternalEwsUrl]);
        }

        public FindItemsResults<Item> FindItems(WellKnownFolderName parentFolderName, ItemView view)
        {
            var request = view.PropertySet.ToJson("FindItems");
            request["Folder"] = parentFolderName.ToString();
            request["Offset"] = 0; // the first page: 004 reads no further
            request["MaxEntries"] = view.PageSize;
            var response = Call(request);
            return new FindItemsResults<Item>(response["Items"], this);
        }

        internal JObject Call(JObject request)
        {
            request["Version"] = requestedServerVersion.ToString();
            var response = Post(Url, Credentials, request, true);
            ServerInfo = response["ServerVersion"].ToObject<ExchangeServerInfo>();
            return response;
        }

        /// <summary>One JSON call; a status other than 2xx throws the WebException, its response closed.</summary>
        internal static JObject Post(Uri url, ExchangeCredentials credentials, JObject body, bool keepAlive)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.KeepAlive = keepAlive;
            credentials?.Apply(request);
            var bytes = Encoding.UTF8.GetBytes(body.ToString());
            using (var stream = request.GetRequestStream())
                stream.Write(bytes, 0, bytes.Length);
            try
            {
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return JObject.Parse(reader.ReadToEnd());
            }
            catch (WebException ex)
            {
                ex.Response?.Close();
                throw;
            }
        }
    }
}
