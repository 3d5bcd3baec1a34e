using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System;
using System.Runtime.CompilerServices;

namespace Networking
{
    public class Socket
    {
        #region Public Declared Values
        public Socket ChildSocket = null;

        /// <summary>
        /// Boolean value that controls the polling thread from polling a currently sending Socket.
        /// </summary>
        public bool IsSending = false;
        #endregion

        #region Private Delcared Values
        internal CC3100Driver wifi;
        internal ushort boundPort;
        internal int PendingReceiveBytes;
        internal bool IsClosing;

        /// <summary>
        /// Delegate value for the ReceivedEvent
        /// </summary>
        /// <param name="message">Message payload</param>
        /// <param name="sourceIP">Source of the event.  IP Address.</param>
        /// <param name="sourcePort">Source of the event. Port.</param>
        public delegate void ReceivedEventHandler(Socket sender, Byte[] message, Byte[] sourceIP, UInt16 sourcePort);        

        /// <summary>
        /// Event dedicated to receiving data.
        /// </summary>
        public event ReceivedEventHandler OnDataReceived = null;

        public delegate void SocketAcceptedEventHandler(Socket sender, Byte[] sourceIP, UInt16 sourcePort);

        /// <summary>
        /// Event fired when a Socket is Accepted by the radio.
        /// </summary>
        public static event SocketAcceptedEventHandler OnSocketAccepted = null;

        /// <summary>
        /// Quick access to the SocketID that created this Socket.
        /// </summary>
        internal byte socketID = 0xff;
        #endregion

        #region Socket Status Helpers
        /// <summary>
        /// Last activity time and date in the socket.
        /// </summary>
        internal TimeSpan LastActivity = PowerState.Uptime;
        private object lockObj = new object(); // Used to perform soft blocking.
        #endregion
        internal Protocol SocketProtocol = Protocol.TCP;

        /// <summary>
        /// Determines if this socket is or has been marked as closed. 
        /// </summary>
        internal bool IsClosed = true;

        /// <summary>
        /// Sloppy way to determine if we are queing a packet!
        /// This is assuming local area networking with no coutless GHZ or GHZ micro wave interference!
        /// </summary>
        internal TimeSpan LastSend = new TimeSpan(0);

        internal Socket(CC3100Driver driver, byte domain, byte type, byte protocol, UInt32 timeout = 10 * 1000)
        {
            if (!driver.IsConnected) throw new Exception("Cannot Open socket when disconnected. ");
            wifi = driver;
            SocketProtocol = (Protocol)protocol;
            byte[] response = driver.Send(Opcodes.SL_OPCODE_SOCKET_SOCKET, Command.PayloadBuilder(domain, type, protocol), Opcodes.SL_OPCODE_SOCKET_SOCKETASYNCRESPONSE, timeout);
            if (response == null || response.Length != 4) throw new Exception("Failed to open a new socket");
            socketID = response[2];
            if (socketID < wifi.sockets.Length) wifi.sockets[socketID] = this;
            IsClosed = false;
            LastActivity = Microsoft.SPOT.Hardware.PowerState.Uptime;
        }

        /// <summary>
        /// Builds a socket wrapper when an event is fired from the CC3100.
        /// </summary>
        internal Socket(CC3100Driver driver, byte SocketID)
        {
            wifi = driver;
            socketID = SocketID;
            if (socketID < wifi.sockets.Length) wifi.sockets[socketID] = this;
            IsClosed = false;
            LastActivity = Microsoft.SPOT.Hardware.PowerState.Uptime;
        }

        private byte[] remoteIP;

        public byte[] RemoteIP
        {
            get { return remoteIP; }
            internal set { remoteIP = value; }
        }


        private UInt16 remotePort;

        public UInt16 RemotePort
        {
            get { return remotePort; }
            internal set { remotePort = value; }
        }

        /// <summary>
        /// Sends data to a remote or local host.
        /// </summary>
        /// <param name="data">Payload of the request</param>
        public void Send(byte[] data)
        {
            if (IsClosed) return;
            IsSending = true;
            wifi.SendAsync(Opcodes.SL_OPCODE_SOCKET_SEND, Command.PayloadBuilder((UInt16)data.Length, socketID, (byte)204, data));
            LastSend = PowerState.Uptime;
            IsSending = false;
        }

        /// <summary>
        /// Async Socket Send for Internet connections..
        /// </summary>
        public bool Send(byte[] data, byte[] destinationIP, UInt16 port)
        {
            if (IsClosed || IsClosing || data == null || destinationIP == null) return false;
            IsSending = true;
            wifi.SendAsync(Opcodes.SL_OPCODE_SOCKET_SENDTO, Command.PayloadBuilder((UInt16)data.Length, socketID, (byte)32, port.ToBytes(false), (UInt16)0xCCCC, destinationIP, data));
            IsSending = false;
            return true;
        }

