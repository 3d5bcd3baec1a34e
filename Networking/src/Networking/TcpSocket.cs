/*
 * Wraps the CC3100 driver's stream sockets as TCP clients and servers, with a TLS variant in
 * SecureSocket. Connect sends an asynchronous connect command and records the peer, while Listen
 * starts a thread that accepts one child socket at a time, polls it for data and closes it after a
 * period with no traffic. Data arriving on an accepted child is raised through OnDataReceived and,
 * if parsing succeeds, through OnHttpRequestReceived. SocketTimeout is shared between the accept
 * thread and the receive callback, and IsResetting makes the accept loop stand aside while Reset
 * replaces the listening socket.
 */
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System;
using System.Threading;

namespace Networking
{
    public class TcpSocket : IDisposable
    {
        public delegate void TcpReceivedEventHandler(TcpSocket sender, byte[] message, byte[] remoteIP, ushort remotePort);

        public event TcpReceivedEventHandler OnDataReceived;

        public delegate void HttpRequestReceivedEventHandler(HttpRequest request);

        public event HttpRequestReceivedEventHandler OnHttpRequestReceived;

        /// <summary>
        /// Default timeout, in seconds, for a new socket and for the wrappers built around accepted
        /// children.
        /// </summary>
        const UInt16 ListenerTimeout = 10;

        /// <summary>
        /// Idle limit in seconds for the current accepted child; the accept loop closes the child
        /// once this long passes with no activity.
        /// </summary>
        protected UInt16 SocketTimeout = 2;

        internal Socket baseSocket;

        /// <summary>
        /// Kept so that Connect and Reset can recreate the base socket with the same protocol,
        /// which is TLS for SecureSocket.
        /// </summary>
        Protocol Protocol = Networking.Protocol.TCP;

        public TcpSocket(CC3100Driver driver, UInt16 timeout = ListenerTimeout, bool persistent = true, Protocol protocol = Networking.Protocol.TCP)
        {
            // With persistent set, the socket joins the driver's Listeners list, which Close later
            // removes it from.
            baseSocket = new Socket(driver, (byte)Domain.AF_INET, (byte)SocketType.SOCK_STREAM, (byte)protocol);
            this.Protocol = protocol;
            this.SocketTimeout = timeout;
            if (persistent && !baseSocket.wifi.Listeners.Contains(this))
                baseSocket.wifi.Listeners.Add(this);
        }

        //Accepted client-side socket
        TcpSocket(Socket s, UInt16 timeout = ListenerTimeout)
        {
            baseSocket = s;
            this.SocketTimeout = timeout;
        }

        Thread listener;

        public void Connect(byte[] destinationIP, ushort port = 80, ushort timeout = 8000)
        {
            if (destinationIP == null)
                return;

            // Connecting again to the same address and port while still open does nothing, so
            // callers can call Connect before every send.
            if (ConnectedAddress != null && ConnectedAddress.BytesEqual(destinationIP) && baseSocket.RemotePort == port)
                return;
            if (ConnectedAddress != null)
                baseSocket.Close(false); //connected elsewhere: a new socket is opened below

            if (baseSocket.IsClosed)
                baseSocket = new Socket(baseSocket.wifi, (byte)Domain.AF_INET, (byte)SocketType.SOCK_STREAM, (byte)Protocol);

            // Builds a 9-byte address block: a leading value, then the port written from offset 1
            // and the destination address from offset 5.
            byte[] destAddr = new byte[9];
            destAddr[0] = 32;
            destAddr.Overwrite(1, port.ToBytes(false));
            destAddr.Overwrite(5, destinationIP);
            var response = baseSocket.wifi.Send(Opcodes.SL_OPCODE_SOCKET_CONNECTASYNCCOMMAND,
                        Command.PayloadBuilder((UInt16)0, baseSocket.socketID, destAddr),
                        baseSocket.socketID, Opcodes.SL_OPCODE_SOCKET_CONNECTASYNCRESPONSE,
                        timeout);
            // A reply whose first 16-bit value is zero counts as success; a timeout gives null
            // and, like any other code, throws.
            if (response != null && response.ToUInt16(0) == 0)
            {
                ConnectedAddress = destinationIP;
                baseSocket.RemotePort = port;
                baseSocket.IsClosed = false;
                baseSocket.IsClosing = false;
                // Registers the socket in the driver's table by ID, presumably so that its replies
                // are routed to it.
                baseSocket.wifi.sockets[baseSocket.socketID] = baseSocket;
            }
            else
            {
                throw new ApplicationException("TCP Socket Connect Failed to " + destinationIP.ToAddress()+ " on socket "+baseSocket.socketID);
            }

        }

