// Stand-in for the CRM and ERP services the datasources call: one HttpListener on 127.0.0.1 that
// answers /HOST/PATH from a JSON data file, each service by its own StubHandler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public class StubServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<StubHandler> handlers;

        public JObject Data { get; }
        public int Port { get; }
        public string BaseAddress => "http://127.0.0.1:" + Port + "/";

        public StubServer(JObject data, int port = 0)
        {
            Data = data;
            Port = port == 0 ? FreePort() : port;
            handlers = typeof(StubHandler).Assembly.GetTypes()
                .Where(type => type.IsSubclassOf(typeof(StubHandler)) && !type.IsAbstract)
                .Select(type => (StubHandler)Activator.CreateInstance(type))
                .ToList();
            handlers.ForEach(handler => handler.Server = this);
            listener.Prefixes.Add(BaseAddress);
        }

        public static StubServer FromFile(string dataFile, int port = 0)
        {
            return new StubServer(JObject.Parse(File.ReadAllText(dataFile)), port);
        }

        public StubServer Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
            return this;
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = new StubRequest(context.Request);
            StubResponse response;
            try
            {
                var handler = handlers.FirstOrDefault(h => h.Handles(request.Host));
                response = handler == null
                    ? StubResponse.Text(404, "No stub for host " + request.Host)
                    : handler.Handle(request);
            }
            catch (Exception ex)
            {
                // A handler's exception comes back as a 500 whose plain-text body is the full .NET
                // exception text. A real service would not send that.
                response = StubResponse.Text(500, ex.ToString());
            }
            try
            {
                context.Response.KeepAlive = false;
                context.Response.StatusCode = response.Status;
                context.Response.ContentType = response.ContentType;
                var body = Encoding.UTF8.GetBytes(response.Body ?? "");
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        private static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            if (listener.IsListening) listener.Stop();
            listener.Close();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: StubServer <port> <data.json>");
                Environment.Exit(2);
            }
            using (var server = FromFile(args[1], int.Parse(args[0])).Start())
            {
                Console.WriteLine("Stub server listening on " + server.BaseAddress);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
