// The stand-in for one service: StubServer finds every subclass and hands it the requests for its
// hosts, with the data file's contents in Data.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public abstract class StubHandler
    {
        public StubServer Server { get; set; }
        protected JObject Data => Server.Data;

        public abstract bool Handles(string host);
        public abstract StubResponse Handle(StubRequest request);

        protected static string NewToken() => Guid.NewGuid().ToString("N");
    }

    public class StubRequest
    {
        public string Method { get; }
        /// <summary>The first path segment: the host that https://HOST/PATH named.</summary>
        public string Host { get; }
        /// <summary>The rest of the path, from its slash on.</summary>
        public string Path { get; }
        public NameValueCollection Query { get; }
        public NameValueCollection Headers { get; }
        public string Body { get; }

        public StubRequest(HttpListenerRequest request)
        {
            Method = request.HttpMethod;
            var path = request.Url.AbsolutePath.TrimStart('/');
            int slash = path.IndexOf('/');
            Host = slash < 0 ? path : path.Substring(0, slash);
            Path = Uri.UnescapeDataString(slash < 0 ? "/" : path.Substring(slash));
            Query = HttpUtility.ParseQueryString(request.Url.Query);
            Headers = request.Headers;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                Body = reader.ReadToEnd();
        }

        public NameValueCollection Form => HttpUtility.ParseQueryString(Body);

        /// <summary>User and password of a Basic Authorization header, or nulls.</summary>
        public (string User, string Password) BasicCredentials
        {
            get
            {
                var header = Headers["Authorization"];
                if (header == null || !header.StartsWith("Basic ")) return (null, null);
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
                int colon = pair.IndexOf(':');
                return colon < 0 ? (pair, null) : (pair.Substring(0, colon), pair.Substring(colon + 1));
            }
        }

        /// <summary>The token of a Bearer Authorization header, or null.</summary>
        public string BearerToken
        {
            get
            {
                var header = Headers["Authorization"];
                return header != null && header.StartsWith("Bearer ") ? header.Substring(7) : null;
            }
        }
    }

    public class StubResponse
    {
        public int Status { get; set; } = 200;
        public string ContentType { get; set; } = "application/json";
        public string Body { get; set; }

        public static StubResponse Json(object value, int status = 200) =>
            new StubResponse { Status = status, Body = value is JToken token ? token.ToString(Formatting.None) : JsonConvert.SerializeObject(value) };

        public static StubResponse Text(int status, string text, string contentType = "text/plain") =>
            new StubResponse { Status = status, Body = text, ContentType = contentType };

        public static StubResponse Xml(string xml, int status = 200) =>
            new StubResponse { Status = status, Body = xml, ContentType = "text/xml; charset=utf-8" };

        public static readonly XNamespace SoapEnvelope = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>body inside a SOAP 1.1 envelope; a Fault goes with status 500.</summary>
        public static StubResponse Soap(XElement body, int status = 200) =>
            Xml(new XElement(SoapEnvelope + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", SoapEnvelope),
                new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
                new XElement(SoapEnvelope + "Body", body)).ToString(SaveOptions.DisableFormatting), status);
    }
}
