/*
 * Runs a reconnecting TCP client that exchanges JSON messages framed by an <EOF> marker.
 * ConnectToServer resolves the host and starts an asynchronous connect; the connect callback
 * starts receiving and sends connect_req. The receive callback splits incoming text into messages
 * and acts on their protocol field: connect_res, disconnect_res and heartbeat_res drive session
 * and liveness state, and anything else is forwarded. The owner gets JSON event strings (open,
 * close, message) through handlerCustomEvent and log text through the two write handlers. A
 * one-second timer started in the constructor drops a silent connection and sends heartbeats or
 * reconnects, while two flags keep connect and disconnect calls from overlapping.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace TelteVio
{
    /// <summary>
    /// Per-connection state shared by the client and its async callbacks; it is passed as the state
    /// object to BeginSend and BeginReceive, but each callback reads it through the clientInfo
    /// field.
    /// </summary>
    public class ClientInfoTcp
    {
        public Socket clientSocket = null;

        /// <summary>
        /// Each receive reads at most this many bytes, so a longer message is assembled in sb
        /// across several reads.
        /// </summary>
        public const int BufferSize = 1024;
        /// <summary>
        /// Text of the most recent SendJson call, without the &lt;EOF&gt; marker; CallbackSend logs
        /// whatever it holds when a send completes.
        /// </summary>
        public string sendbuffer = "";
        public byte[] buffer = new byte[BufferSize];
        /// <summary>
        /// Keeps the bytes of a character split between two reads until the rest arrives.
        /// </summary>
        public Decoder decoder = Encoding.UTF8.GetDecoder();

        /// <summary>
        /// Stays "NA" until a connect_res supplies session_id.
        /// </summary>
        public string sessionId = "NA";
        /// <summary>
        /// UTC time of the last connect_res or heartbeat_res; the timer disconnects once it is 180
        /// seconds old.
        /// </summary>
        public DateTime heartbeat = DateTime.UtcNow;
        /// <summary>
        /// Decoded text not yet split into messages; text after the last &lt;EOF&gt; waits here for
        /// the next read.
        /// </summary>
        public StringBuilder sb = new StringBuilder();
    }
    //=============================================================
    public class ObterexAsyncClientTcp
    {
        public delegate void onCustomEvent(string sJson);
        /// <summary>
        /// Receives the event JSON built by NotifyParent; when null, events are dropped.
        /// </summary>
        public onCustomEvent handlerCustomEvent;
        //-----------------------------------------------------------
        public delegate void onWriteException(
            string message,
            string stacktrace = "",
            int level = 1);
        public onWriteException handlerWriteException;
        //-----------------------------------------------------------
        public delegate void onWriteLine(
            string message,
            int level = 1);
        public onWriteLine handlerWriteLine;
        //-----------------------------------------------------------
        private System.Timers.Timer _tmrHeartbeat;
        private string _serverIp;
        private string _serverPort;
        private int _tickCount;
        //-----------------------------------------------------------
        private ClientInfoTcp clientInfo;
        //-----------------------------------------------------------
        private bool _bConnectRun;
        /// <summary>
        /// _bConnectRun is true from the start of a connect attempt until it completes or fails,
        /// including the five-second retry wait, and while it is set ConnectToServer returns true
        /// without acting; this flag likewise makes repeated DisconnectFromServer calls return true
        /// without sending another disconnect_req.
        /// </summary>
        private bool _bDisconnectRun;
        //-----------------------------------------------------------
        public ObterexAsyncClientTcp()
        {
            handlerCustomEvent = null;
            handlerWriteException = null;
            handlerWriteLine = null;
            //-------------------------------------------------------
            clientInfo = new ClientInfoTcp();
            clientInfo.clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            //-------------------------------------------------------
            _tickCount = 0;
            _tmrHeartbeat = new System.Timers.Timer();
            _tmrHeartbeat.Interval = 1000;
            _tmrHeartbeat.Elapsed += new System.Timers.ElapsedEventHandler(TmrHeartbeat_Elapsed);
            // System.Timers.Timer raises Elapsed on thread-pool threads, so the timer logic runs
            // alongside the socket callbacks from construction on.
            _tmrHeartbeat.Start();
            //-------------------------------------------------------
            _bConnectRun = false;
            _bDisconnectRun = false;
        }

        private void CallbackCustomEvent(string sJson)
        {
            if (handlerCustomEvent != null)
            {
                handlerCustomEvent(sJson);
            }
        }

        private void CallbackWriteLine(string message, int level = 1)
        {
            if (handlerWriteLine != null)
            {
                handlerWriteLine(message, level);
            }
        }

        private void CallbackWriteException(string message, string stacktrace = "", int level = 1)
        {
            if (handlerWriteException != null)
            {
                handlerWriteException(message, stacktrace, level);
            }
        }

        //==============================
        // control method
        public bool ConnectToServer(string serverIp, string serverPort)
        {
            try
            {
                // Returns true both when an attempt is already pending and, by skipping the block,
                // when the socket is already connected; true means a connect is under way, and
                // success is reported by the open event once connect_res arrives.
                if (_bConnectRun)
                {
                    return true;
                }

                if (!clientInfo.clientSocket.Connected)
                {
                    //---------------------------------------------------
                    _bConnectRun = true;
                    _serverIp = serverIp;
                    _serverPort = serverPort;
                    //---------------------------------------------------
                    // The socket is IPv4, so only the host's IPv4 addresses can be connected.
                    IPAddress[] adrList = Array.FindAll(Dns.GetHostEntry(serverIp.Trim()).AddressList, x => x.AddressFamily == AddressFamily.InterNetwork);
                    if (adrList.Length < 1)
                    {
                        _bConnectRun = false;
                        return false;
                    }

                    // Uses the first IPv4 address found; a port that is not an integer makes
                    // Convert.ToInt32 throw, which ends in the catch below and a false result.
                    IPEndPoint epServer = new IPEndPoint(adrList[0], Convert.ToInt32(serverPort.Trim()));
                    //---------------------------------------------------
                    clientInfo.clientSocket.BeginConnect(
                        epServer,
                        new AsyncCallback(CallbackConnect),
                        clientInfo.clientSocket);
                    
                }
                return true;
            }
            catch (Exception e)
            {
                CallbackWriteException(e.Message, e.StackTrace, 1);
                // A socket whose connect failed cannot be reused, so it is closed and a fresh socket
                // is created for the next attempt.
                clientInfo.clientSocket.Close();
                clientInfo.clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                _bConnectRun = false;
            }
            return false;
        }

        /// <summary>
        /// Sends disconnect_req and then starts an asynchronous disconnect that keeps the socket
        /// reusable, so a later ConnectToServer can use it; the close event comes from
        /// CallbackDisconnect. When the socket is not connected, nothing is sent and the call still
        /// returns true.
        /// </summary>
        public bool DisconnectFromServer()
        {
            try
            {
                if (_bDisconnectRun)
                {
                    return true;
                }

                if (clientInfo != null)
                {
                    if (clientInfo.clientSocket.Connected)
                    {
                        _bDisconnectRun = true;

                        JObject d = new JObject();
                        d.Add("protocol", "disconnect_req");
                        SendJson(d.ToString());

                        clientInfo.clientSocket.BeginDisconnect(
                            true,
                            new AsyncCallback(CallbackDisconnect),
                            clientInfo.clientSocket);
                    }

                    return true;
                }

            }
            catch (Exception e)
            {
                CallbackWriteException(e.Message, e.StackTrace, 1);
                // Runs the disconnect callback directly so that a close event is still raised if
                // the socket ended up disconnected.
                CallbackDisconnect(null);
                _bDisconnectRun = false;
            }
            return false;
        }

        /// <summary>
        /// Returns false without sending when not connected; true means the send was started. The
        /// text is UTF8-encoded with &lt;EOF&gt; appended, e.g. {} goes out as the bytes of
        /// {}&lt;EOF&gt;, the same marker CallbackReceive splits on.
        /// </summary>
        public bool SendJson(string data)
        {
            try
            {
                if (!clientInfo.clientSocket.Connected)
                {
                    return false;
                }
                //---------------------------------------------------
                clientInfo.sendbuffer = data;
                byte[] byteData = System.Text.Encoding.UTF8.GetBytes(data + "<EOF>");
                clientInfo.clientSocket.BeginSend(byteData, 0, byteData.Length, SocketFlags.None,
                    new AsyncCallback(CallbackSend), clientInfo);
                return true;
            }
            catch (Exception e)
            {
                CallbackWriteException(e.Message, e.StackTrace, 1);
                DisconnectFromServer();
            }
            return false;
        }

        /// <summary>
        /// Builds the event JSON for handlerCustomEvent: open carries host and port, close carries
        /// sParam1 as close_type, and message carries only the text. An unlisted event type sends
        /// an empty object. Example: close with Disconnected code(1) and 0 gives event close,
        /// message Disconnected code(1), close_type 0.
        /// </summary>
        private bool NotifyParent(string sEventType, string sMsg, string sParam1, string sParam2)
        {
            try
            {
                JObject j = new JObject();
                if (sEventType == "open")
                {
                    j.Add("event", sEventType);
                    j.Add("message", sMsg);
                    j.Add("host", sParam1);
                    j.Add("port", sParam2);
                }
                else if (sEventType == "close")
                {
                    j.Add("event", sEventType);
                    j.Add("message", sMsg);
                    j.Add("close_type", sParam1);
                }
                else if (sEventType == "message")
                {
                    j.Add("event", sEventType);
                    j.Add("message", sMsg);
                }


                CallbackCustomEvent(j.ToString());
                return true;
            }
            catch (Exception e)
            {
                CallbackWriteException(e.Message, e.StackTrace, 1);
            }
            return false;
        }

        private void CallbackConnect(IAsyncResult ar)
        {
            try
            {
                // When the connect failed, the client reports a close, replaces the socket and
                // retries five seconds later, counting as pending until then. This repeats for as
                // long as connects keep failing.
                if (!clientInfo.clientSocket.Connected)
                {
                    NotifyParent("close", "Disconnected code(1)", "0", "");
                    clientInfo.clientSocket.Close();
                    clientInfo.clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    Task.Delay(5000).ContinueWith(t =>
                    {
                        _bConnectRun = false;
                        ConnectToServer(_serverIp, _serverPort);
                    });
                    return;
                }

                if (ar != null)
                {
                    clientInfo.clientSocket.EndConnect(ar);
                }
                // Receiving starts before connect_req is sent; the open event is raised only when
                // this receive chain reads the server's connect_res.
                clientInfo.clientSocket.BeginReceive(clientInfo.buffer, 0, clientInfo.buffer.Length, 0,
                    new AsyncCallback(CallbackReceive), clientInfo);

                JObject jConnect = new JObject();
                jConnect.Add("protocol", "connect_req");
                SendJson(jConnect.ToString());

                // Clearing the flag lets later ConnectToServer calls through once connected; the
                // failure paths clear it in the catch or in the delayed retry.
                _bConnectRun = false;
            }
            catch (Exception e)
            {
                CallbackWriteException(e.Message, e.StackTrace, 1);
                _bConnectRun = false;
            }
        }

        private void CallbackDisconnect(IAsyncResult ar)
        {
            try
            {
                if (!clientInfo.clientSocket.Connected)
                {
                    NotifyParent("close", "Disconnected code(2)", "0", "");
                    _bDisconnectRun = false;
                }
            }
            catch (Exception e)
            {
                CallbackWriteException(e.Message, e.StackTrace, 1);
                _bDisconnectRun = false;
            }
        }

        private void CallbackSend(IAsyncResult ar)
        {
            try
            {
                clientInfo.clientSocket.EndSend(ar);

                // Every completed send is logged except text containing heartbeat; a failed send
                // disconnects.
                if (clientInfo.sendbuffer.IndexOf("heartbeat") < 0)
                {
                    CallbackWriteLine(clientInfo.sendbuffer, 1);
                }
            }
            catch (Exception e)
            {
                CallbackWriteException(e.Message, e.StackTrace, 1);
                DisconnectFromServer();
            }
        }

        /// <summary>
        /// Decodes each read, appends it to sb and handles every complete &lt;EOF&gt;-terminated
        /// message in it, then posts the next receive unless a disconnect_res was seen. A read of
        /// zero bytes means the server closed.
        /// </summary>
        private void CallbackReceive(IAsyncResult ar)
        {
            string fullBuffer = "";
            bool bStop = false;
            try
            {
                Socket handler = clientInfo.clientSocket;
                int read = handler.EndReceive(ar);

                if (read > 0)
                {
                    // Incoming bytes are UTF8, as sends are.
                    char[] chars = new char[clientInfo.decoder.GetCharCount(clientInfo.buffer, 0, read)];
                    clientInfo.sb.Append(chars, 0, clientInfo.decoder.GetChars(clientInfo.buffer, 0, read, chars, 0));

                    while (clientInfo.sb.ToString().IndexOf("<EOF>") > -1)
                    {
                        fullBuffer = clientInfo.sb.ToString();
                        fullBuffer = fullBuffer.Substring(0, fullBuffer.IndexOf("<EOF>"));
                        // Removes the message plus the five characters of <EOF>. Example: sb
                        // holding A<EOF>B<EOF>C yields A, then B, and leaves C for the next read.
                        clientInfo.sb.Remove(0, fullBuffer.Length + 5);
                        //-----------------------------------------
                        if (fullBuffer.IndexOf("heartbeat") < 0)
                        {
                            CallbackWriteLine(fullBuffer, 1);
                        }
                        //-----------------------------------------
                        JObject jResponse = JsonConvert.DeserializeObject<JObject>(fullBuffer);
                        // Text that is not JSON, or JSON without a protocol field, throws here or
                        // on the deserialize above and goes to the catch, which disconnects.
                        if (jResponse["protocol"].ToString() == "connect_res")
                        {
                            clientInfo.sessionId = jResponse["session_id"].ToString();
                            clientInfo.heartbeat = DateTime.UtcNow;

                            IPEndPoint epRemote = (IPEndPoint)clientInfo.clientSocket.RemoteEndPoint;
                            NotifyParent("open", "Connected to server", epRemote.Address.ToString(), epRemote.Port.ToString());
                        }
                        else if (jResponse["protocol"].ToString() == "disconnect_res")
                        {
                            NotifyParent("close", jResponse["reason"].ToString(), jResponse["code"].ToString(), "");
                            // A code of 0 or more makes the client disconnect as well, while a
                            // negative code only reports the close; either way receiving stops
                            // after this read.
                            if (int.Parse(jResponse["code"].ToString()) >= 0)
                            {
                                DisconnectFromServer();
                            }
                        }
                        else if (jResponse["protocol"].ToString() == "heartbeat_res")
                        {
                            clientInfo.heartbeat = DateTime.UtcNow;
                        }
                        else
                        {
                            NotifyParent("message", fullBuffer, "", "");
                        }
                        //-----------------------------------------
                        if (jResponse["protocol"].ToString() == "disconnect_res")
                        {
                            // Messages later in the same read are still handled; only the next
                            // BeginReceive is skipped.
                            bStop = true;
                        }
                    }
                    //---------------------------------------------
                    if (!bStop)
                    {
                        handler.BeginReceive(clientInfo.buffer, 0, ClientInfoTcp.BufferSize, 0, new AsyncCallback(CallbackReceive), clientInfo);
                    }

                }
                else
                {
                    // The server closed the connection; the disconnect reports the close.
                    DisconnectFromServer();
                }
            }
            catch (Exception e)
            {
                CallbackWriteException(e.Message, e.StackTrace, 1);
                DisconnectFromServer();
                NotifyParent("close", "Disconnected code(2)", "0", "");
            }
        }

        //==============================
        // timer method
        private void TmrHeartbeat_Elapsed(object sender, System.Timers.ElapsedEventArgs ee)
        {
            try
            {
                _tickCount += 1;

                //---------------------------------------
                // check server alive
                if ((_tickCount % 30) == 0)
                {
                    // Every 30 ticks (about 30 seconds) the connection counts as dead when no
                    // connect_res or heartbeat_res has come for 180 seconds. The heartbeat time is
                    // reset first so the next check starts a fresh 180-second window, and the
                    // return skips the 60-tick step when both fall on the same tick.
                    if ((DateTime.UtcNow - clientInfo.heartbeat).TotalSeconds >= 180)
                    {
                        clientInfo.heartbeat = DateTime.UtcNow;
                        DisconnectFromServer();
                        return;
                    }
                }

                //---------------------------------------
                // heartbeat & reconnect
                if ((_tickCount % 60) == 0)
                {
                    // Every 60 ticks a connected socket gets heartbeat_req, whose heartbeat_res
                    // refreshes the liveness time; a disconnected one is reconnected with the last
                    // host and port, so after a drop the next try comes at the next multiple of 60
                    // ticks.
                    if (clientInfo.clientSocket.Connected)
                    {
                        JObject jHeartbeat = new JObject();
                        jHeartbeat.Add("protocol", "heartbeat_req");
                        SendJson(jHeartbeat.ToString());
                    }
                    else
                    {
                        ConnectToServer(_serverIp, _serverPort);
                    }
                }
            }
            catch (Exception e)
            {
                CallbackWriteException(e.Message, e.StackTrace, 1);
            }
        }
    }
}
