/*
 * Runs ObterexAsyncClientTcp against a SessionServer and against a bare TcpListener acting as
 * server, and checks the events it reports through handlerCustomEvent. Every event is parsed into
 * a JObject and queued in a BlockingCollection, and the helpers take them in order with a
 * ten-second limit, so a missing event fails the test rather than hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MacroTraderServer;
using Newtonsoft.Json.Linq;
using TelteVio;
using Xunit;

namespace MacroTrader.Tests
{
    public class SessionClientTests
    {
        /// <summary>
        /// The program's client with its event handler set as App sets it, collecting the events.
        /// </summary>
        private static ObterexAsyncClientTcp Connect(int nPort, BlockingCollection<JObject> events)
        {
            ObterexAsyncClientTcp client = new ObterexAsyncClientTcp();
            client.handlerCustomEvent = new ObterexAsyncClientTcp.onCustomEvent(sJson => events.Add(JObject.Parse(sJson)));
            // ConnectToServer returns true even when nothing listens yet; the failure comes later
            // as a close event.
            Assert.True(client.ConnectToServer("localhost", nPort.ToString()));
            return client;
        }

        private static JObject Next(BlockingCollection<JObject> events)
        {
            Assert.True(events.TryTake(out JObject evt, TimeSpan.FromSeconds(10)), "no event from the client");
            return evt;
        }

        private static JObject NextMessage(BlockingCollection<JObject> events)
        {
            JObject evt = Next(events);
            // A message event carries the server's JSON as text in its message field, parsed here
            // in turn.
            Assert.Equal("message", (string)evt["event"]);
            return JObject.Parse((string)evt["message"]);
        }

        private static void Login(ObterexAsyncClientTcp client, string sUsername, string sPassword)
        {
            Assert.True(client.SendJson(new JObject { { "protocol", "login_req" }, { "username", sUsername }, { "password", sPassword } }.ToString()));
        }

        [Fact]
        public void SessionOpensSignsInAndCloses()
        {
            // Opening and stopping a listener on port 0 yields a free port with nothing on it when
            // the client first connects.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int nPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BlockingCollection<JObject> events = new BlockingCollection<JObject>();
            ObterexAsyncClientTcp client = Connect(nPort, events);

            // With no server yet, the failed connect is reported once and retried later, when it
            // finds the server.
            Assert.Equal("close", (string)Next(events)["event"]);
            Assert.False(events.TryTake(out _, TimeSpan.FromSeconds(1)));
            SessionServer server = new SessionServer(IPAddress.Loopback, nPort, Path.Combine(AppContext.BaseDirectory, "users.txt"));
            server.Start();

            // The open event names the host and port reached, here the loopback address and the
            // server's port.
            JObject open = Next(events);
            Assert.Equal("open", (string)open["event"]);
            Assert.Equal("127.0.0.1", (string)open["host"]);
            Assert.Equal(server.Port.ToString(), (string)open["port"]);

            // A refused login still comes back as login_res, with result error and a non-empty
            // reason.
            Login(client, "demo", "wrong");
            JObject refused = NextMessage(events);
            Assert.Equal("login_res", (string)refused["protocol"]);
            Assert.Equal("error", (string)refused["result"]);
            Assert.False(string.IsNullOrEmpty((string)refused["reason"]));

            Login(client, "demo", "demo");
            Assert.Equal("ok", (string)NextMessage(events)["result"]);

            client.DisconnectFromServer();
            Assert.Equal("close", (string)Next(events)["event"]);
            server.Stop();
        }

        [Fact]
        public void EachMessageArrivesOnceAndWholeWhateverTheReads()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            BlockingCollection<JObject> events = new BlockingCollection<JObject>();
            // Here the test plays the server, so it sees the raw bytes, starting with the client's
            // connect_req.
            Connect(((IPEndPoint)listener.LocalEndpoint).Port, events);

            using (TcpClient peer = listener.AcceptTcpClient())
            {
                NetworkStream stream = peer.GetStream();
                byte[] buffer = new byte[1024];
                Assert.Contains("connect_req", Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));

                void Write(string sText)
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(sText);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                }
                // Messages end with <EOF>; this one write holds the connect_res, which becomes the
                // open event rather than a message, a whole news message and the start of another.
                Write("{\"protocol\":\"connect_res\",\"session_id\":\"7\"}<EOF>{\"protocol\":\"news\",\"n\":1}<EOF>{\"protocol\":\"news\",");
                Assert.Equal("open", (string)Next(events)["event"]);
                Assert.Equal(1, (int)NextMessage(events)["n"]);
                Write("\"n\":2}<E");
                // A message whose end marker is split over two writes is held until the marker is
                // whole.
                Assert.False(events.TryTake(out _, TimeSpan.FromMilliseconds(300)));
                Write("OF>");

                Assert.Equal(2, (int)NextMessage(events)["n"]);
                // Each message is delivered once, with nothing left over after it.
                Assert.False(events.TryTake(out _, TimeSpan.FromMilliseconds(300)));

                // Text is UTF8, even with a character split between two reads.
                byte[] utf8 = Encoding.UTF8.GetBytes("{\"protocol\":\"news\",\"name\":\"Z\u00fcrich \u20ac\"}<EOF>");
                // 0xE2 is the first of the three UTF-8 bytes of the euro sign, so the first write
                // ends inside that character and the pause keeps the halves in separate reads.
                int nSplit = Array.IndexOf(utf8, (byte)0xE2) + 1;
                stream.Write(utf8, 0, nSplit);
                Thread.Sleep(300);
                stream.Write(utf8, nSplit, utf8.Length - nSplit);
                Assert.Equal("Z\u00fcrich \u20ac", (string)NextMessage(events)["name"]);
            }
            listener.Stop();
        }
    }
}
