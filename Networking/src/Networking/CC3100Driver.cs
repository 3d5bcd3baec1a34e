/*
 * Drives a WiFi network processor over a serial port by framing opcode commands and parsing opcode
 * responses, and builds device start-up, connection, profile, policy, scan, mDNS, DNS and
 * HTTP-token operations on that exchange. Callers use Send, which queues a PendingCommand and then
 * waits on the Responses list for a matching reply. The PollInterrupt thread reads incoming bytes
 * first, and writes queued commands only when the port has nothing waiting and the device has
 * reported init complete. Read turns complete frames into ReceivedResponse objects, and the
 * PollResponses thread passes queued responses to ResponseHandler, which updates connection state,
 * sockets and events. A watchdog timer, created by the first successful Start, calls
 * ResetAndReconnect when a worker thread has died, a queue reports deadlock, or a link that was up
 * before is lost.
 */
using System;
using System.Collections;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

#pragma warning disable 1591

namespace Networking {
    /// <summary>
    /// Driver Interface for the CC3100 'Simple Link' WiFi chip.
    /// Serial communications are done through the UART.
    /// Only 10 concurrent sockets are possible with this driver/hardware (SL_MAX_SOCKETS).
    /// </summary>
    public class CC3100Driver : IDisposable {
        #region constants
        
        /// <summary>
        /// The socket table is sized MaxSockets + 10, so it has 20 slots, and it is indexed
        /// directly by the socket byte the device reports in its replies.
        /// </summary>
        public const uint MaxSockets = 10;
        public static uint lastMem1 = 0;
        public static uint lastMem2 = 0;
        public static uint sendCount = 0;
        #endregion constants

        #region fields
        /// <summary>
        /// Runs Init; Start blocks on InitWaiter until this thread signals it or 25 seconds pass.
        /// </summary>
        Thread              InitThread;
    
        public bool         WriteEnabled;
        public bool         UseCC3100Profiles;

        internal OutputPort resetPin;
        
        /// <summary>
        /// Driven high to power the device and low to power it down; PowerUp and Shutdown read its
        /// current level to tell whether the device is on.
        /// </summary>
        internal OutputPort hibernatePin;
        internal SerialPort port;
        internal byte[]     spVersion;
        internal bool       IsDisposing;
        /// <summary>
        /// True for the whole of ResetAndReconnect. A second call made during that time returns at
        /// once, and ResetListenerSockets skips closing listeners while it is true.
        /// </summary>
        public   bool       IsResetting;
        internal bool       WasDisconnected;
        /// <summary>
        /// Stays null until the first Start that succeeds, which is why DelayWatchDog and the
        /// finally block of ResetAndReconnect test it before calling Change.
        /// </summary>
        internal Timer      WatchDogTimer;
        /// <summary>
        /// Only ResponseHandler sets this to true, on the init-complete response. Write refuses to
        /// send while it is false, so commands queued earlier wait in PendingCommands.
        /// </summary>
        internal bool       IsInitialized;

        private bool        IsWriting;
        private bool        IsReading;

        private bool        _isConnected;
        /// <summary>
        /// ResetAndReconnect copies its silent argument here at the start and clears it in its
        /// finally block.
        /// </summary>
        internal bool       SuppressReConnectionEvent;
        private uint        _lastStatus;
        internal string     ssid;

        byte[]  _macAddress;
        Thread  ConnectedThread;
        
        /// <summary>
        /// Set the first time an IP address is acquired; PulseCheck only reconnects after a lost
        /// link once this is true.
        /// </summary>
        internal bool       HasConnectedBefore;

        public ILog         Log;

        byte[] nvBuffer;
        
        WifiAdapter.ConnectedEventHandler       connectedHandler;
        WifiAdapter.TokenRequestEventHandler    tokenRequestHandler;
        
        #endregion fields

        #region events

        /// <summary>
        /// The add and remove accessors are synchronized on the instance, so handlers can subscribe
        /// and unsubscribe from any thread; the handler is later invoked on a separate thread by
        /// ConnectedInvoke.
        /// </summary>
        public event WifiAdapter.ConnectedEventHandler OnConnectedEvent {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                connectedHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                connectedHandler -= value;
            }
        }