        /// <summary>
        /// Uses a request to get the latest data from a remote device.
        /// </summary>
        /// <param name="chunkSize">Chunk size to try to fit in the MTU.</param>
        public bool Receive(UInt16 chunkSize = 48)
        {
            if (wifi.IsResetting || IsClosed || IsClosing)
            {
                Debug.Print("Skipping Socket Recv because: " + (wifi.IsResetting ? "Wifi is Resetting, " : "") + (IsClosed ? "Socket " + socketID + " is closed, " : "") + (IsClosing ? "Socket " + socketID + " is closing" : ""));
                return false;
            }
            return null != wifi.Send(Opcodes.SL_OPCODE_SOCKET_RECVFROM, Command.PayloadBuilder(chunkSize, socketID, (byte)32), socketID, Opcodes.SL_OPCODE_SOCKET_RECVFROMASYNCRESPONSE, 2000);
        }

        /// <summary>
        /// Requests the CC3100 for any pending Receive data.
        /// </summary>
        public void TcpReceive(ushort chunkSize = 512, bool blocking = false)
        {
            if (wifi.IsResetting || IsClosed || IsClosing || PendingReceiveBytes > 0 || IsSending || LastSend.Ticks > 0) return;
            wifi.SendAsync(Opcodes.SL_OPCODE_SOCKET_RECV, Command.PayloadBuilder(chunkSize, socketID));
        }

        /// <summary>
        /// The one who thought of this method in the Protocol Layer will be responsibile for cleaning it up!
        /// </summary>
        public void TcpReceive2(ushort chunkSize = 512)
        {
            if (wifi.IsResetting || IsClosed || IsSending) return;
            wifi.SendAsync(Opcodes.SL_OPCODE_SOCKET_RECV, Command.PayloadBuilder(chunkSize, socketID));
        }

        public void Bind(UInt16 port)
        {
            Bind(wifi.IPAddress, port);
        }

        public void Bind(byte[] address, UInt16 port)
        {
            boundPort = 0;
            byte[] response = null;
            byte tries = 3; // We will attempt this connection 3 times
            Debug.Print("Binding socket " + socketID + " to port " + port + (address != null ? " and address: " + address.ToAddress() : string.Empty));
            while (tries-- > 0 && (response == null || response.Length < 4 || response.ToUInt16() != 0))//bind failed... I don't have any other error codes.
            {
                response = wifi.Send(Opcodes.SL_OPCODE_SOCKET_BIND, Command.PayloadBuilder((UInt16)0, socketID, (byte)32, port.ToBytes(false), (UInt16)0xCCCC, address ?? new byte[4]), socketID, Opcodes.SL_OPCODE_SOCKET_BINDASYNCRESPONSE, 5000);
            }
            if (response == null || response.Length < 4 || response.ToUInt16() != 0) throw new Exception("Failed to bind socket port " + port);
            if (response[2] != socketID) Debug.Print("EEK!  We got the response for another socket!  Not good! ");
            boundPort = port;
        }

        internal static void FireSocketAcceptedEvent(Socket s, byte[] message)
        {
            if (OnSocketAccepted != null) OnSocketAccepted(s, new byte[] {message[20], message[19], message[18], message[17] }, new byte[] { message[15], message[16] }.ToUInt16());
        }

        #region Events Actions
        /// <summary>
        /// Searches to see if anyone is listening to this event.
        /// </summary>
        internal bool IsEventAttached { get { return OnDataReceived != null; } }

        /// <summary>
        /// Fires an event to listeners or procceeds if no listeners are present.
        /// </summary>
        /// <param name="message">Message to return via the handler, usually comes from the wifi.</param>
        internal void FireReceivedEvent(IMessagePacket message)
        {
            if (OnDataReceived != null) // Check to see if someone is listening
            {
                UInt16 messageLength = message.Content.ToUInt16();
                if (messageLength >= 0x7FFF)
                {
                    Debug.Print("Error in the Socket Recv Response!");
                    return;
                }
                if (messageLength > 0) LastActivity = PowerState.Uptime;
                try
                {
                    if (message.Opcode == Opcodes.SL_OPCODE_SOCKET_RECVASYNCRESPONSE)
                    {

                        OnDataReceived(this,
                        Utility.ExtractRangeFromArray(message.Content, 3, messageLength),
                        this.RemoteIP,
                        this.RemotePort);
                    }
                    else
                    {
                        OnDataReceived(this,
                        Utility.ExtractRangeFromArray(message.Content, 12, messageLength),
                        Utility.ExtractRangeFromArray(message.Content, 8, 4),
                        message.Content.ToUInt16(4, false));
                    }

                }
                catch (Exception e)
                {
                    Debug.Print("Failed to fire recv event: " + e.Message);
                }
            }
        }