        public void Listen(ushort port)
        {
            // Bind runs on every call, but a second call while the thread is alive returns here
            // and leaves listenPort unchanged.
            baseSocket.Bind(port);
            if (listener != null && listener.IsAlive)
                return;

            // Set before the thread starts because the thread's loop runs only while listenPort is
            // above zero.
            listenPort = port;
            listener = new Thread(Listen);
            listener.Start();

        }

        public void StopListening()
        {
            // The accept thread and any child polling loop see zero on their next check and exit;
            // the socket itself stays open.
            listenPort = 0;
        }

        static TimeSpan FiftyMilliseconds = new TimeSpan(0, 0, 0, 0, 50);

        void Listen()
        {
            baseSocket.Listen(listenPort);
            // Maps the socket ID to this object so the driver can find the listener for events on
            // that socket.
            if (baseSocket.wifi.ListenersBySocket.Contains(baseSocket.socketID))
                baseSocket.wifi.ListenersBySocket[baseSocket.socketID] = this;
            else
                baseSocket.wifi.ListenersBySocket.Add(baseSocket.socketID, this);


            Int16 status = 0;
            // Counts down on failed accepts; starting at 2, the third failure in a row (2, 1, then
            // 0) calls Reset and restarts the count.
            int errorCount = 2;
            while (listenPort > 0 && !baseSocket.wifi.IsDisposing)
            {
                status = -10;

                if (baseSocket.ChildSocket == null || baseSocket.ChildSocket.IsClosed)
                 {
                     // If the previous child closed within 50 ms of its last activity, this pass
                     // skips Accept and waits.
                     var hadRecentSibling = (baseSocket.ChildSocket != null && baseSocket.ChildSocket.IsClosed ? ((PowerState.Uptime - baseSocket.ChildSocket.LastActivity) < FiftyMilliseconds) : false);
                    if (!baseSocket.wifi.IsResetting && !IsResetting && baseSocket.wifi.IsConnected && !hadRecentSibling)
                    {
                        byte[] response = baseSocket.Accept();
                        if (response != null)
                        {
                            // Status is a 4-byte value at offset 9 of the accept reply; the remote
                            // port is read from bytes 15 to 16 and the address from bytes 17 to 20
                            // in reverse order.
                            status = (Int16)Utility.ExtractValueFromArray(response, 9, 4);
                            //I'm not sure there is an invalid port value here, 0 is certainly valid for the IpPort in the listening socket, but then the child socket should be filled in
                            var remotePort = new byte[] { response[15], response[16] }.ToUInt16();
                            var remoteIP = new byte[] { response[20], response[19], response[18], response[17] };

                            if (status == -1) //Connection limit reached
                            {
                                if (errorCount-- <= 0)
                                {
                                    errorCount = 2;
                                    Reset();
                                }
                            }
                            else if (status == -2 && !remoteIP.BytesEqual(new byte[4])) //Connection not accepted
                            {
                                if (errorCount-- <= 0)
                                {
                                    errorCount = 2;
                                    Reset();
                                }
                            }
                            else if (remotePort != 0 && !remoteIP.BytesEqual(new byte[4]) && status >= 0)
                            {
                                errorCount = 2;

                                // The status value is the child's socket ID when it is not
                                // negative.
                                TcpSocket client = new TcpSocket(new Socket(baseSocket.wifi, (byte)status) { RemoteIP = remoteIP, RemotePort = remotePort, SocketProtocol = Protocol });
                                // Each new child starts with the short 2-second idle limit;
                                // s_OnDataReceived raises it to 7 once real traffic arrives.
                                SocketTimeout = 2;
                                if (baseSocket.ChildSocket != null && !baseSocket.ChildSocket.IsClosed)
                                    baseSocket.ChildSocket.Close(false);
                                baseSocket.ChildSocket = client.baseSocket;

                                client.baseSocket.SetReceiveTimeout(0, 200000);
                                client.baseSocket.OnDataReceived += new Socket.ReceivedEventHandler(s_OnDataReceived);
                                Thread.Sleep(50);

                                // Polls the child until it closes, listening stops, a reset
                                // begins, or no activity is seen for SocketTimeout seconds.
                                while (client != null && listenPort > 0 && !client.baseSocket.IsClosed && !client.baseSocket.IsClosing && !IsResetting && !baseSocket.wifi.IsResetting && ((PowerState.Uptime - client.baseSocket.LastActivity).Ticks < TimeSpan.TicksPerSecond * SocketTimeout))
                                {
                                    // Only one receive is kept outstanding per child; a new one is
                                    // queued only when no receive reply is still pending.
                                    if (!client.baseSocket.wifi.PendingCommands.Any(Opcodes.SL_OPCODE_SOCKET_RECVASYNCRESPONSE, client.baseSocket.socketID))
                                        client.baseSocket.TcpReceive(768, false);

                                    Thread.Sleep(50);
                                }
                                client.baseSocket.OnDataReceived -= new Socket.ReceivedEventHandler(s_OnDataReceived);

                                // Skipped during a reset, since Reset closes and replaces the
                                // sockets itself.
                                if (!client.baseSocket.IsClosed && !client.baseSocket.IsClosing && !baseSocket.wifi.IsResetting && !IsResetting)
                                {
                                    client.baseSocket.Close(true);
                                }
                            }
                            else if (status == -2) //Listening
                            {
                                errorCount = 2;
                                Thread.Sleep(150);
                            }
                        }

                    }
                    else
                        Thread.Sleep(20);
                }
                Thread.Sleep(20);
            }
        }
        public byte[] ConnectedAddress
        {
            get
            {
                // Returns null once the socket is closed or closing, which makes Connect treat the
                // socket as unconnected.
                if (baseSocket.IsClosed || baseSocket.IsClosing)
                    return null;
                return _connectedAddress;
            }
            set
            {
                _connectedAddress = value;
            }
        }

