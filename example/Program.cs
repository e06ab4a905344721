// The hosts' part, and no more: each command loads a datasource as its host would and prints what
// the host would get. With BACKEND_STUB set to the stub server's address, https calls reach the stub.
using System;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var stub = Environment.GetEnvironmentVariable("BACKEND_STUB");
            if (!string.IsNullOrEmpty(stub))
                StubServer.HttpsRouting.Install(stub);

            switch (args.Length > 0 ? args[0] : "")
            {
                case "oauth2": return OAuth2Command.Run(args);
                case "com": return ComCommand.Run(args);
                case "rus": return RusCommand.Run(args);
                case "rucs": return RucsCommand.Run(args);
                default:
                    Console.Error.WriteLine("usage: Example oauth2 <baseUri> <tokenEndPoint> <clientId> <secret> <code>");
                    Console.Error.WriteLine("       Example com <ProgId> \"<settings>\" test | preview <count> | export <file>");
                    Console.Error.WriteLine("       Example rus \"<settings JSON>\" info | init | fields | read <portion>");
                    Console.Error.WriteLine("       Example rucs <TypeName> <settings JSON or file> [integration id] | info <key> [integration id]");
                    return 2;
            }
        }
    }
}