        public byte[] Accept()
        {
            // I feel this should be blocking or near enough so the code can't release the port.
            return wifi.Send(Opcodes.SL_OPCODE_SOCKET_ACCEPT, Command.PayloadBuilder(socketID), socketID, Opcodes.SL_OPCODE_SOCKET_ACCEPTASYNCRESPONSE, 3000);
        }

        /// <summary>
        /// A request to have the CC3100 listen for incoming requests on this socket.
        /// </summary>
        /// <param name="port"></param>
        /// <param name="backlog"></param>
        public void Listen(UInt16 port, UInt32 backlog = 0)
        {
            wifi.Send(Opcodes.SL_OPCODE_SOCKET_LISTEN, Command.PayloadBuilder(socketID, backlog), socketID, Opcodes.SL_OPCODE_SOCKET_LISTENASYNCRESPONSE, 3000);
        }

        public void Listen(UInt32 backlog = 0)
        {
            if (boundPort == 0) return;
            wifi.Send(Opcodes.SL_OPCODE_SOCKET_LISTEN, Command.PayloadBuilder(socketID, backlog), socketID, Opcodes.SL_OPCODE_SOCKET_LISTENASYNCRESPONSE, 3000);
        }
        #endregion

        #region Socket Options

        internal bool SetOption(SocketOptionLevel level, SocketOption option, byte[] value)
        {
            byte[] response = wifi.Send(Opcodes.SL_OPCODE_SOCKET_SETSOCKOPT, Command.PayloadBuilder(socketID, (byte)level, (byte)option, (byte)value.Length, value), socketID, Opcodes.SL_OPCODE_SOCKET_SETSOCKOPTASYNCRESPONSE, 3000);
            if (response == null || response.Length < 4) return false;

            if (response.ToUInt16() == 0) return true;
            else
            {
                Debug.Print("SOCKET ERROR CODE!!  CODE = " + response.ToInt16());
                return false;
            }
        }

        private byte[] GetOption(SocketOptionLevel option)
        {
            return wifi.Send(Opcodes.SL_OPCODE_SOCKET_GETSOCKOPT, Command.PayloadBuilder(socketID, -1, (int)((byte)option)), socketID, Opcodes.SL_OPCODE_SOCKET_GETSOCKOPTASYNCRESPONSE, 3000);

        }
        /// <summary>
        /// Sets a time out that is reached while waiting for a remote host to send data to this socket.
        /// </summary>
        /// <param name="seconds">Whole seconds of the time out.</param>
        /// <param name="microseconds">Additional microseconds of the time out.</param>
        internal bool SetReceiveTimeout(UInt32 seconds = 10, UInt32 microseconds = 90000)
        {
            return SetOption(SocketOptionLevel.SOL_SOCKET, SocketOption.SO_RCVTIMEO, Command.PayloadBuilder(seconds.ToBytes(false), microseconds.ToBytes(false)));
        }

        internal bool SetSecurityMethod(SecurityMethod method = SecurityMethod.TLSv1_2)
        {
            return SetOption(SocketOptionLevel.SOL_SOCKET, SocketOption.SO_SECMETHOD, Command.PayloadBuilder((byte)method));
        }

        internal bool SetSecurityCipher(SecurityCipher cipher = SecurityCipher.TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA)
        {
            return SetOption(SocketOptionLevel.SOL_SOCKET, SocketOption.SO_SECURE_CIPHERS, Command.PayloadBuilder((uint)cipher));
        }
        #endregion

        #region Socket Kill!
        /// <summary>
        /// Goes through a teardown/symbolic teardown of the socket given the highest and lowest units.
        /// </summary>
        /// <param name="symbolic">If there was an error before causally mark this socket as nolonger of value! </param>
        public void Close(bool symbolic = false)
        {
            lock (lockObj)
            {
                if (IsClosed) return;

                IsClosing = true;

                if (!IsClosed)
                {
                    // Don't flood the network with registering requests that will likely fail.
                    if (!wifi.IsResetting && !symbolic)
                    {
                        byte[] response = wifi.Send(Opcodes.SL_OPCODE_SOCKET_CLOSE, // Opcode 
                            Command.PayloadBuilder(socketID), // Socket ID 
                            socketID, // SocketID 
                            Opcodes.SL_OPCODE_SOCKET_CLOSEASYNCRESPONSE, // Await Opcode
                            3000); // Timeout time
                    }
                    LastActivity = PowerState.Uptime;
                    IsClosed = true;
                }
                IsClosing = false;
            }
        }
        #endregion

        static byte[] packetTail = new byte[8];
        
    }
}
