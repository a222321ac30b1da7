// Stand-in for MacroTrader's session server, which cannot be had here. It speaks the client's
// protocol (MacroTrader's TelteVio/ObterexAsyncClientTcp.cs): JSON texts each ended by <EOF>.
// connect_req gets a new session id, heartbeat_req a heartbeat_res, login_req is checked against
// the users file ("username:password" lines), disconnect_req gets disconnect_res and the connection
// is closed.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MacroTraderServer
{
    public class SessionServer : TcpService
    {
        private readonly string _usersFile;
        private int _sessionCount;

        public SessionServer(IPAddress address, int nPort, string sUsersFile)
            : base(address, nPort)
        {
            _usersFile = sUsersFile;
        }

        protected override async Task Serve(TcpClient client)
        {
            string sSessionId = "S" + Interlocked.Increment(ref _sessionCount).ToString("00000");
            using (client)
            {
                NetworkStream stream = client.GetStream();
                Decoder decoder = Encoding.UTF8.GetDecoder();
                byte[] buffer = new byte[1024];
                char[] chars = new char[1024];
                StringBuilder sb = new StringBuilder();
                try
                {
                    int nRead;
                    while ((nRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        sb.Append(chars, 0, decoder.GetChars(buffer, 0, nRead, chars, 0));
                        int nEnd;
                        while ((nEnd = sb.ToString().IndexOf("<EOF>")) >= 0)
                        {
                            JObject request = JObject.Parse(sb.ToString(0, nEnd));
                            sb.Remove(0, nEnd + 5);
                            JObject reply = Answer(request, sSessionId);
                            if (reply == null) continue;
                            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply) + "<EOF>");
                            await stream.WriteAsync(bytes, 0, bytes.Length);
                            if ((string)reply["protocol"] == "disconnect_res") return;
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is JsonException)
                {
                    Console.WriteLine(sSessionId + " dropped: " + e.Message);
                }
            }
        }

        private JObject Answer(JObject request, string sSessionId)
        {
            switch ((string)request["protocol"])
            {
                case "connect_req":
                    return new JObject { { "protocol", "connect_res" }, { "session_id", sSessionId } };
                case "heartbeat_req":
                    return new JObject { { "protocol", "heartbeat_res" } };
                case "login_req":
                    string sUser = (string)request["username"] + ":" + (string)request["password"];
                    if (File.ReadLines(_usersFile).Any(x => x.Trim() == sUser))
                        return new JObject { { "protocol", "login_res" }, { "result", "ok" } };
                    return new JObject { { "protocol", "login_res" }, { "result", "error" }, { "reason", "Wrong username or password" } };
                case "disconnect_req":
                    return new JObject { { "protocol", "disconnect_res" }, { "code", "0" }, { "reason", "Disconnected by request" } };
                default:
                    return null;
            }
        }
    }
}