        public event WifiAdapter.TokenRequestEventHandler OnTokenRequestEvent {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                tokenRequestHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                tokenRequestHandler -= value;
            }
        }

        /// <summary>
        /// Held by Write while it builds a frame and writes it to the port.
        /// </summary>
        internal object     portLock = new object();

        #endregion events
        
        private TimeSpan    ThirtySeconds  = new TimeSpan(0, 0,30  );
        private TimeSpan    OneMinute      = new TimeSpan(0, 1, 0  );
        
        AutoResetEvent      Waiter         = new AutoResetEvent(false);
        AutoResetEvent      nvWaiter       = new AutoResetEvent(false);
        /// <summary>
        /// Read sets this after every complete frame. Send waits on it for 30 ms at a time, so each
        /// wake is only a cue to check Responses again.
        /// </summary>
        AutoResetEvent      BlockingHold   = new AutoResetEvent(false);
        /// <summary>
        /// Read sets this when a response is queued; PollResponses waits on it for up to 100 ms
        /// when nothing is queued.
        /// </summary>
        AutoResetEvent      ResponseReadyFlag = new AutoResetEvent(false);
        /// <summary>
        /// Set by the serial DataReceived event; PollInterrupt waits on it for up to 20 ms when it
        /// has nothing to read or write.
        /// </summary>
        AutoResetEvent      DataWaitingFlag = new AutoResetEvent(false);
        
        #region warts
        
        internal bool                   useDHCP                 = true;
        public   bool                   ShouldReconnect         = true;
        private Thread                  InterruptPoller;
        private Thread                  ResponseDispatcher;
        /// <summary>
        /// Uptime when the latest frame was parsed or handled. It holds MaxValue until the first
        /// response arrives.
        /// </summary>
        internal TimeSpan               LastResponse            = TimeSpan.MaxValue;

        #endregion warts

        #region collections

        /// <summary>
        /// Replaced by a fresh empty array on every PowerUp and ResetListenerSockets, because
        /// socket numbers from before a power cycle no longer exist on the device.
        /// </summary>
        internal Socket[]                sockets                = new Socket[MaxSockets + 10];
        /// <summary>
        /// Emptied by ResetListenerSockets together with the socket table.
        /// </summary>
        internal Hashtable               ListenersBySocket      = new Hashtable();
        /// <summary>
        /// Holds the commands whose Send call is still waiting. Read checks it under its lock, so a
        /// reply that a Send is waiting for stays marked as not returned.
        /// </summary>
        internal SafeMessageList         WaiterOpCodes          = new SafeMessageList();
        internal ManualResetEvent        InitWaiter             = new ManualResetEvent(false);
        internal ArrayList               Listeners              = new ArrayList();
        /// <summary>
        /// Commands queued by Send and written to the port one at a time by PollInterrupt.
        /// </summary>
        internal SafeMessageList         PendingCommands        = new SafeMessageList();
        /// <summary>
        /// Parsed frames added by Read; a waiting Send picks its reply out of this list, and
        /// PollResponses removes entries and hands them to ResponseHandler.
        /// </summary>
        internal SafeMessageList         Responses              = new SafeMessageList();
        /// <summary>
        /// Holds the frame being assembled, kept across Read calls so that a frame split over
        /// several serial bursts is completed on a later pass.
        /// </summary>
        private ListOfByte               portBuffer             = new ListOfByte(200);

        #endregion

        /// <summary>
        /// One command waiting to be written. CreateTime is stamped at construction, and WaitOpcode
        /// and WaitSocket record the reply the sender waits for.
        /// </summary>
        public class PendingCommand : IMessagePacket {
            public PendingCommand() {
                CreateTime = PowerState.Uptime;
            }

            public byte[] Content { get; set; }

            public Opcodes  WaitOpcode   { get; set; }
            public TimeSpan CreateTime   { get; set; }
            public Opcodes  Opcode       { get; set; }
            public byte     WaitSocket   { get; set; }
            public bool     ResponseReturned { get; set; }
        }
        /// <summary>
        /// One frame received from the device. Opcode and WaitOpcode are both set from the frame's
        /// opcode field, and Content is the part of the frame after its 12-byte header.
        /// </summary>
        public class ReceivedResponse : IMessagePacket {
            public ReceivedResponse() {
                CreateTime = PowerState.Uptime;
            }


            public byte[]  Content           { get; set; }
            public TimeSpan CreateTime        { get; set; }
            public bool     ResponseReturned  { get; set; }
            public Opcodes  Opcode            { get; set; }
            public Opcodes  WaitOpcode        { get; set; }
            /// <summary>
            /// For the listed socket replies this is Content[2], so a close response whose content
            /// starts with bytes x, x, 3 gives socket 3. Every other reply, and any content shorter
            /// than 4 bytes, gives 255, the same value Send uses by default, so non-socket replies
            /// match a Send that names no socket.
            /// </summary>
            public byte     WaitSocket { get { 
                if ( Content == null || Content.Length < 4 || Opcode == Opcodes.SL_OPCODE_UNKOWN )  return 255;
                switch ( Opcode ) 
                {
                    case Opcodes.SL_OPCODE_SOCKET_CONNECTASYNCRESPONSE:
                    case Opcodes.SL_OPCODE_SOCKET_RECVASYNCRESPONSE:
                    case Opcodes.SL_OPCODE_SOCKET_RECVFROMASYNCRESPONSE:
                    case Opcodes.SL_OPCODE_SOCKET_TXFAILEDASYNCRESPONSE: 
                    case Opcodes.SL_OPCODE_SOCKET_SOCKETRESPONSE: 
                    case Opcodes.SL_OPCODE_SOCKET_CLOSERESPONSE: 
                    case Opcodes.SL_OPCODE_SOCKET_BINDRESPONSE: 
                    case Opcodes.SL_OPCODE_SOCKET_CONNECTRESPONSE: 
                    case Opcodes.SL_OPCODE_SOCKET_SETSOCKOPTRESPONSE: 
                    case Opcodes.SL_OPCODE_SOCKET_GETSOCKOPTRESPONSE: {
                        return Content[2];
                    }
                    default : return 255;
                }
            } }
             /// <summary>
             /// Shows the opcode in hex and at most the first 30 payload bytes.
             /// </summary>
             public override string ToString() {
                return "Opcode: " + ((ushort)Opcode).ToHexString() + ", Payload: " + Content.ToHexString(0, 30);
            }

        }

        /// <summary>
        /// Reset to the current uptime at the start of each ResetAndReconnect.
        /// </summary>
        private TimeSpan startTime = PowerState.Uptime;

        #region debugging

        public string Name = string.Empty;
        #endregion debugging
    
        
        /// <summary>
        /// Opens the port at 115200 baud, 8 data bits, no parity, one stop bit, with RTS
        /// handshaking, and starts both worker threads. The device itself stays powered down, with
        /// the hibernate pin low, until PowerUp drives it high.
        /// </summary>
        internal CC3100Driver(string comPort = "COM2", Cpu.Pin hibernatePin = (Cpu.Pin)22, Cpu.Pin resetPin = Cpu.Pin.GPIO_NONE) {
            Debugger.Verbose = false;

            this.hibernatePin = new OutputPort(hibernatePin, false);

            if ( resetPin != Cpu.Pin.GPIO_NONE ) {
                this.resetPin     = new OutputPort(resetPin,     false);
            }
            port             = new SerialPort(comPort, 115200, Parity.None, 8, StopBits.One);
            port.Handshake   = Handshake.RequestToSend;
            port.DataReceived +=new SerialDataReceivedEventHandler(port_DataReceived);
            InterruptPoller  = new Thread(PollInterrupt); InterruptPoller.Priority     = ThreadPriority.AboveNormal;  InterruptPoller.Start();
            ResponseDispatcher = new Thread(PollResponses); ResponseDispatcher.Priority = ThreadPriority.AboveNormal;  ResponseDispatcher.Start();
            port.Open();
        }
        /// <summary>
        /// Only wakes PollInterrupt; all reading happens on that thread.
        /// </summary>
        void port_DataReceived( object sender, SerialDataReceivedEventArgs e ) {
            DataWaitingFlag.Set();
        }

        /// <summary>
        /// Bit 0 of the status word in each frame header gives DeviceHasIP. A status of 0x01 with
        /// IsConnected true leaves IsOnline as it is, while 0x00 clears it. This setter only ever
        /// lowers IsOnline; it is raised only when an IP-acquired response is handled.
        /// </summary>
        internal uint LastStatus {
            get { return _lastStatus; }
            set {
                _lastStatus     = value;
                DeviceHasIP      = ( ( value & 1 ) != 0 );
                if ( (!DeviceHasIP || !IsConnected)) { //this happens when you lose your signal for too long.
                    IsOnline = false;
                }
            }
        }

        /// <summary>
        /// If the device is already on, Shutdown drives the pin low for 100 ms and clears both
        /// queues, so the device goes through an off period before the pin is driven high again.
        /// Success is reported later by the init-complete response, not by this method.
        /// </summary>
        internal void PowerUp() {
            Debug.EnableGCMessages(false);
            IsConnected     = false;
            if ( hibernatePin.Read() ) { //If the device is currently on, power it off. 
                this.Shutdown();
            }
            ClearNetworkProperties( );
            Debug.Print("Starting up CC3100...");
            IsInitialized                = false;
            sockets                      = new Socket[MaxSockets + 10]; //reset state as if it's a clean start to match the hardware.
            hibernatePin.Write( true );
        }
        
        /// <summary>
        /// iniitializes hardware, restores state, and enables the device to receive and transmit - from a 'wait' state after power is turned on.  
        /// to start the full profile/policy management and connection management strategy, see the CC3100Driver.Init() method.
        /// </summary>
        internal void Start( byte mode = 0, bool ExceptionOnStartFailure = true) {
            // Releasing BlockingHold lets any Send blocked from before the restart check its state
            // again.
            BlockingHold.Set();
            InitWaiter.Reset();
            InitThread = new Thread( Init );                                                    //Start by attempting to connect.
            InitThread.Start();
            // Init signals InitWaiter both when it succeeds and when it fails, so this usually
            // returns early; the 25-second bound covers an Init that hangs.
            InitWaiter.WaitOne( 25000, true );                                                  //wait up to 25 seconds for the device
            if ( IsInitialized == false ) {
                if ( ExceptionOnStartFailure ) {
                    throw new Exception("Failed to initialize the CC3100.  Startup aborted! ");
                } else {
                    return;
                }
            }
            // The first check runs after 15 seconds and then every 2 seconds.
            if ( WatchDogTimer == null ) WatchDogTimer = new Timer(PulseCheck, null, 15000, 2000);
            else WatchDogTimer.Change( 15000, 2000 );                                           //a restart keeps the one timer
        }


        /// <summary>
        /// Takes received responses from the queue, oldest first, and passes them to the response handler.
        /// </summary>
        private void PollResponses() {
            IMessagePacket pi = null;
            while ( !IsDisposing ) {
               try {
                    // Uses the same query arguments (the unknown opcode, socket 255 and zero
                    // ticks) that PollInterrupt uses on its own queue.
                    if ( Responses.Any( Opcodes.SL_OPCODE_UNKOWN, 255, 0 ) ) {
                        // A backlog of more than 30 responses is cut back by removing 25 entries,
                        // which keeps the list bounded if no handler keeps up.
                        if ( Responses.Count > 30 ) {
                            Responses.RemoveLast( 25 );
                        }
                        // Only while a debugger is attached, responses older than one minute are
                        // dropped as well.
                        if ( System.Diagnostics.Debugger.IsAttached )
                            Responses.RemoveOlderThan( OneMinute );
                        pi = Responses.Next( true );                                    //get the oldest message
                        if ( pi != null ) {                                             //if it's there, remove it from the queue, and handle it.
                            Thread.Sleep(10);
                            Responses.Remove( pi );                                     
                            // The handler runs on this thread, so a slow handler delays every
                            // response queued after it.
                            ResponseHandler( pi );
                        } else {
                            Thread.Sleep( 50 );
                        }
                    } else {
                        ResponseReadyFlag.WaitOne( 100, false );
                    }
                } catch ( Exception e ) { if ( Log != null ) Log.PrintLine("RARE: Error in Poll Responses: " + e.Message); }
            }
            // Reached only once IsDisposing is set, because exceptions inside the loop are logged
            // and the loop goes on.
            if ( Log != null ) Log.PrintLine("THREAD FATAL: Exitting Loop in Poll Responses."); 
        }


        //reads incoming data from the port and writes pending commands when the port is idle.
        private void PollInterrupt() {
            try {
                IMessagePacket pc = null;
                while ( !IsDisposing ) {
                    try {
                        // Incoming data always takes priority over writing, so a command is
                        // written only when no byte is waiting.
                        if ( port.BytesToRead > 0 ) {
                            Read();
                        } else if ( IsInitialized && port != null && port.IsOpen && port.BytesToRead == 0 && PendingCommands.Any( Opcodes.SL_OPCODE_UNKOWN, 255, 0 ) )  { 
                            pc = PendingCommands.Next( false );
                            // Write returns false when the device is not initialized or the port
                            // cannot be written; the command then stays queued and is tried again
                            // on a later pass.
                            if ( Write( pc as PendingCommand ) ) {
                                PendingCommands.Remove( pc );
                            }
                        } else {
                            DataWaitingFlag.WaitOne( 20, false );
                        }
                    } catch ( Exception e ) { if ( Log != null ) Log.PrintLine("RARE: Error in Poll Interrupt: " + e.Message); }
                }
            } catch ( Exception e ) { if ( Log != null ) Log.PrintLine("THREAD FATAL: Error in Poll Interrupt: " + e.Message); }
        }

        /// <summary>
        /// Powers up the device (up to three attempts), reports the firmware version and sets the normal power policy.
        /// </summary>
        internal void Init() {
            // Releases any Send still blocked so it can check its state again during start-up.
            BlockingHold.Set();
            try {
                int max = 3;
                // Each PowerUp is followed by 2.5 seconds for the init-complete response to
                // arrive, so three attempts take at least 7.5 seconds before giving up.
                while ( !IsInitialized && max-- > 0 ) {
                    PowerUp( );
                    Thread.Sleep( 2500 );
                }
                // The catch below turns this into a signal on InitWaiter, and Start then sees
                // IsInitialized still false.
                if ( !IsInitialized ) {
                    throw new Exception("Failed to start the cc3000!");
                }
                // Both calls go through Send, so they are written only now that IsInitialized is
                // true.
                Debug.Print("CC3100 " + GetFirmwareVersion( ) );
                SetPowerPolicy( PowerPolicy.Normal ); 
           } catch {
                InitWaiter.Set();
            }
            InitWaiter.Set();
        }

        /// <summary>
        /// Pushes the next watchdog check out to 80 seconds, with 5-second checks after that.
        /// </summary>
        internal void DelayWatchDog() {
            if ( WatchDogTimer != null ) WatchDogTimer.Change( 80000, 5000 );                   //none until a start succeeds
        }
        
        /// <summary>
        /// Runs on a timer thread. ResetAndReconnect can block here for about 25 seconds, and timer
        /// ticks that arrive meanwhile return early through its IsResetting check.
        /// </summary>
        private void PulseCheck( object o ) {
            if ( IsDisposing ) return;
            if ( IsDead || ( ShouldReconnect && HasConnectedBefore && !IsConnected ) ) ResetAndReconnect();
        }

        byte[] _ipAddress;
        internal byte[] IPAddress { get { return _ipAddress; } set { _ipAddress = value; } }

        byte[] _subnetMask;
        internal byte[] SubnetMask { get { return _subnetMask; } set { _subnetMask = value; } }
        
        byte[] _gateway;
        internal byte[] Gateway { get { return _gateway; } set { _gateway = value; } }

        byte[] _dnsServer;
        internal byte[] DnsServer { get { return _dnsServer; } set { _dnsServer = value; } }

        byte[] _dhcpServer;
        internal byte[] DhcpServer { get { return _dhcpServer; } set { _dhcpServer = value; } }

        /// <summary>
        /// When DHCP is off the addresses are left alone; otherwise the addresses are cleared and
        /// the mask goes back to 255.255.255.0.
        /// </summary>
        private void ClearNetworkProperties() {
            if ( !useDHCP ) return;
            IPAddress  = null;
            SubnetMask = new byte[]{255, 255, 255, 0};
            Gateway    = null;
            DhcpServer = null;
            DnsServer  = null;
        }

        /// <summary>
        /// Expects exactly 12 bytes holding three 4-byte addresses, each stored with its bytes
        /// reversed. For example, payload bytes 0x0A, 0x01, 0xA8, 0xC0 at the start give the IP
        /// address 192.168.1.10. The subnet mask and DHCP server are not set from this payload.
        /// </summary>
        private bool PopulateNetworkProperties( byte[] rawPayload ) {
            if ( rawPayload == null || rawPayload.Length != 12 ) {
                ClearNetworkProperties();
                return false;
            }
            try {
                IPAddress    = new byte[4] {rawPayload[3], rawPayload[2], rawPayload[1], rawPayload[0]};
                Gateway      = new byte[4] {rawPayload[7], rawPayload[6], rawPayload[5], rawPayload[4]};
                DnsServer    = new byte[4] {rawPayload[11],rawPayload[10],rawPayload[9],rawPayload[8] };
            } catch {
                ClearNetworkProperties();
                return false;
            }
            return true;
        }
    
        /// <summary>
        /// Queried only once the device is initialized, and cached only when a 9-byte reply
        /// arrives, from bytes 5 to 8. A reply with 1 at index 3 returns four zero bytes without
        /// caching them, so the next read asks the device again.
        /// </summary>
        internal byte[] FirmwareVersion {
            get {
                if ( spVersion == null && IsInitialized ) {
                    var rd = Send( Opcodes.SL_OPCODE_DEVICE_DEVICEGETSPVERSION, null, Opcodes.SL_OPCODE_DEVICE_DEVICEGETSPVERSIONASYNCRESPONSE, 3000 );
                    if ( rd == null || rd.Length < 5 || rd[1] != 7 || rd[2] != 2 ) return null;
                    if ( rd[3] == 1 )  return new byte[4];
                    if ( rd.Length == 9 ) {  spVersion = Utility.ExtractRangeFromArray( rd, 5, 4 ); }
                }
                return spVersion;
            }
        }

        /// <summary>
        /// Outside a reset, each listener's socket is closed first, with 50 ms between closes. In
        /// every case the socket objects are marked closed, the table is replaced, and each
        /// listener is reset so it can work again once the device is back up.
        /// </summary>
        internal void ResetListenerSockets() {
            if ( !IsResetting ) {
                foreach ( object l in Listeners ) { 
                    if ( l is TcpSocket ) ((TcpSocket)l).baseSocket.Close( false );
                    if ( l is UdpSocket ) ((UdpSocket)l).baseSocket.Close( false );
                    Thread.Sleep( 50 );
                }
            }
            ListenersBySocket.Clear();
            foreach ( Socket s in sockets ) {
                if ( s != null ) s.IsClosed = true;
            }
            sockets     = new Socket[MaxSockets + 10];          // in case of a reset, the indicated sessions are no longer valid.
            foreach ( object l in Listeners ) { //try to make any listeners still there viable again once the device is back up
                if ( l is TcpSocket ) (l as TcpSocket).Reset();
                if ( l is UdpSocket ) (l as UdpSocket).Reset();
            }
        }

        internal void ResetAndReconnect(bool silent = true, bool withChipReset = true) { 
            if ( IsResetting ) return; //if it's already resseting just let it do it's thing...
            IsResetting                                 = true;
            IsConnected                                 = false;
            startTime                                   = PowerState.Uptime;
            // The fields set here stop the watchdog, mark the link down and drop every queued
            // command and response, so nothing from before the reset is written or handed out
            // afterwards.
            SuppressReConnectionEvent                   = silent;                               //reset all bookkeeping as if it was a cold boot
            IsInitialized                               = false;
            DelayWatchDog();
            ClearNetworkProperties();
            PendingCommands.Clear();
            Responses.Clear();
            // BlockingHold is set twice, 20 ms apart, so that Sends blocked before the reset
            // notice the cleared state.
            BlockingHold.Set();

            Thread.Sleep( 20 );
            BlockingHold.Set(); //if there's history running, these should be cleared...now release - this should allow the pending commands through.
            try {
                if (withChipReset) {
                    Start();                                                                //this will power cycle the device.
                    int max = 250;                                                      //see how long it takes it to connect.
                    while ((!IsConnected || IPAddress == null) && max-- > 0) Thread.Sleep(100); //wait up to 25 seconds for processing
                    Thread.Sleep(500);
                }
            } finally {
                // After a reset that did not reach a connection, the watchdog checks every 15
                // seconds instead of every 2, so failed attempts are spaced out.
                if ( WatchDogTimer != null ) {                                                  //none until a start succeeds
                    if ( !IsConnected ) { 
                        WatchDogTimer.Change( 15000, 15000 ); 
                    } else { 
                        WatchDogTimer.Change( 15000, 2000 ); 
                    }
                }
                SuppressReConnectionEvent = false;  //the device is connected; (or we timed out)
                IsResetting               = false;
            }
         }

        /// <summary>
        /// Read from the device on first use and cached for the life of the driver.
        /// </summary>
        internal byte[] MacAddress {
            get {
                if ( _macAddress == null ) _macAddress = GetMacAddress();
                return _macAddress;
            }
        }
        /// <summary>
        /// True when either worker thread has stopped or either message list reports itself
        /// deadlocked; PulseCheck resets the device when this is true.
        /// </summary>
        public bool IsDead { get { return !(InterruptPoller.IsAlive && ResponseDispatcher.IsAlive) || PendingCommands.IsDeadLocked || Responses.IsDeadLocked  ; } }
        /// <summary>
        /// A twelve second timeout is given by default for waiting for a connection response. It may be increased for slow
        /// access points.
        /// </summary>
        public bool Connect(AccessPoint ap, bool stayConnected = true, byte timeout = 12) {
            // An existing connection is dropped first, and the code polls for up to 5 seconds for
            // the disconnected response to clear IsConnected before going on.
            if ( IsInitialized && IsConnected  ) {
                Disconnect( );
                int wait = 5;
                while ( wait-- > 0 &&  IsConnected ) { Thread.Sleep( 1000 ); }
            }
            // ShouldReconnect decides whether PulseCheck reconnects after this link is lost.
            ShouldReconnect = stayConnected;
            UseCC3100Profiles = false;
            SetWirelessMode( WirelessMode.StationMode );
            // Auto-connect from stored profiles is turned off and DHCP is turned on, so only this
            // explicit request connects.
            SetConnectionPolicy(false, false, false, false, false);
            NetworkConfigSet(NetworkConfig.IPV4_STA_P2P_CL_DHCP_ENABLE, 1, new byte[1] { 0x01 });   //set to dhcp

            // The payload holds the security type, the SSID length, six zero BSSID bytes, the key
            // length (0 when the key is null), then the SSID and the key. The default timeout of
            // 12 seconds waits up to 12000 ms for the async connected response.
            var rd = Send( Opcodes.SL_OPCODE_WLAN_WLANCONNECTCOMMAND, Command.PayloadBuilder(  
                (byte)ap.Security,        //sec_type; 
                (byte)ap.Ssid.Length,     //ssid_len;
                new byte[6]{0,0,0,0,0,0}, //bssid [6] 
                ap.Key == null ? (byte)0x00 : (byte)ap.Key.Length, //key_len;  
                ap.Ssid, 
                ap.Key ?? string.Empty
                ), Opcodes.SL_OPCODE_WLAN_WLANASYNCCONNECTEDRESPONSE, (uint)timeout * 1000);
            
            // A timeout throws, so a normal return always gives true.
            if ( rd == null ) throw new Exception("Failed to connect to Wifi Network: " + ap.Ssid);
            return rd != null;
        }
        
        /// <summary>
        /// The command is not awaited. Addresses clear at once, but IsConnected clears only when
        /// the disconnected response is handled.
        /// </summary>
        public void Disconnect() {
            SendAsync( Opcodes.SL_OPCODE_WLAN_WLANDISCONNECTCOMMAND, null );
            ClearNetworkProperties( );
         }

        /// <summary>
        /// Drives the pin low for 100 ms only if the device is on, but always clears both queues
        /// and marks the device uninitialized, so Write sends nothing until the next init-complete
        /// response.
        /// </summary>
        public bool Shutdown() {
            IsConnected = false;
            if ( hibernatePin.Read()) {
                hibernatePin.Write(false);
                Thread.Sleep( 100 );
            }
            Responses.Clear();
            PendingCommands.Clear();
            IsInitialized = false;
            return true;
        }


        /// <summary>
        /// true false connection policy
        /// This controls the reconnect behavior, so that even if the device reboots, it'll reconnect according to the profiles stored in the CC3100's files system.
        /// toggle each option as required. the inclusion of auto, will automatically enable fast connections.
        /// onnection policy flags in sl_WlanPolicySet.
        /// All other policy options omitted should be set to ‘0’. 
        /// SL_CONNECTION_POLICY(Auto, Fast, Open, Schedule, Apfast) 
        /// If Fast is set, Auto must be set 
        /// Fast is unsupported (silently ignored) in P2P mode and in AP mode. 
        /// If Open is set, Auto must be set 
        /// Open is unsupported in P2P mode 
        /// When Scheduled connection is active the device does not accept connection attempts, does not reconnect to the last used profile, and is not accessible
        /// through the mobile application. 
        /// … Wi-Fi traffic overrides the scheduled connection and the fast connection restores 
        /// if there are breaks in the Wi-Fi traffic. 
        /// 
        /// Default: SL_CONNECTION_POLICY(1, 0, 0, 0, 0)  
        /// </summary>
        public void SetConnectionPolicy( bool Auto = true, bool Fast = false, bool Open = false, bool anyP2P = false, bool autoSmartConfig = false ) {
            const byte AUTO_BIT       = 0;
            const byte FAST_BIT       = 1;
            const byte OPEN_BIT       = 2;
            const byte APP_P2P_BIT    = 3;
            const byte AUTO_SMARTCFG  = 4;
            // Each flag becomes one bit, from bit 0 to bit 4. For example, Auto and Fast set with
            // the rest clear gives 1 | 2 = 3, and Connect passes all false, giving 0. The reply is
            // not checked.
            int        bitmask=  ( Auto ? 1 : 0 ) << AUTO_BIT | ( Fast ? 1 : 0 ) << FAST_BIT | ( Open ? 1 : 0 ) << OPEN_BIT | ( anyP2P ? 1 : 0 ) << APP_P2P_BIT | ( autoSmartConfig ? 1 : 0 ) << AUTO_SMARTCFG;
            
            var rd = Send( Opcodes.SL_OPCODE_WLAN_POLICYSET, 
                Command.PayloadBuilder(
                     (byte)0x10,                                 //policyID
                     (byte)0xCC,                                 //policyOption
                     (byte) bitmask                             //policyBitMask
                ), 
                Opcodes.SL_OPCODE_WLAN_POLICYSETRESPONSE
            );
        }


        public void SetPowerPolicy(PowerPolicy policy = PowerPolicy.Normal) {
            // Shares the policy-set opcode with the connection and scan policies; only the policy
            // ID byte differs, and the policy value is sent as a single byte.
            var rd = Send( Opcodes.SL_OPCODE_WLAN_POLICYSET, 
                Command.PayloadBuilder(
                    (byte)0x30,                       //policyID 
                    (byte)0xCC,         //policyOption 
                    (byte)policy        //policyBitMask 
                ), 
                Opcodes.SL_OPCODE_WLAN_POLICYSETRESPONSE
            );
        }
    

        public void SetScanPolicy(bool enabled = true, int interval = 600) {
            // When enabled, a byte of 1 is followed by a length byte of 4 and the interval as a
            // 4-byte value in seconds; when disabled, two zero bytes are sent instead.
            if ( enabled ) {
                var rd = Send( Opcodes.SL_OPCODE_WLAN_POLICYSET, 
                    Command.PayloadBuilder(
                        (byte)0x20,         //policy Option
                        (byte)0xCC, 
                        (byte)0x01, 
                        (byte)4,   //Current scan interval value, in seconds. bottom object is a uint_32
                        interval
                    ), 
                    Opcodes.SL_OPCODE_WLAN_POLICYSETRESPONSE
                );
            } else {
                var rd = Send( Opcodes.SL_OPCODE_WLAN_POLICYSET, 
                    Command.PayloadBuilder(
                        (byte)0x20,         //policy Option
                        (byte)0xCC, 
                        (byte)0x00, 
                        (byte)0x00 
                    ), 
                    Opcodes.SL_OPCODE_WLAN_POLICYSETRESPONSE
                );
            }
        }

        /// <summary>
        /// * Firmware version is three part = sl_DevGet(1,1,3,&cmdAndVersion=) = 1,1.0.0.3 
        /// Phy = 177 Internal Release/SimpleLink Platform RF Version - likely always be 1 
        /// FirmWare - 3 - value of ~30.  SP Protocol.  This refers to the protocol for determining appropriateness of the driver to firmware.
        /// Package Ver = 1.0.0.30 in this case.
        /// Does not include the Package Versioning.
        /// </summary>
        /// <returns></returns>
        private string GetFirmwareVersion() {
            var rd = Send( Opcodes.SL_OPCODE_DEVICE_DEVICEGET, Command.PayloadBuilder(
                new byte[]{0xCC, 0xCC, 0x01, 0x00, 12, 0x00 }  //device get, default device params
                ), Opcodes.SL_OPCODE_DEVICE_NETAPPDEVICEGETRESPONSE );
            // The version fields are read at fixed offsets up to byte 47, so a reply shorter than
            // 48 bytes yields an empty string.
            if ( rd == null || rd.Length < 48  ) return string.Empty;


            // The firmware and PHY parts are four 4-byte values each, from offsets 12 and 32; the
            // NWP part is the single bytes at offsets 28 to 31.
            var szPhyVersion     = "Phy Version = "      + rd.ToUInt32( 32, true ) + '.' + rd.ToUInt32( 36, true ) + '.' + rd.ToUInt32( 40, true ) + '.' + rd.ToUInt32( 44, true );
            var szNwpVersion     = "Nwp Version = "      + rd[28] + '.' + rd[29] + '.' + rd[30] + '.' + rd[31];
            var szFWVersion      = "Firmware Version = " + rd.ToUInt32( 12, true ) + '.' + rd.ToUInt32( 16, true ) + '.' + rd.ToUInt32( 20, true ) + '.' + rd.ToUInt32( 24, true );
            return szFWVersion + ", " + szPhyVersion + ", " + szNwpVersion;
        }

        internal bool NetworkAppSet( NetworkApp appID, ushort optionId, byte[] value ) {
            // The option value is sent after its 2-byte length. Success means a 4-byte reply whose
            // first 2-byte field is 0.
            var rd = Send( Opcodes.SL_OPCODE_NETAPP_SET, Command.PayloadBuilder(
                (byte)0xCC,  (byte)0xCC, 
                (ushort)appID,
                optionId,
                (ushort)value.Length,
                value

            ), Opcodes.SL_OPCODE_NETAPP_SETRESPONSE );
            return rd != null && rd.Length == 4 && rd.ToUInt16( 0, true ) == 0;
        }

        /// <summary>
        /// The three set and get wrappers differ only in the configuration ID passed on: 0 for
        /// access point, 1 for general and 2 for P2P.
        /// </summary>
        internal bool AccessPointConfigSet( APConfig config, byte[] value ) {
            return WlanConfigSet( 0, (ushort)config, value );
        }
        
        internal bool GeneralConfigSet( GeneralConfig config, byte[] value ) {
            return WlanConfigSet( 1, (ushort)config, value );
        }

        internal bool P2PConfigSet( P2PConfig config, byte[] value ) {
            return WlanConfigSet( 2, (ushort)config, value );
        }

        internal byte[] AccessPointConfigGet( APConfig config ) { return WlanConfigGet( 0, (ushort)config ); }
        internal byte[] GeneralConfigGet    ( GeneralConfig config ) { return WlanConfigGet( 1, (ushort)config ); }
        internal byte[] P2PConfigGet        ( P2PConfig config ) { return WlanConfigGet( 2, (ushort)config ); }



        private bool WlanConfigSet( ushort config, ushort option, byte[] value ) {
            var rd = Send(Opcodes.SL_OPCODE_WLAN_CFG_SET, Command.PayloadBuilder(
                (byte)0xCC,  (byte)0xCC, 
                config,
                option,
                (ushort)value.Length,
                value
            ), Opcodes.SL_OPCODE_WLAN_CFG_SET_RESPONSE);                            
            // Here any non-negative status in the 4-byte reply counts as success, unlike
            // NetworkAppSet and NetworkConfigSet, which need exactly 0.
            return rd != null && rd.Length == 4 && rd.ToInt16( 0, true ) >= 0;
        }

        private byte[] WlanConfigGet( ushort config, ushort option ) {
            // Locked on the instance so that only one config read is in progress at a time.
            lock ( this ) {
                var rd = Send( Opcodes.SL_OPCODE_WLAN_CFG_GET, Command.PayloadBuilder(
                    (byte)0xCC,  (byte)0xCC, 
                    config,
                    option,
                    (byte)0xCC,  (byte)0xCC
                ), Opcodes.SL_OPCODE_WLAN_CFG_GET_RESPONSE );
                // The value length is at offset 6 and the value starts at offset 8. For example, a
                // 14-byte reply with 6 at offset 6 returns bytes 8 to 13; a missing or empty value
                // returns an empty array.
                if ( rd != null && rd.Length > 8 && rd.ToUInt16( 6, true ) > 0 ) {
                    return Utility.ExtractRangeFromArray( rd, 8, rd.ToInt16( 6, true ) );
                }
                return new byte[]{};
            }
        }

        internal bool NetworkConfigSet( NetworkConfig networkConfig, ushort optionId, byte[] value ) {
            var rd = Send( Opcodes.SL_OPCODE_NETCFG_SET, Command.PayloadBuilder(
                (byte)0xCC,  (byte)0xCC, 
                (ushort)networkConfig,
                optionId,
                (ushort)value.Length,
                value
            ), Opcodes.SL_OPCODE_NETCFG_SETRESPONSE );
            return rd != null && rd.Length == 4 && rd.ToUInt16( 0, true ) == 0;
        }

        internal byte[] NetworkConfigGet( NetworkConfig networkConfig ) {
            // Same layout and lock as WlanConfigGet: length at offset 6, value from offset 8, and
            // an empty array otherwise.
            lock ( this ) {
                var rd = Send( Opcodes.SL_OPCODE_NETCFG_GET, Command.PayloadBuilder(
                    (byte)0xCC,  (byte)0xCC, 
                    (ushort)networkConfig,
                    (byte)0xCC,  (byte)0xCC
                ), Opcodes.SL_OPCODE_NETCFG_GETRESPONSE );
                if ( rd != null && rd.Length > 8 && rd.ToUInt16( 6, true ) > 0 ) {
                    return Utility.ExtractRangeFromArray( rd, 8, rd.ToInt16( 6, true ) );
                }
                return new byte[]{};
            }
        }

        internal bool SetMacAddress(byte[] address) {
            // Anything other than exactly six bytes is rejected before anything is sent.
            if ( address == null || address.Length != 6 ) throw new ArgumentException("Invalid MAC address.");
            return NetworkConfigSet( NetworkConfig.MacAddressSet, 0x01, address );
        }

        internal byte[] GetMacAddress() { return Utility.ExtractRangeFromArray( NetworkConfigGet( NetworkConfig.MacAddressGet ), 0, 6 ); }

        
        internal bool SetLocalName(string name) {
            // Names must be 1 to 16 characters. The name with ".local" added is stored under
            // option 1 first, and only the result of storing the plain name under option 0 is
            // returned.
            if ( name == null || name.Length == 0 || name.Length > 16 ) throw new ArgumentException("Invalid name");
            NetworkAppSet( NetworkApp.SL_NET_APP_DEVICE_CONFIG_ID, 0x01, Encoding.UTF8.GetBytes( name + ".local" ) ); //the user friendly name
            return NetworkAppSet( NetworkApp.SL_NET_APP_DEVICE_CONFIG_ID, 0x00, Encoding.UTF8.GetBytes( name ) );
        }

        public void StartSmartConfig(int timeout = 10, string encryptionKey = null) {
            // The payload is the timeout as a 4-byte value, then the key length byte (0 for a null
            // key), then the key; no reply is awaited.
            SendAsync( Opcodes.SL_OPCODE_WLAN_SMART_CONFIG_START_COMMAND, Command.PayloadBuilder( timeout, (byte)( encryptionKey == null ? 0 : encryptionKey.Length ), encryptionKey ) );
        }

        internal void StopSmartConfig() {
            SendAsync( Opcodes.SL_OPCODE_WLAN_SMART_CONFIG_STOP_COMMAND, null );
        }

        public void SetSmartConfigPrefix() {  }

        
        public sbyte AddProfile( AccessPoint ap, byte priority = 0x01 ) {
            // This overload defaults the priority to 1, while the overload below defaults it to 7.
            return AddProfile( ap.Ssid, ap.Security, ap.Key, priority );
        }
        public sbyte AddProfile( string ssid, WifiSecurityType security = WifiSecurityType.Open, string password = null, byte priority = 7, byte[] bssid = null ) {
            byte[] rd = null;
            // A missing or wrong-length BSSID is replaced by six zero bytes, and an open network
            // or a null password sends an empty password.
            if ( bssid == null || bssid.Length != 6 ) bssid = new byte[]{ 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            if ( security == WifiSecurityType.Open || password == null ) password = string.Empty;
            // Priorities above 7 are clamped to 7.
            priority = (byte)Math.Min( priority, (byte)7 );
            rd = Send( Opcodes.SL_OPCODE_WLAN_PROFILEADD, Command.PayloadBuilder(  
                (byte)security,
                (byte)ssid.Length,
                priority,
                bssid,
                (byte)password.Length,
                (byte)0xCC,
                ssid,
                password
                ), Opcodes.SL_OPCODE_WLAN_PROFILEADDRESPONSE,  4000 ); 
            // Returns the profile index from byte 0 only for a 4-byte reply with 1 at index 2 and
            // 0 at index 3; a timeout or any other reply gives -1.
            return rd == null || rd.Length != 4 || rd[2] != 1 || rd[3] != 0 ? (sbyte)-1 : (sbyte)rd[0];
        }

        /// <summary>
        /// Delete by profile ID or delete all
        /// </summary>
        /// <param name="profileID"></param>
        public bool DeleteProfile( byte profileID ) {
            var rd = Send( Opcodes.SL_OPCODE_WLAN_PROFILEDELCOMMAND, Command.PayloadBuilder(profileID), Opcodes.SL_OPCODE_WLAN_PROFILEDELRESPONSE );
            // Success needs a 4-byte reply with 1 at index 2; DeleteAllProfiles passes 0xFF as the
            // ID.
            return rd != null && rd.Length == 4 && rd[2] == 1;
        }
        public void DeleteAllProfiles( ) { DeleteProfile( 0xFF ); }
        /// <summary>
        /// Get a stored profile by ID. The key is not returned.
        /// </summary>
        /// <param name="profileID"></param>
        /// <returns></returns>

        public AccessPoint GetProfile( byte profileID = 0 ) {
            var rd = Send( Opcodes.SL_OPCODE_WLAN_PROFILEGETCOMMAND, Command.PayloadBuilder(profileID), Opcodes.SL_OPCODE_WLAN_PROFILEGETRESPONSE );
            // A reply shorter than 20 bytes, or one with 0xFF in its first byte, yields null.
            // Otherwise the security type is byte 0, the priority byte 2, and the SSID is rd[1]
            // bytes starting at offset 20.
            if ( rd == null || rd.Length < 20 || rd[0] == 0xFF ) return null;
            var ap = new AccessPoint();
            ap.Security = (WifiSecurityType)rd[0];
            ap.Priority = rd[2];
            ap.Key      = null;
            ap.Ssid     = rd.DecodeToString( 20, rd[1] );
            return ap;

        }

        /// <summary>
        /// default is station mode, set (back) to station mode after scaning.
        /// Wireless-Lan Modes = station mode (bi-directional communicationa s per a typical modem
        /// AP mode = softAP is supported on the modem
        /// P2P mode = wifi direct.
        /// </summary>
        /// <param name="mode"></param>
        public void SetWirelessMode(WirelessMode mode = WirelessMode.StationMode) {
            var rd = Send( Opcodes.SL_OPCODE_WLAN_SETMODECOMMAND, Command.PayloadBuilder(
                (byte)mode
            ), Opcodes.SL_OPCODE_WLAN_SETMODERESPONSE );
            // For any mode other than station mode, IsConnected is set true straight away,
            // whatever the reply.
            if ( mode != WirelessMode.StationMode ) IsConnected = true;
        }

        /// <summary>
        /// Cannot call this while connected. Cannot blind call this just after disconnected either.
        /// 
        /// set connection policy to none
        /// enable minimum scan interval  (versus the default - 10 minutes)
        /// wait for the dwell time
        /// get scan response
        /// switch scan off
        /// </summary>
        public AccessPointResult[] NetworkScan( byte max = 5, int dwell = 1000 ) {
            // Auto-connect is turned off, the scan interval is set to 10 seconds, the code waits
            // for the dwell time, reads the results, and then disables scanning again.
            SetConnectionPolicy( false, false, false, false, false );  //turn off auto reconnect/auto connect policy
            SetScanPolicy( true, 10 );    //set scan policy minimum sacn interval threshold to 10 s
            Thread.Sleep( dwell );
            AccessPointResult[] results = GetScanResults(max);
            SetScanPolicy( false, 600);  //turn off scan policy
            return results;
        }

        /// <summary>
        /// Updated for the scan result structure at page 17
        /// http://www.ti.com/lit/ug/swru372b/swru372b.pdf Appendix B, Pg 108 Driver Response for WlanGetScanResults  SimpleLink API Guide
        /// 10.1.3.1.3.1.2    WlanGetScanResults
        /// SL_OPCODE_WLAN_SCANRESULTSGETCOMMAND                        = 35980,
        /// SL_OPCODE_WLAN_SCANRESULTSGETRESPONSE                       = 3212,
        /// </summary>
        /// <param name="max"></param>
        /// <returns></returns>
        private AccessPointResult[] GetScanResults( byte max = 5 ) {
            var rd = Send( Opcodes.SL_OPCODE_WLAN_SCANRESULTSGETCOMMAND, Command.PayloadBuilder( (byte)0x00, max, (byte)0xCC, (byte)0xCC ), Opcodes.SL_OPCODE_WLAN_SCANRESULTSGETRESPONSE );
            // Byte offsets 0 and 1 hold the result count; a zero count or a reply too short for
            // one 44-byte record after the 4-byte header gives an empty array.
            if ( rd == null || rd.Length < 48 || rd.ToUInt16( 0, true ) == 0 ) return new AccessPointResult[]{};
            // The count is capped at max. For example, a count of 3 with max 5 reads three records
            // at offsets 4, 48 and 92.
            var c = Math.Min( rd.ToUInt16( 0, true ), max );                              //might be 5, could be less.
            var results =  new AccessPointResult[c];
            for ( int i  = 0; i < c; i++ ) {
                results[i] = AccessPointResult.ParseFrom( Utility.ExtractRangeFromArray( rd, 4 + ( i * ScanResultSize ), ScanResultSize ) ); 
            }
            // Results are returned strongest signal first.
            AccessPointResult.SortByDescendingSignalStrength( results );
            return results;
        }


        /// <summary>
        /// Start Mdns service.  mdns does not enter into the callback method unless the service is enabled. 
        /// </summary>
        /// <param name="WebServer"></param>
        /// <param name="MDnsServer"></param>
        /// <param name="DhcpServer"></param>
        /// <returns></returns>
        internal short StartService( bool WebServer = true, bool MDnsServer = true, bool DhcpServer = false ) {
            // The selected service IDs are ORed into one word, and the device's 2-byte status is
            // returned, or -1 when no usable reply arrives.
            int word = 0x00;
            word |= WebServer ? (int)NetworkApp.SL_NET_APP_HTTP_SERVER_ID : 0;
            word |= MDnsServer ? (int)NetworkApp.SL_NET_APP_MDNS_ID : 0;
            word |= DhcpServer ? (int)NetworkApp.SL_NET_APP_DHCP_SERVER_ID : 0;
            var rd = Send( Opcodes.SL_OPCODE_NETAPP_START, Command.PayloadBuilder(
                word), Opcodes.SL_OPCODE_NETAPP_STARTRESPONSE);
            if ( rd == null || rd.Length < 4 ) return -1;
            return rd.ToInt16( 0, true );
        }

        internal short StopService( bool WebServer = true, bool MDnsServer = true, bool DhcpServer = false ) {
            // Builds the same service word as StartService but sends the stop opcode.
            int word = 0x00;
            word |= WebServer ? (int)NetworkApp.SL_NET_APP_HTTP_SERVER_ID : 0;
            word |= MDnsServer ? (int)NetworkApp.SL_NET_APP_MDNS_ID : 0;
            word |= DhcpServer ? (int)NetworkApp.SL_NET_APP_DHCP_SERVER_ID : 0;
            var rd = Send( Opcodes.SL_OPCODE_NETAPP_STOP, Command.PayloadBuilder(
                word ), Opcodes.SL_OPCODE_NETAPP_STOPRESPONSE );
            if ( rd == null || rd.Length < 4 ) return -1;
            return rd.ToInt16( 0, true ); 
        }

        //example :   mDNS_AdvertiseService(DID_1176602036_name, DID_1176602036_text, DID_1176602036_port, TTL_DID_1176602036, OPTION_FLAGS_NONE);
        internal bool RegisterMDnsService( string name = "cc3100-service-3._ipp._udp.local", string text = "dev=CC3100", ushort port = 12345, ushort ttl = 2000 ) {
            // The name length is counted in UTF-8 bytes and the text length in characters; the
            // payload then holds the port, the TTL, a zero 2-byte field, the option flags and the
            // two strings.
            int OPTION_FLAGS =    unchecked((int)0x80000001);//the options flag
            var rd = Send( Opcodes.SL_OPCODE_NETAPP_MDNSADVERTISE, Command.PayloadBuilder(
                (byte)Encoding.UTF8.GetBytes( name ).Length,
                (byte)text.Length,
                port,
                ttl,
                (ushort)0, 
                OPTION_FLAGS,
                name,
                text
            ), Opcodes.SL_OPCODE_NETAPP_MDNSADVERTISERESPONSE ); //if the flag is 0 we're good. 

            if ( rd == null || rd.Length < 4 ) return false;

            if ( rd.ToInt16( 0, true ) != 0 ) {
                Debug.Print("Register error for " + name + ".  Message: " + LookupMdnsError( rd.ToInt16( 0, true ) ) );
            }
            // Status -201 means the service is already registered, so it also counts as success,
            // after its message has been printed.
            return rd.ToInt16( 0, true ) == 0 || rd.ToInt16( 0, true ) == -201;
         }


        //Warning in TI doc pdf
        //MDNS_DEVICE_SERVICE_DUPLICATE_ERROR –201 This Service is already registered (duplicated service). To re-register the same service -1 the advertise service needs to be deleted before start advertising.
        //This message doesn’t indicate any problem in this case.
        internal bool UnRegisterMDnsService( string name = "cc3100-service-3._ipp._udp.local" ) {
            // Uses the same advertise opcode with zero flags, an empty text, port 0 and TTL 0,
            // which removes the named service.
            int OPTION_FLAGS =    0x00000000;//the options flag
            var rd = Send( Opcodes.SL_OPCODE_NETAPP_MDNSADVERTISE, Command.PayloadBuilder(
                (byte)Encoding.UTF8.GetBytes( name ).Length,
                (byte)0x0,
                (ushort)0,
                (ushort)0,
                (ushort)0, 
                OPTION_FLAGS,
                name
            ), Opcodes.SL_OPCODE_NETAPP_MDNSADVERTISERESPONSE ); //if the flag is 0 we're good. 
            if ( rd == null || rd.Length < 4 ) return false;
            var error = rd.ToInt16( 0, true );
            // Status -203, a service that does not exist, also counts as success, so removing a
            // service twice does not fail.
            return error == 0 || error == -203;
         }


        
        /// <summary>
        /// Translates an mDNS error code into a readable message.
        /// </summary>
        /// <returns></returns>
        private string LookupMdnsError( short code ) {
            // Codes that are not listed all map to a generic internal-error message.
            switch( code ) {
                case 0:    					            return "Success!";
                case -161:   					        return "mDNS is not operational as the device has no IP.  Connect the device to an AP to get an IP address.";
                case -162:   					        return "mDNS parameters error.  ";
                case -163:
                case -182:   					        return "mDNS internal cache error.  ";
                case -200:  					        return "Maximum advertise services are already configured; Delete another existing service that is registered and then register the new service again.";
                case -201:                              return "Trying to register a service that already exists.";
                case -203:                              return "Trying to delete service that does not exist.";
                case -204:
                case -179:                              return "Illegal service name, according to the RFC.";
                case -205:                              return "Retry request.";
                case -206:                              return "List size buffer is bigger than internally allowed in the NWP (API get service list)    Change the APIs’ parameters to decrease the size of the list";
                case -207:                              return "Illegal length of one of the mDNS Set functions.";
                case -178:                              return "Adding a service is not allowed as it is already exist (duplicate service).  ";
                case -180:                              return "mDNS is not running.";
                case -181:                              return "Host name error. Host name format is not allowed according to RFC 1033,1034,1035, 6763";
                default:                                return "mDNS internal error.";
            }
        }

        //http://www.ti.com/lit/ug/swru372b/swru372b.pdf
        //7.1.5.1.3    DnsGetHostByName 
        //SL_OPCODE_NETAPP_DNSGETHOSTBYNAME   
        internal byte[] LookupAddress( string hostname ) {
            // The name is trimmed and lowercased before sending, and the code waits up to 3
            // seconds for the async reply.
            hostname     = hostname.Trim().ToLower();
            var rd = Send( Opcodes.SL_OPCODE_NETAPP_DNSGETHOSTBYNAME, Command.PayloadBuilder(
                (byte)hostname.Length,
                new byte[]{ 0x00, 2, 0xCC }, //AF_INET
                hostname
            ), Opcodes.SL_OPCODE_NETAPP_DNSGETHOSTBYNAMEASYNCRESPONSE,3000 );
            if ( rd == null || rd.Length < 8 ) return null;
            // The address sits in bytes 4 to 7 of the reply in reverse order, so it is reversed
            // into normal byte order here.
            return new byte[4] {rd[7],rd[6],rd[5],rd[4]} ;
        }
        private object dnsLock = new object();
        Hashtable DnsCache = new Hashtable( 5);
        internal byte[] LookupAddressOverUdp( string hostname ) { //query the dns server over UDP.
            // dnsLock serializes lookups, because each lookup opens its own listener on local port
            // 53.
            lock ( dnsLock ) { 
                hostname     = hostname.Trim().ToLower();
                UdpSocket sock  = new UdpSocket( this );
                sock.OnDataReceived += HandleDnsResponse;
                try {
                    sock.Listen( 53, null ); //open a socket on port
                    var dnsQuery = new DNS.DnsQuery( hostname );
                    sock.Send( dnsQuery.ToBytes( true ), this.DnsServer, 53 );
                    var max = 50;
                    // Polls the shared DNS cache every 100 ms, up to 50 times, so the wait is
                    // about 5 seconds at most.
                    while ( max-- > 0 && !DNS.DnsCacheContains( hostname ) ) {
                        Thread.Sleep( 100 );
                    }
                } finally {
                    // The listener is stopped and the handler removed even when sending throws.
                    sock.StopListening();
                    sock.OnDataReceived -= HandleDnsResponse;
                }
                return DNS.DnsIpFromCache( hostname );
            }
        }

        private void HandleDnsResponse( UdpSocket sender, byte[] message, byte[] remoteIP, ushort remotePort ) {
            // Only datagrams from remote port 53 are parsed; their answers go into the cache that
            // LookupAddressOverUdp polls.
            if ( remotePort == 53 ) {
                Debug.Print("DNS Response from " + remoteIP.ToAddress() );
                Debug.Print("Message: " + message.ToHexString() );
                var r = DNS.ParseDnsAnswer( message );
                DNS.AddAnswerToCache( r );
            }
        }

        /// <summary>
        /// try and get a complete packet from the buffer
        /// </summary>
        private void Read() {
            // A frame has four sync bytes, a 2-byte opcode at offset 4, a 2-byte length at offset
            // 6, and then that many bytes, the first four of which are a status word.
            if ( !port.IsOpen ) return;
            while ( port.BytesToRead > 0 ) {
                // A byte is kept only while the bytes gathered so far match the expected sync
                // prefix and, once the 8-byte header is in, while the declared length is still
                // greater than Count - 7. With a length of 12, bytes are added until Count reaches
                // 19.
                if ( ( portBuffer.Count < 1 || portBuffer[0] == 0xBA )
                  && ( portBuffer.Count < 2 || portBuffer[1] == 0xDC )
                  && ( portBuffer.Count < 3 || portBuffer[2] == 0xCD )
                  && ( portBuffer.Count < 4 || portBuffer[3] == 0xAB )
                  && ( portBuffer.Count < 8 || portBuffer.RawArray( 0 ).ToUInt16( 6, true ) > portBuffer.Count - 7 ) ) { //sync ( 4 bytes ), opcode (4-6), Message Length (6-8)
                    portBuffer.Add( (byte)port.ReadByte( ) );
                    continue;
                }

                // When Count equals length + 7, the last byte completes the frame at length + 8
                // bytes, 20 in the example above; a mismatch in the sync prefix or the length
                // takes the else branch instead.
                if ( portBuffer.Count >= 8 && portBuffer.ToArray(0, Int32.MaxValue ).ToUInt16( 6, true ) == portBuffer.Count - 7 ) { 
                    portBuffer.Add( (byte)port.ReadByte() );
                    try {
                        // Every complete frame updates LastStatus, and with it DeviceHasIP and
                        // IsOnline, whatever its opcode; the status is read with the opposite
                        // byte-order flag from the other header fields.
                        LastStatus = portBuffer.ToArray(0, Int32.MaxValue ).ToUInt32( 8, false );
                        
                        // Content is everything after the 12-byte header, so a length of 12 gives
                        // 8 content bytes, while a length of 4 gives null content.
                        var message = new ReceivedResponse() {
                            Opcode           = (Opcodes) portBuffer.ToArray(0, Int32.MaxValue).ToUInt16( 4, true ),
                            WaitOpcode       = (Opcodes) portBuffer.ToArray(0, Int32.MaxValue).ToUInt16( 4, true ),
                            Content          = portBuffer.Count > 12 ? Utility.ExtractRangeFromArray( portBuffer.RawArray( 0 ), 12, portBuffer.Count - 12 ) : null,
                            ResponseReturned = false
                        };
                        // Replies that are unsolicited or not awaited are marked returned as soon
                        // as they arrive.
                        message.ResponseReturned = message.Opcode == Opcodes.SL_OPCODE_UNKOWN 
                            || message.Opcode == Opcodes.SL_OPCODE_DEVICE_DEVICEASYNCDUMMY 
                            || message.Opcode == Opcodes.SL_OPCODE_SOCKET_SENDTO 
                            || message.Opcode == Opcodes.SL_OPCODE_DEVICE_INITCOMPLETE 
                            || message.Opcode == Opcodes.SL_OPCODE_SOCKET_SEND
                            || message.Opcode == Opcodes.SL_OPCODE_SOCKET_RECVASYNCRESPONSE
                            || message.Opcode == Opcodes.SL_OPCODE_SOCKET_RECVFROMASYNCRESPONSE
                            || message.Opcode == Opcodes.SL_OPCODE_WLAN_WLANASYNCCONNECTEDRESPONSE
                            || message.Opcode == Opcodes.SL_OPCODE_WLAN_WLANASYNCDISCONNECTEDRESPONSE
                            || message.Opcode == Opcodes.SL_OPCODE_NETAPP_IPACQUIRED 
                            || message.Opcode == Opcodes.SL_OPCODE_SOCKET_TXFAILEDASYNCRESPONSE //no response is still needed here
                            || message.Opcode == Opcodes.SL_OPCODE_NETAPP_HTTPPOSTTOKENVALUE 
                            || message.Opcode == Opcodes.SL_OPCODE_NETAPP_HTTPGETTOKENVALUE 
                            || message.Opcode == Opcodes.SL_OPCODE_DEVICE_DEVICEASYNCFATALERROR 
                            || message.Opcode == Opcodes.SL_OPCODE_FREE_BSD_RECV_BUFFER;

                        // Under the same lock that Send uses to remove its waiter, a reply that a
                        // Send is still waiting for is marked not returned before it is queued.
                        lock ( WaiterOpCodes ) {                                                //a reply that a Send waits on is returned when that Send takes it
                            if ( WaiterOpCodes.Any( message.Opcode, message.WaitSocket ) ) message.ResponseReturned = false;
                            Responses.Add(message);
                        }
                        LastResponse =  PowerState.Uptime;
                        BlockingHold.Set();  //allow waiting commands to resume
                        ResponseReadyFlag.Set();
                    } catch ( Exception e ) {
                        Debug.Print("Error parsing message. " + e.Message);
                    }
                    portBuffer.Clear(); 
                } else {
                    // A bad byte drops the partial frame, and the next byte from the port becomes
                    // the first candidate of a new frame.
                    portBuffer.Clear();
                    portBuffer.Add( (byte)port.ReadByte() );
                }
            }

        }

        /// <summary>
        /// Queues the command with the unknown opcode as its wait target, which makes Send skip
        /// both the waiter list and the wait loop and return null at once.
        /// </summary>
        internal void SendAsync( Opcodes opcode, byte[] payload = null ) {
            Send( opcode, payload, 255, Opcodes.SL_OPCODE_UNKOWN, 0 );
        }
        internal byte[] Send( Opcodes opcode, byte[] payload, Opcodes waitOpcode, uint timeout = 3000 ) {
            return Send( opcode, payload, 255, waitOpcode, timeout );
        }


        /// <summary>
        /// Returns the awaited reply's Content, or null on timeout. A reply with no bytes after its
        /// header also gives null, so callers cannot tell it from a timeout.
        /// </summary>
        internal byte[] Send( Opcodes opcode, byte[] payload, byte waitSocket, Opcodes waitOpcode, uint timeout = 3000 ) {
            TimeSpan dt      = PowerState.Uptime;

            var command      = new PendingCommand() { Opcode = opcode, Content = payload, WaitOpcode = waitOpcode, WaitSocket = waitSocket };
            // Commands that wait for a reply are registered in WaiterOpCodes before they are
            // queued, so Read has the waiter registered before the reply can arrive.
            if ( waitOpcode == Opcodes.SL_OPCODE_UNKOWN ) timeout = 0;
            else WaiterOpCodes.Add( command );                                                   //Read() keeps the awaited reply from the dispatcher until it is taken here
            PendingCommands.Add( command ); //add command directive to pending queue
            // The timeout in milliseconds is measured from the call's start uptime, and the start
            // ticks are passed to every match, so the wait and the final pick use the same cutoff.
            while ( timeout > 0 && !Responses.Any( waitOpcode, waitSocket, dt.Ticks ) && PowerState.Uptime.Subtract( dt ) < new TimeSpan( 0, 0, 0, 0, (int)timeout ) ) { //wait up to N ms for the response
                BlockingHold.WaitOne( 30, false );
            }
            // The waiter is removed under the lock before the reply is taken, matching the lock
            // Read holds while it decides whether to keep a reply for a waiting Send.
            lock ( WaiterOpCodes ) WaiterOpCodes.Remove( command );
            if ( Responses.Any( waitOpcode, waitSocket, dt.Ticks ) && timeout > 0 ) {
                var rd = Responses.NextWhere( waitOpcode, waitSocket, dt.Ticks );
                byte[] data = null;
                if ( rd != null ) {
                    data = rd.Content;
                    // Marking the reply returned releases it to the normal response flow once this
                    // Send has read its content.
                    rd.ResponseReturned = true;
                }
                return data;
            }
            return null;
        } 

        private bool Write(PendingCommand pendingCommand) {
            // A null command returns true, so PollInterrupt removes it from the queue.
            if ( pendingCommand == null ) return true;
            if ( IsInitialized && port.CanWrite ) {
                var data = new ListOfByte();
                lock (portLock) {
                    data.AddRange( SyncToken );
                    data.AddRange( ((ushort)pendingCommand.Opcode).ToBytes( true ) );
                    if ( pendingCommand.Content == null || pendingCommand.Content.Length == 0 ) {
                        data.AddRange( new byte[]{0,0} );
                    } else if ( pendingCommand.Content.Length % 4 == 0 ){
                        data.AddRange( ((ushort)pendingCommand.Content.Length ) .ToBytes( true ) );
                        data.AddRange( pendingCommand.Content );
                    } else {
                        // A payload whose length is not a multiple of 4 is padded with zeros. For
                        // example, 5 bytes are sent with a length field of 8 and three zero bytes,
                        // giving a 20-byte frame after the 8-byte sync prefix and the opcode.
                        data.AddRange( ((ushort)(pendingCommand.Content.Length + (4 - pendingCommand.Content.Length % 4)) ).ToBytes( true ) );      //payload length padded to a multiple of 4
                        data.AddRange( pendingCommand.Content );
                        if ( pendingCommand.Content.Length % 4 != 0 ) data.AddRange( new byte[(4 - pendingCommand.Content.Length % 4) ] );
                    }
                    port.Write( data.RawArray( 0 ), 0, data.Count );
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on the PollResponses thread, and only handles the opcodes that change driver state
        /// or reach sockets and events; other opcodes fall through to the default and are ignored.
        /// </summary>
        internal void ResponseHandler(IMessagePacket aResponse) {
            LastResponse = PowerState.Uptime;
            switch ( aResponse.Opcode ) {
                case Opcodes.SL_OPCODE_DEVICE_INITCOMPLETE:                         {   
                    Debug.Print("Response Received -- CC3100 Initialized");
                    IsInitialized = true; 
                    return;
                }
                case Opcodes.SL_OPCODE_WLAN_WLANASYNCCONNECTEDRESPONSE:             {
                     // The SSID starts at content offset 2, and Content[1] gives its length.
                     ssid = aResponse.Content.DecodeToString( 2, aResponse.Content[1] );
                    IsConnected = true;
                    Debug.Print("Connected to Network: " + ssid );
                    return;
                } 
                case Opcodes.SL_OPCODE_WLAN_WLANASYNCDISCONNECTEDRESPONSE:          {  
                    ClearNetworkProperties(); 
                    IsOnline        = false;
                    IsConnected     = false;  
                    return;
                }
                case Opcodes.SL_OPCODE_WLAN_PROFILEDELRESPONSE:
                case Opcodes.SL_OPCODE_WLAN_POLICYSETRESPONSE:
                case Opcodes.SL_OPCODE_DEVICE_DEVICEASYNCDUMMY:                     {  
                    return;
                }
                case Opcodes.SL_OPCODE_SOCKET_RECVASYNCRESPONSE:
                case Opcodes.SL_OPCODE_SOCKET_RECVFROMASYNCRESPONSE:                {
                    if ( aResponse.Content == null || aResponse.Content.Length < 4 ) { return; }
                    byte socket = aResponse.Content[2];
                    // A receive whose first 2-byte field is 0xFFF8 is dropped and not passed on to
                    // the socket.
                    if ( aResponse.Content.ToUInt16( 0, true ) == 0xFFF8 ) {
                        return; //no else statement on this one
                    }
                    if ( sockets[socket] != null  ) {
                        sockets[socket].FireReceivedEvent( aResponse );
                    }
                    return;
                }
                case Opcodes.SL_OPCODE_NETAPP_IPACQUIRED: {
                    // An IP-acquired response is ignored unless the connected response has already
                    // been handled, and a payload of the wrong size marks the device offline.
                    if ( !IsConnected ) return;
                    IsOnline = PopulateNetworkProperties(aResponse.Content); 
                    if ( !IsOnline ) return;
                    IsConnected = true;
                    HasConnectedBefore = true;
                    Debug.Print( IsOnline ? "We are Online!  :)" : "We are Offline :(");
                    FireConnectedEvent();
                    return;
                }
                case Opcodes.SL_OPCODE_NETAPP_HTTPGETTOKENVALUE:                {   
                    if ( aResponse.Content == null || aResponse.Content.Length < 4 ) return;
                    if (  tokenRequestHandler == null ) return;
                    // A GET token's name starts at offset 4, and Content[0] gives its length.
                    try { tokenRequestHandler(null, aResponse.Content.DecodeToString( 4, aResponse.Content[0] ), false, null, null ); } catch { Debug.Print("Failed to Parse GetToken Request."); }
                    return;
                }
                case Opcodes.SL_OPCODE_NETAPP_HTTPPOSTTOKENVALUE:               { 
                    if ( aResponse.Content == null || aResponse.Content.Length < 4  ) return;
                    if ( tokenRequestHandler == null ) return;
                    try {
                        // The three lengths come first, and the strings follow from offset 4 in
                        // the order token name, variable name, value. With lengths 5, 3 and 2 they
                        // occupy bytes 4–8, 9–11 and 12–13.
                        var tnLen = aResponse.Content[0];                   //varLen
                        var vnLen = aResponse.Content[1];                   //varLen
                        var vLen  = aResponse.Content[2];                   //varLen
                        tokenRequestHandler( null, aResponse.Content.DecodeToString( tnLen + 4, vnLen ), 
                           true, 
                           aResponse.Content.DecodeToString( tnLen + 4 + vnLen, vLen ), 
                           aResponse.Content.DecodeToString( 4, tnLen ) ); 
                    } catch { Debug.Print("Failed to Parse PostToken Request."); }
                    return;
                }
                case Opcodes.SL_OPCODE_DEVICE_DEVICEASYNCFATALERROR:            {
                    return; //no response is returned to this particular opcode - it's a status flag only.
                }
                case Opcodes.SL_OPCODE_SOCKET_TXFAILEDASYNCRESPONSE:            {
                    return;
                }
                default: {
                    break;
                }
            }
        }
    
        internal bool IsOnline;
        bool     DeviceHasIP;
        private void FireConnectedEvent() {

            // The handler runs on a new thread; a previous invocation still running is aborted
            // first, so a slow handler cannot pile up threads.
            if ( connectedHandler != null ) {
                if ( ConnectedThread != null && ConnectedThread.IsAlive ) ConnectedThread.Abort();
                ConnectedThread = new Thread( ConnectedInvoke );
                ConnectedThread.Start();
            }
        }
        private void ConnectedInvoke() {
            connectedHandler.Invoke( null );
        }

        public void SendTokenResponseAsync( string tokenName, string value ) {
            // The token name is padded with zero bytes to MAX_TOKEN_NAME_LEN, 20 characters; a
            // longer name gives a negative array size and throws before anything is queued.
            SendAsync( Opcodes.SL_OPCODE_NETAPP_HTTPSETTOKENVALUE, Command.PayloadBuilder(
                (byte)value.Length,
                (byte)tokenName.Length,
                tokenName,
                new byte[MAX_TOKEN_NAME_LEN - tokenName.Length],
                (ushort)0x0000,
                value
                ) );
        }

        public string[] MdnsTextAttributes;

        public bool IsConnected { get { return _isConnected; } private set { _isConnected = value; } }

        #region Dispose
        /// <summary>
        /// IsDisposing is set first so both worker loops and PulseCheck stop, and the timer is
        /// disposed before the port is closed and cleared.
        /// </summary>
        public void Dispose() {
            IsDisposing = true;
            if ( WatchDogTimer != null ) WatchDogTimer.Dispose();
            port.Close();
            port = null;
            hibernatePin.Dispose();
            if ( resetPin != null ) resetPin.Dispose();
        }
        
        #endregion

        #region constant Sets
        /// <summary>
        /// Byte size of each scan-result record that GetScanResults cuts from the reply.
        /// </summary>
        private static byte ScanResultSize = 44;
        /// <summary>
        /// Written in front of every outgoing frame; incoming frames are recognized by a different
        /// four-byte prefix that Read checks.
        /// </summary>
        private static byte[] SyncToken = new byte[]{0xFF, 0xEE, 0xDD, 0xBB, 0x21, 0x43, 0x34, 0x12}; 
        
        private static readonly byte[] Padding = new byte[4];
        private static int MAX_TOKEN_NAME_LEN = 20;
        #endregion constant Sets
    }



}
