/*
 * Wraps the CC3100 driver's datagram sockets for sending, receiving and multicast membership.
 * Listen binds the socket, registers it with the driver and runs a polling thread that keeps one
 * receive outstanding while the socket is bound and Wi-Fi is connected. Received datagrams pass
 * through baseSocket_OnDataReceived, which drops packets sent from this device's own address and
 * forwards the rest to OnDataReceived subscribers. Reset rebuilds the socket and calls Listen
 * again with the saved port and address, while Close stops the thread and unregisters the socket.
 */
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Networking
{
    public class UdpSocket : IDisposable
    {
        /// <summary>
        /// The event handler for UDP Packet reception.
        /// </summary>
        /// <param name="sender">The socket that received the packet.</param>
        /// <param name="message">The incoming packet.</param>
        /// <param name="remoteIP">The IP address from which the packet was sent.</param>
        /// <param name="remotePort">The port from which the packet was sent.</param>
        public delegate void UdpReceivedEventHandler(UdpSocket sender, byte[] message, byte[] remoteIP, ushort remotePort);

        internal Socket baseSocket;

        /// <summary>
        /// Join a multicast group.
        /// </summary>
        /// <param name="ipAddress">IPv4 Address of the group.</param>
        public bool JoinMulticastGroup(byte[] ipAddress, AddressFilter incomingAddress = AddressFilter.Any)
        {
            // The option payload is the group address followed by the address filter as a 32-bit
            // value; the result is whatever SetOption reports.
            return baseSocket.SetOption(SocketOptionLevel.IP, SocketOption.AddMembership,
                Command.PayloadBuilder(ipAddress, (uint)incomingAddress)
            );
        }

        /// <summary>
        /// Leave a multicast group you are currently a member of.
        /// </summary>
        /// <param name="ipAddress">IPv4 Address of the group.</param>
        public bool LeaveMulticastGroup(byte[] ipAddress, AddressFilter incomingAddress = AddressFilter.Any)
        {
            return baseSocket.SetOption(SocketOptionLevel.IP, SocketOption.DropMembership,
                Command.PayloadBuilder(ipAddress, (uint)incomingAddress)
            );
        }

        /// <summary>
        /// Byte count requested on each receive made by the polling thread.
        /// </summary>
        static UInt16 MaxChunkSize = 512;

        public UdpSocket(CC3100Driver driver)
        {
            // Every UDP socket joins the driver's Listeners list, with no opt-out as TcpSocket
            // has.
            baseSocket = new Socket(driver, (byte)Domain.AF_INET, (byte)SocketType.SOCK_DATAGRAM, (byte)Protocol.UDP);
            if (!baseSocket.wifi.Listeners.Contains(this))
                baseSocket.wifi.Listeners.Add(this);
        }

        UdpSocket(Socket s)
        {
            baseSocket = s;
            if (!baseSocket.wifi.Listeners.Contains(this))
                baseSocket.wifi.Listeners.Add(this);

        }

        /// <summary>
        /// The last time an outgoing message was sent, and recieved back on the socket where it was sent. Implies that a socket can see its own outgoing messages.
        /// </summary>
        internal TimeSpan LastOutgoingMessageSeen = TimeSpan.MaxValue;

        /// <summary>
        /// The most recent time that a message was sent out on this socket.
        /// </summary>
        internal TimeSpan LastOutgoingMessageSent = TimeSpan.MaxValue;

        /// <summary>
        /// True while the polling thread is meant to run; StopListening makes it false.
        /// </summary>
        internal bool ShouldBeListening
        {
            get
            {
                return listenPort > 0;
            }
        }

        /// <summary>
        /// Milliseconds the polling thread waits after a failed receive or while the socket cannot
        /// receive.
        /// </summary>
        public UInt32 PollFrequency = 200;

        public void Listen(ushort port, byte[] address = null)
        {
            if (baseSocket.wifi.ListenersBySocket.Contains(baseSocket.socketID))
                baseSocket.wifi.ListenersBySocket[baseSocket.socketID] = this;
            else
                baseSocket.wifi.ListenersBySocket.Add(baseSocket.socketID, this);

            Bind(address, port);
            // Attached here as well as in the thread so that a packet arriving before the thread
            // starts still reaches the handler.
            if (!baseSocket.IsEventAttached)
                baseSocket.OnDataReceived += new Socket.ReceivedEventHandler(baseSocket_OnDataReceived);

            // A dead thread from an earlier Listen is cleared so a new one can start; a live
            // thread is kept and simply reads the new port and address.
            if (listener != null && !listener.IsAlive)
            {
                try
                {
                    StopListening();
                    Thread.Sleep((int)PollFrequency);
                    listener.Abort();
                }
                catch
                {
                }
                listener = null;
            }
            listenPort = port;
            listenAddress = address;
            if (listener == null)
            {
                listener = new Thread(Listen);
                listener.Start();
            }
        }

        public void StopListening()
        {
            listenPort = 0;
        }
        public event UdpReceivedEventHandler OnDataReceived
        {
            // Add and remove are synchronized, and baseSocket_OnDataReceived copies the delegate
            // before calling it, so a subscriber change made during delivery does not race the
            // call.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                dataReceivedHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                dataReceivedHandler -= value;
            }
        }
        Thread listener;
        UdpReceivedEventHandler dataReceivedHandler;
        ushort listenPort;
        byte[] listenAddress;
        /// <summary>
        /// Set by Bind and cleared by Close and Reset; the polling thread never receives while it
        /// is false.
        /// </summary>
        bool IsBound;

        void Listen()
        {
            if (!baseSocket.IsEventAttached)
                baseSocket.OnDataReceived += new Socket.ReceivedEventHandler(baseSocket_OnDataReceived);
            while (listenPort > 0 && !baseSocket.wifi.IsDisposing)
            {
                // A receive is queued only when no receive-from reply is pending for this socket,
                // which keeps one request outstanding at a time.
                if (IsBound && baseSocket.wifi.IsConnected && !baseSocket.wifi.PendingCommands.Any(Opcodes.SL_OPCODE_SOCKET_RECVFROMASYNCRESPONSE, baseSocket.socketID))
                {
                    // A false return from Receive makes the loop wait PollFrequency ms before
                    // trying again.
                    if (!baseSocket.Receive(MaxChunkSize))
                        Thread.Sleep((int)PollFrequency);
                }
                else if (!IsBound || !baseSocket.wifi.IsConnected)
                {
                    Microsoft.SPOT.Debug.Print("Skipping Socket Receive because: " + (!IsBound ? "IsBound is False " : "") + (!baseSocket.wifi.IsConnected ? "wifi is not connected " : ""));
                    Thread.Sleep((int)PollFrequency);
                }
                Thread.Sleep(30);
            }
            // Detaches the handler on exit; Listen and the next thread attach it again.
            baseSocket.OnDataReceived -= new Socket.ReceivedEventHandler(baseSocket_OnDataReceived);
        }

        void baseSocket_OnDataReceived(Socket sender, byte[] message, byte[] sourceIP, ushort sourcePort)
        {
            var handler = dataReceivedHandler;
            // Events for other socket IDs are ignored, which matters after Reset replaces the
            // socket.
            if (handler != null && sender.socketID == baseSocket.socketID)
            {
                //Ignore broadcasts from ourself
                if (sourceIP.BytesEqual(baseSocket.wifi.IPAddress))
                {
                    // Packets from this device's own address are counted here and never passed to
                    // subscribers.
                    LastOutgoingMessageSeen = PowerState.Uptime;
                    return;
                }

                if (message.Length > 0)
                    baseSocket.LastActivity = PowerState.Uptime;

                handler(this, message, sourceIP, sourcePort);
            }
        }

        public void Send(byte[] message, byte[] destinationIP, ushort port)
        {
            if (message == null)
                return;
            // LastOutgoingMessageSent changes only when the base socket reports a successful send;
            // a null message sends nothing.
            if (baseSocket.Send(message, destinationIP, port))
                LastOutgoingMessageSent = PowerState.Uptime;

        }

        public void Close()
        {
            StopListening();
            if (baseSocket.wifi.ListenersBySocket.Contains(baseSocket.socketID))
                baseSocket.wifi.ListenersBySocket.Remove(baseSocket.socketID);
            if (baseSocket.wifi.Listeners.Contains(this))
                baseSocket.wifi.Listeners.Remove(this);
            baseSocket.Close(false);
            // Cleared after closing so that a later Listen must bind again before the thread
            // receives.
            IsBound = false;

        }

        public void Dispose()
        {
            Close();
        }

        internal void Reset()
        {
            // Only a listening socket is rebuilt; otherwise Reset does nothing.
            if (listenPort > 0)
            {
                IsBound = false;
                baseSocket.Close(false);
                baseSocket = new Socket(baseSocket.wifi, (byte)Domain.AF_INET, (byte)SocketType.SOCK_DATAGRAM, (byte)Protocol.UDP);
                if (baseSocket.wifi.ListenersBySocket.Contains(baseSocket.socketID))
                    baseSocket.wifi.ListenersBySocket[baseSocket.socketID] = this;
                else
                    baseSocket.wifi.ListenersBySocket.Add(baseSocket.socketID, this);
                // Binds the new socket and registers it with the saved port and address; a thread
                // that is still alive keeps running and uses the new socket.
                Listen(listenPort, listenAddress);

            }
        }

        public void Bind(byte[] address, ushort port)
        {
            baseSocket.Bind(address, port);
            IsBound = true;
        }

        public void RecieveFrom()
        {
            // Requests one receive of 48 bytes; the data arrives through the same event path as
            // packets received while listening.
            baseSocket.Receive(48);
        }
    }
}
