// Part of the session server and news feed stand-ins: a TCP listener that serves each connection on
// its own task.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace MacroTraderServer
{
    public abstract class TcpService
    {
        private readonly TcpListener _listener;

        protected TcpService(IPAddress address, int nPort)
        {
            _listener = new TcpListener(address, nPort);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        protected abstract Task Serve(TcpClient client);
    }
}