        byte[] _connectedAddress;

        void s_OnDataReceived(Socket sender, byte[] message, byte[] sourceIP, ushort sourcePort)
        {

            // Only non-empty messages refresh LastActivity, so empty receives do not keep an idle
            // child open.
            if (message.Length > 0)
                sender.LastActivity = PowerState.Uptime;

            sender.PendingReceiveBytes -= message.Length;


            // Wraps the child so that handlers can reply on it; this constructor adds nothing to
            // the driver's listener lists.
            var s = new TcpSocket(sender, ListenerTimeout);
            if (OnDataReceived != null)
            {
                if (message.Length > 0)
                    SocketTimeout = 7;

                OnDataReceived(s, message, sourceIP, sourcePort);
            }

            if (OnHttpRequestReceived != null)
                try
                {
                    // Each received chunk is parsed on its own as a request; a malformed chunk or
                    // one without a request type leaves the child on the short 2-second limit.
                    var request = new HttpRequest(message, s) { LocalIP = sender.wifi.IPAddress, RemoteIP = sourceIP, SubnetMask = sender.wifi.SubnetMask };

                    if (!request.IsMalformed && request.RequestType != null)
                    {
                        SocketTimeout = 7;
                        OnHttpRequestReceived(request);
                    }
                    else
                        SocketTimeout = 2;


                }
                catch (Exception e)
                {
                    Debug.Print("Failed to handle HTTP request: " + e.Message);
                }

        }

        bool IsResetting;

        ushort listenPort;

        public void Reset()
        {
            // While set, the accept loop skips Accept and any child polling loop exits.
            IsResetting = true;
            // Only a listening socket is rebuilt; otherwise this only toggles the flag.
            if (listenPort > 0)
            {
                if (baseSocket != null)
                    baseSocket.Close(false);
                baseSocket = new Socket(baseSocket.wifi, (byte)Domain.AF_INET, (byte)SocketType.SOCK_STREAM, (byte)Protocol);
                // The new socket may get a different ID, so the listener is registered again under
                // the new one.
                if (baseSocket.wifi.ListenersBySocket.Contains(baseSocket.socketID))
                    baseSocket.wifi.ListenersBySocket[baseSocket.socketID] = this;
                else
                    baseSocket.wifi.ListenersBySocket.Add(baseSocket.socketID, this);

                baseSocket.Bind(listenPort);
                baseSocket.Listen(listenPort);
            }
            IsResetting = false;
        }

        public void Send(byte[] message)
        {

            baseSocket.Send(message);
        }
        internal void Send(byte[] message, int offset, Int16 size)
        {
            // Copies size bytes starting at offset into a new array before sending.
            Send(Utility.ExtractRangeFromArray(message, offset, size));
        }

        /// <summary>
        /// Close this socket.
        /// </summary>
        public void Close()
        {
            // Stops the accept thread, unregisters from both driver lists, then closes the base
            // socket.
            StopListening();
            if (baseSocket.wifi.ListenersBySocket.Contains(baseSocket.socketID))
                baseSocket.wifi.ListenersBySocket.Remove(baseSocket.socketID);
            if (baseSocket.wifi.Listeners.Contains(this))
                baseSocket.wifi.Listeners.Remove(this);
            baseSocket.Close(false);
        }

        /// <summary>
        /// Kill this socket immediately.
        /// </summary>
        public void Dispose()
        {
            Close();
        }
    }

    public class SecureSocket : TcpSocket
    {
        public SecureSocket(CC3100Driver driver, SecurityMethod method = SecurityMethod.TLSv1_2, SecurityCipher cipher = SecurityCipher.TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA, UInt16 timeout = 10, bool persistent = true)
            : base(driver, timeout, persistent, (Protocol)100)
        {

            // Configures the receive timeout and the TLS method and cipher on the new base socket
            // before any connect.
            baseSocket.SetReceiveTimeout(10, 90000);
            baseSocket.SetSecurityMethod(method);
            baseSocket.SetSecurityCipher(cipher);
        }
    }
}
