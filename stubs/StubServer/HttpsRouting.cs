// The https routing: once installed, WebRequest.Create("https://HOST/PATH") reaches the stub server
// as http://127.0.0.1:PORT/HOST/PATH. Tests and the example install it; product code never does.
using System;
using System.Net;

namespace StubServer
{
    public class HttpsRouting : IWebRequestCreate
    {
        private static string stubAddress;

        public static void Install(string stubBaseAddress)
        {
            // Mono keeps a connection until its response is closed, even when read to the end, and
            // the datasources leave theirs open: without this a third call to one host would wait.
            ServicePointManager.DefaultConnectionLimit = int.MaxValue;
            if (stubAddress == null)
                WebRequest.RegisterPrefix("https://", new HttpsRouting());
            stubAddress = stubBaseAddress.TrimEnd('/') + "/";
        }

        public static Uri Map(Uri uri) =>
            new Uri(stubAddress + uri.Host + uri.PathAndQuery);

        public WebRequest Create(Uri uri) => WebRequest.CreateHttp(Map(uri));
    }
}
