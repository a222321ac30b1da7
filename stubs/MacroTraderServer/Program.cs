// Starts the stand-ins for MacroTrader's session server and news feed on this machine:
//   dotnet run --project stubs/MacroTraderServer -- [tcpPort=12345] [httpPort=80]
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
            int nHttpPort = args.Length > 1 ? int.Parse(args[1]) : 80;

            SessionServer server = new SessionServer(IPAddress.Any, nTcpPort, Path.Combine(AppContext.BaseDirectory, "users.txt"));
            server.Start();
            NewsFeed feed = new NewsFeed(IPAddress.Any, nHttpPort, Path.Combine(AppContext.BaseDirectory, "events.csv"));
            feed.Start();

            Console.WriteLine("Session server on port " + server.Port + ", news feed on port " + feed.Port + ". Ctrl+C ends.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
