// Starts the stand-ins for MacroTrader's session server and news feed on this machine:
//   dotnet run --project stubs/MacroTraderServer -- [tcpPort=12345] [httpsPort=443]
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace MacroTraderServer
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            int nTcpPort = args.Length > 0 ? int.Parse(args[0]) : 12345;
            int nHttpsPort = args.Length > 1 ? int.Parse(args[1]) : 443;

            SessionServer server = new SessionServer(IPAddress.Any, nTcpPort, Path.Combine(AppContext.BaseDirectory, "users.txt"));
            server.Start();
            NewsFeed feed = new NewsFeed(IPAddress.Any, nHttpsPort, Path.Combine(AppContext.BaseDirectory, "events.csv"),
                NewsFeed.LoadOrCreateCertificate(Path.Combine(AppContext.BaseDirectory, "newsfeed.pfx")));
            feed.Start();

            Console.WriteLine("Session server on port " + server.Port + ", news feed on port " + feed.Port + ". Ctrl+C ends.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
