/*
 * Wraps a CC3100Driver so the device can join Wi-Fi networks and answer local name lookups. A
 * constructor creates the driver and subscribes to its connected and token events. The connect
 * methods (direct, WPS push button, stored profile, or a temporary pairing access point) first
 * call ConnectPrep, which initialises the driver and publishes the mDNS service. When the driver
 * reports a connection, wifi_OnConnectedEvent opens LLMNR and NetBIOS sockets once; their handlers
 * keep only local-subnet queries and reply through SendDeviceAdvertisement or a NetBIOS response.
 * Nearly every member forwards to the shared driver field, so members throw or return defaults
 * until that field exists.
 */
using System;
using System.IO.Ports;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using SPOT_HW = Microsoft.SPOT.Hardware;
using System.Runtime.CompilerServices;

namespace Networking
{
    /// <summary>
    /// Wiring presets for the profile constructor; each preset maps to COM2 with pins 22 and 23.
    /// </summary>
    public enum InterfaceProfile
    {
        CerbuinoBee_Socket2_CC3100,
        Reconnect,
    }

    public class WifiAdapter : IDisposable
    {
        #region Local Fields

        public delegate void ConnectedEventHandler(WifiAdapter wifiAdapter);
        public delegate void TokenRequestEventHandler(WifiAdapter wifiAdapter, string tokenName, bool isPost = false, string tokenValue = null, string postAction = null);

        /// <summary>
        /// Backing delegate for Connected, raised from wifi_OnConnectedEvent only after the driver
        /// reports a real connection.
        /// </summary>
        ConnectedEventHandler _connectedEvent;
        public event ConnectedEventHandler Connected
        {
            // Inserting attribute here synchronizes event accessor method add.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _connectedEvent += value; }

            // Inserting attribute here synchronizes event accessor method remove.
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _connectedEvent -= value; }
        }

        /// <summary>
        /// Backing delegate for TokenRequested; each driver token request is relayed here with this
        /// adapter as the sender.
        /// </summary>
        TokenRequestEventHandler _tokenRequestEvent;
        public event TokenRequestEventHandler TokenRequested
        {
            // Inserting attribute here synchronizes event accessor method add.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _tokenRequestEvent += value; }

            // Inserting attribute here synchronizes event accessor method remove.
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _tokenRequestEvent -= value; }
        }

        /// <summary>
        /// Name-service sockets: llmnr and nbns are created once, on the first connection, and stay
        /// open across reconnects.
        /// </summary>
        UdpSocket mdns;
        UdpSocket nbns;
        UdpSocket llmnr;



        System.Threading.Timer bouncer;
        System.Threading.Timer socketWatcher;

        /// <summary>
        /// Uptime of the last NetBIOS packet seen from this device's own address, and of the last
        /// NetBIOS reply this device sent; both hold MaxValue until set.
        /// </summary>
        TimeSpan LastNameResponse = TimeSpan.MaxValue;
        TimeSpan LastNetbiosProbe = TimeSpan.MaxValue;
        /// <summary>
        /// One day: BounceNow resets only after this much uptime has passed since lastReset.
        /// </summary>
        TimeSpan bounceFrequency = new TimeSpan(1, 0, 0, 0);
        TimeSpan socketWatchFrequency = new TimeSpan(0, 0, 0, 8);
        TimeSpan HalfHour = new TimeSpan(0, 30, 0);
        /// <summary>
        /// Starts at the uptime when the adapter is constructed, so the first periodic reset waits
        /// at least a day from construction.
        /// </summary>
        TimeSpan lastReset = Microsoft.SPOT.Hardware.PowerState.Uptime;

        #endregion

        #region Public Fields

        /// <summary>
        /// Read when the first connection opens the name sockets: NetBIOS is off and LLMNR is on by
        /// default. multicastDnsNamingEnabled and webServerEnabled back the properties below;
        /// writing through the properties also updates the module.
        /// </summary>
        public bool NetBiosNamingEnabled = false;
        bool DhcpServerEnabled = false;
        public bool WindowsDnsNamingEnabled = true;
        public bool multicastDnsNamingEnabled = true;
        public bool webServerEnabled = true;
        /// <summary>
        /// SSID of the pairing access point that AutoConnectAsync opens when no profile is stored.
        /// </summary>
        public string AccessPointSSID = "PairMe";
        /// <summary>
        /// Port advertised with the mDNS service record in ConnectPrep.
        /// </summary>
        public ushort ServicePort = 12345;

        #endregion

        #region Internal Fields

        /// <summary>
        /// The module driver that every member goes through; it is null only until InitAdapter
        /// runs.
        /// </summary>
        internal CC3100Driver wifi;

        #endregion

        #region Private Fields
        /// <summary>
        /// Uptime of the last cached internet-state check; zero means no check has run yet.
        /// </summary>
        TimeSpan LastInternetCheck = TimeSpan.Zero;


        /// <summary>
        /// Background thread started by AutoConnectAsync; each new call aborts the previous thread.
        /// </summary>
        Thread ConnectThread;


        bool smartConfigActivated;

        bool InternetUp;

        bool IsLocalNameServiceStarted;

        string _password;
        AccessPoint _accessPoint;
        string[] localDnsTextAttributes;

        #endregion

        #region Constructors

        /// <summary>
        /// Takes an explicit port and pins; the log stays null.
        /// </summary>
        public WifiAdapter(string name, string comPort = "COM2", Cpu.Pin hibernatePin = (Cpu.Pin)22, Cpu.Pin resetPin = Cpu.Pin.GPIO_NONE, bool ExceptionOnStartFailure = true)
        {
            InitAdapter(name, comPort, hibernatePin, resetPin, ExceptionOnStartFailure);
        }

        /// <summary>
        /// Creates and starts the driver only once, so a second call while a driver exists does
        /// nothing; the periodic reset and socket watch timers start with it. The driver must exist
        /// before Name is assigned, because the Name setter writes to it. Both event subscriptions
        /// are made here, so the driver always reports back to this adapter.
        /// </summary>
        void InitAdapter(string name, string comPort = "COM2", Cpu.Pin hibernatePin = (Cpu.Pin)22, Cpu.Pin resetPin = Cpu.Pin.GPIO_NONE, bool ExceptionOnStartFailure = true, ILog log = null)
        {
            if (wifi != null)
                return;

            wifi = new CC3100Driver(comPort, hibernatePin, resetPin);
            wifi.Log = log;
            wifi.Start(0, ExceptionOnStartFailure);
            bouncer = new System.Threading.Timer(BounceNow, null, HalfHour, HalfHour);
            socketWatcher = new System.Threading.Timer(CheckSockets, null, socketWatchFrequency, socketWatchFrequency);
            Name = name;
            wifi.OnConnectedEvent += wifi_OnConnectedEvent;
            wifi.OnTokenRequestEvent += wifi_OnTokenRequestEvent;
        }

        /// <summary>
        /// Passes the token request on unchanged, with this adapter as the sender; nothing happens
        /// if there are no subscribers.
        /// </summary>
        void wifi_OnTokenRequestEvent(WifiAdapter wifi, string tokenName, bool isPost = false, string tokenValue = null, string postAction = null)
        {
            if(_tokenRequestEvent != null)
                    _tokenRequestEvent(this, tokenName, isPost, tokenValue, postAction);
        }

        /// <summary>
        /// Timer callback for checking sockets; it does nothing while the module is resetting. It
        /// visits only the UDP listeners registered in the driver that are marked as listening.
        /// </summary>
        void CheckSockets(Object state)
        {
            if (IsResetting || wifi == null)
                return;
            foreach (Object obj in wifi.ListenersBySocket.Values)
            {
                if (!(obj is UdpSocket)) continue;

                var o = obj as UdpSocket;

                if (o.ShouldBeListening)
                {
                    var diff = o.LastOutgoingMessageSeen.Subtract(o.LastOutgoingMessageSent).Seconds;
                }
            }
        }

        /// <summary>
        /// Removes every stored connection profile; does nothing without a driver. Afterwards
        /// AutoConnect with no argument finds profile slot 0 empty and enters pairing mode.
        /// </summary>
        public void ClearWifiProfiles()
        {
            if (wifi != null)
                wifi.DeleteAllProfiles();
        }

        /// <summary>
        /// Timer callback for the periodic reset. It resets only when no reset is running, more
        /// than a day has passed since lastReset, and the local clock hour is 4. Example: with
        /// lastReset at 2 h uptime, a call at 27 h uptime at 04:10 resets, while the same call at
        /// 05:00 is skipped and prints the reason.
        /// </summary>
        void BounceNow(Object state)
        {

            if (!IsResetting && Microsoft.SPOT.Hardware.PowerState.Uptime.Subtract(lastReset) > bounceFrequency && System.DateTime.Now.Hour == 4)
            {
                if (Log != null) Log.PrintLine("Periodic Wifi Reset");
                // Stamped before Reset is called, so the next one-day window counts from the start
                // of this reset.
                lastReset = PowerState.Uptime;
                Reset();
            }
            else
                Debug.Print("Skipping Periodic Reset because: " + (IsResetting ? "Currently Resetting" : "Last Reset was " + lastReset.ToString()));
        }

        /// <summary>
        /// Both branches pass COM2 and pins 22 and 23; only this constructor forwards log to the
        /// driver.
        /// </summary>
        public WifiAdapter(string name = "CC3100", InterfaceProfile profile = InterfaceProfile.CerbuinoBee_Socket2_CC3100, bool ExceptionOnStartFailure = true,ILog log = null)
        {
            switch (profile)
            {
                case InterfaceProfile.CerbuinoBee_Socket2_CC3100:
                    InitAdapter(name, "COM2", (Cpu.Pin)22, (Cpu.Pin)23, ExceptionOnStartFailure, log);
                    break;
                default:
                    InitAdapter(name, "COM2", (Cpu.Pin)22, (Cpu.Pin)23, ExceptionOnStartFailure, log);
                    break;
            }

        }

        #endregion

        #region Local Methods
        /// <summary>
        /// Runs before a connect. It initialises the driver, then publishes the mDNS service named
        /// Name plus DNS.ServiceSuffix. The text record is MdnsTextAttributes joined with ';', then
        /// mac= and the MAC in hex; with no attributes, Trim(';') drops the leading separator and
        /// leaves just mac=…. The service is unregistered first, so repeated connects register it
        /// again from a clean state. Init sits outside the try, so a missing driver makes it throw
        /// to the caller.
        /// </summary>
        void ConnectPrep()
        {
            wifi.Init();
            try
            {
                wifi.UnRegisterMDnsService(Name + "." + DNS.ServiceSuffix);
                wifi.RegisterMDnsService(Name + "." + DNS.ServiceSuffix, (Extensions.Join(";", MdnsTextAttributes) + ";mac=" + wifi.MacAddress.ToHexString()).Trim(';'), ServicePort);
                // The first flag is always true here, while the property setters pass
                // webServerEnabled in that position.
                wifi.StartService(true, MulticastDnsNamingEnabled);
            }
            catch (NullReferenceException)
            {
                //only happens if wifi is NULL
            }
        }

        /// <summary>
        /// Handles every connection the driver reports and ignores the event unless the driver is
        /// actually connected.
        /// </summary>
        void wifi_OnConnectedEvent(WifiAdapter sender)
        {

            if (!wifi.IsConnected)
                return;

            if (!Name.IsNullOrEmpty() && !IsLocalNameServiceStarted)
            {
                if (wifi.Name != null && wifi.Name.Trim() != String.Empty)
                {
                    if (llmnr == null && WindowsDnsNamingEnabled)
                    {
                        llmnr = OpenUdpSocket();
                        llmnr.PollFrequency = 200;
                        llmnr.OnDataReceived += llmnr_OnDataReceived;
                        llmnr.JoinMulticastGroup(new byte[] { 224, 0, 0, 252 }, Networking.AddressFilter.Any);
                        llmnr.Listen(5355);
                    }

                    // NetBIOS name service binds UDP port 137; it is polled half as often as
                    // LLMNR.
                    if (nbns == null && NetBiosNamingEnabled)
                    {
                        nbns = OpenUdpSocket();
                        nbns.PollFrequency = 400;
                        nbns.OnDataReceived += nbns_OnDataReceived;
                        nbns.Listen(137); //Bind to NetBIOS Name Service Port
                    }

                }
                // Marked started even when neither socket opened, for example when both flags are
                // off, so later connects take the else branch.
                IsLocalNameServiceStarted = true;
            }
            else
            {
                // On reconnects the sockets already exist, so only the driver's listener sockets
                // are reset.
                wifi.ResetListenerSockets();
            }

            // Subscribers are not told about reconnections the driver marks as suppressed.
            if (_connectedEvent != null && (!wifi.SuppressReConnectionEvent && wifi.IsConnected))
                _connectedEvent(this);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Setting a new value while connected restarts the module's services with the new mDNS
        /// flag and the other two unchanged. A non-zero response code throws and keeps the old
        /// value. Without a driver, or while not connected, the assignment is ignored and the
        /// stored value stays the same.
        /// </summary>
        public bool MulticastDnsNamingEnabled
        {
            get { return multicastDnsNamingEnabled; }
            set
            {
                if (multicastDnsNamingEnabled != value && wifi != null && wifi.IsConnected)
                {
                    short response = wifi.StartService(webServerEnabled, value, DhcpServerEnabled);
                    if (response != 0)
                        throw new Exception("Error while activating services.  Response code: " + response);
                    multicastDnsNamingEnabled = value;
                }
            }
        }

        /// <summary>
        /// Works like MulticastDnsNamingEnabled but changes the web server flag; it too is ignored
        /// while not connected.
        /// </summary>
        public bool WebServerEnabled
        {
            get { return webServerEnabled; }
            set
            {
                if (webServerEnabled != value && wifi != null && wifi.IsConnected)
                {
                    short response = wifi.StartService(value, multicastDnsNamingEnabled, DhcpServerEnabled);
                    if (response != 0)
                        throw new Exception("Error while activating services.  Response code: " + response);
                    webServerEnabled = value;
                }
            }
        }

        /// <summary>
        /// False when no driver exists.
        /// </summary>
        public bool IsDead
        {
            get { return wifi != null && wifi.IsDead; }
        }

        /// <summary>
        /// Answers NetBIOS name queries, dropping packets from outside the local subnet.
        /// </summary>
        void nbns_OnDataReceived(UdpSocket sender, byte[] message, byte[] remoteIP, ushort remotePort)
        {


            if (!remoteIP.IsLocal(sender.baseSocket.wifi.IPAddress, sender.baseSocket.wifi.SubnetMask))
                return;

            var name = NetBiosNaming.ParseNameFromNbnsQuery(message, wifi.Name);
            // A reply goes out only when another host sent from port 137 and the query named this
            // device, or when message is null. In the null case the transaction ID is two zero
            // bytes.
            if (!remoteIP.BytesEqual(IPAddress) && remotePort == 137)
            {
                if (name != null || message == null)
                {
                    var response = NetBiosNaming.ConstructNetbiosResponse(name, wifi.IPAddress, (message == null) ? new byte[2] : NetBiosNaming.ParseTransactionID(message));
                    // Sent both to the subnet broadcast address and directly to the asker.
                    sender.Send(response, IPAddress.GetBroadcastAddress(SubnetMask), 137);
                    sender.Send(response, remoteIP, 137);

                    LastNetbiosProbe = Microsoft.SPOT.Hardware.PowerState.Uptime;
                }
            }
            else if (remoteIP.BytesEqual(IPAddress) && remotePort == 137)
                LastNameResponse = Microsoft.SPOT.Hardware.PowerState.Uptime;
        }

        void mdns_OnDataReceived(UdpSocket sender, byte[] message, byte[] remoteIP, ushort remotePort)
        {
            if (IPAddress == null || message.Length < 22)
                return;

            if (remoteIP.BytesEqual(IPAddress))
                return;

            if (!remoteIP.IsLocal(sender.baseSocket.wifi.IPAddress, sender.baseSocket.wifi.SubnetMask))
                return;

            var dnsQuery = DNS.ParseDnsQuery(message);

            dnsQuery.OriginIP = new byte[] { 224, 0, 0, 251 };
            dnsQuery.OriginPort = 5353;

            SendDeviceAdvertisement(sender, dnsQuery);
        }

        /// <summary>
        /// LLMNR handler with the same filters as mdns_OnDataReceived, but its answer is unicast to
        /// the sender's address and port.
        /// </summary>
        void llmnr_OnDataReceived(UdpSocket sender, byte[] message, byte[] remoteIP, ushort remotePort)
        {
            if (IPAddress == null || message.Length < 22)
                return;

            if (remoteIP.BytesEqual(IPAddress))
                return;

            if (!remoteIP.IsLocal(sender.baseSocket.wifi.IPAddress, sender.baseSocket.wifi.SubnetMask))
                return;


            var dnsQuery = DNS.ParseDnsQuery(message);
            dnsQuery.OriginIP = remoteIP;
            dnsQuery.OriginPort = remotePort;


            // Queries for "wpad" are never answered.
            if (dnsQuery.Name == "wpad")
                return;

            SendDeviceAdvertisement(sender, dnsQuery);
        }

        /// <summary>
        /// Forwards to the driver's ShouldReconnect flag; throws without a driver.
        /// </summary>
        public bool StayConnected
        {
            get { return wifi.ShouldReconnect; }
            set { wifi.ShouldReconnect = value; }
        }

        /// <summary>
        /// Returns an empty string without a driver. The setter lowercases and trims the value; if
        /// ".local" appears in it, the last six characters are removed, so "Sensor.Local " becomes
        /// "sensor.local" and then "sensor". Blank input clears the driver's name without calling
        /// SetLocalName.
        /// </summary>
        public string Name
        {
            get { return (wifi != null ? wifi.Name : String.Empty); }
            private set
            {

                if (value.IsNullOrWhitespace())
                {
                    wifi.Name = String.Empty;
                    return;
                }

                var name = value.ToLower().Trim();

                wifi.Name = name.IndexOf(".local") >= 0 ? name.Substring(0, name.Length - 6) : name;
                wifi.SetLocalName(wifi.Name);
            }
        }

        /// <summary>
        /// Read straight from the driver with no null check, unlike IPAddress.
        /// </summary>
        public byte[] MacAddress { get { return wifi.MacAddress; } }
        /// <summary>
        /// Null without a driver; the setter needs a driver.
        /// </summary>
        public byte[] IPAddress
        {
            get { return (wifi != null) ? wifi.IPAddress : null; }

            set { wifi.IPAddress = value; }
        }

        /// <summary>
        /// Forwards to the driver's useDHCP flag; both accessors need a driver.
        /// </summary>
        public bool UseDynamicAddress
        {
            get
            {
                return wifi.useDHCP;
            }
            set
            {
                wifi.useDHCP = value;
            }
        }

        public string SsidName { get { return (wifi != null) ? wifi.ssid : null; } }

        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        public AccessPoint ConnectedNetwork
        {
            get { return _accessPoint; }
            set { _accessPoint = value; }
        }

        /// <summary>
        /// DomainNameServer, Gateway and SubnetMask pass through to the driver; their getters
        /// return null without one and their setters need one.
        /// </summary>
        public byte[] DomainNameServer
        {
            get { return (wifi != null) ? wifi.DnsServer : null; }
            set { wifi.DnsServer = value; }
        }

        public byte[] Gateway
        {
            get { return (wifi != null) ? wifi.Gateway : null; }
            set { wifi.Gateway = value; }
        }

        public byte[] SubnetMask
        {
            get { return (wifi != null) ? wifi.SubnetMask : null; }
            set { wifi.SubnetMask = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Creates a raw socket on the driver, casting the enum values to bytes; the defaults give
        /// a UDP datagram socket over IPv4.
        /// </summary>
        public Socket OpenSocket(SocketType type = SocketType.DGRAM, Protocol protocol = Protocol.UDP, AddressFamily family = AddressFamily.INET)
        {
            return new Socket(wifi, (byte)family, (byte)type, (byte)protocol);
        }

        public TcpSocket OpenTcpSocket()
        {
            return new TcpSocket(wifi);
        }

        /// <summary>
        /// Differs from OpenTcpSocket only in the extra constructor arguments 10 and false.
        /// </summary>
        public TcpSocket OpenClientTcpSocket()
        {
            return new TcpSocket(wifi, 10, false);
        }

        public UdpSocket OpenUdpSocket()
        {
            return new UdpSocket(wifi);
        }

        /// <summary>
        /// Joins ap directly after ConnectPrep and returns the driver's result, passing 12 as the
        /// connect wait argument. Returns false when no driver exists, because the
        /// NullReferenceException from ConnectPrep's Init call is caught here.
        /// </summary>
        public bool DirectConnect(AccessPoint ap, bool stayConnected = true)
        {
            try
            {
                ConnectPrep();
                Debug.Print("Mac Address: " + wifi.GetMacAddress().ToHexString());
                return wifi.Connect(ap, stayConnected, 12);
            }
            catch (NullReferenceException)
            {
                //wifi is null.
                return false;
            }
        }

        /// <summary>
        /// WPS push-button join. With no ssid it scans up to five networks (disconnecting first, as
        /// NetworkScan does) and throws if none are found; otherwise it tries only the given name.
        /// Each candidate gets a WPS_PBC connect and up to waitForPress seconds, checked every 100
        /// ms. With three scanned networks and the default 20 s, the call can block about a minute.
        /// A scanned candidate that fails to connect is passed over for the next; a named one throws.
        /// It stops at the first success and returns whether the device is connected.
        /// </summary>
        public bool WpsConnect(string ssid = null, byte waitForPress = 20, bool stayConnected = true)
        {

            if (wifi == null) throw new Exception("Start the Wifi Adapter first");

            AccessPoint[] aps = null;

            System.Collections.ArrayList networks = new System.Collections.ArrayList();

            if (ssid == null)
            {
                //scan and find any wps enabled networks and connect.
                aps = NetworkScan(5);

                if (aps.Length == 0) throw new Exception("Failed to find any Access Points");
            }
            else
                aps = new AccessPoint[] { new AccessPoint() { Ssid = ssid } };

            foreach (var ap in aps)
            {

                var startTime = Microsoft.SPOT.Hardware.PowerState.Uptime;

                try
                {
                    wifi.Connect(new AccessPoint() { Ssid = ap.Ssid, Security = Networking.WifiSecurityType.WPS_PBC }, stayConnected, waitForPress);
                }
                catch (Exception)
                {
                    if (ssid != null) throw;
                    continue;
                }

                while (!wifi.IsConnected && Microsoft.SPOT.Hardware.PowerState.Uptime.Subtract(startTime) < new TimeSpan(0, 0, waitForPress))
                    System.Threading.Thread.Sleep(100);

                if (wifi.IsConnected)
                    break;
            }
            return wifi.IsConnected;
        }

        /// <summary>
        /// Sets the module up to join by its own stored profiles. When ap is given, auto-connect is
        /// switched off, every profile is deleted and one profile for ap is added. Auto-connect is
        /// switched on again only at the end, after power-up, DHCP enable and the normal power
        /// policy.
        /// </summary>
        public void Connect(AccessPoint ap = null)
        {

            if (wifi == null)
                throw new Exception("Start the Wifi Adapter first");

            wifi.SetScanPolicy(true, 10); //do a scan every 10 seconds.

            Debug.Print("Mac Address: " + wifi.GetMacAddress().ToHexString());

            if (ap != null)
            {
                wifi.SetConnectionPolicy(false, false, false, false, false);
                wifi.DeleteAllProfiles();
                // AddProfile returns the slot index that is read back next.
                var profile = wifi.AddProfile(ap.Ssid, ap.Security, ap.Key, 7);
                wifi.HasConnectedBefore = false;
                wifi.GetProfile((byte)profile);
            }
            wifi.PowerUp();



            wifi.UseCC3100Profiles = true;

            wifi.SetConnectionPolicy(true, false, false, false, false);
            wifi.NetworkConfigSet(NetworkConfig.IPV4_STA_P2P_CL_DHCP_ENABLE, 1, new byte[] { 1 });
            wifi.SetPowerPolicy(PowerPolicy.Normal);
        }

        /// <summary>
        /// Chooses one of three paths from stored profile slot 0 and ap. If both are empty, it
        /// opens a pairing access point and waits for a profile. If ap is given and slot 0 is empty
        /// or names a different SSID, ap is stored in its place. Otherwise the stored profile is
        /// used.
        /// </summary>
        public void AutoConnect(AccessPoint ap = null)
        {

            if (wifi == null)
                throw new Exception("Start the Wifi Adapter first");



            ConnectPrep();

            var profile = wifi.GetProfile(0);

            if (profile == null && ap == null)
            {
                wifi.SetConnectionPolicy(false, false, false, false, false);
                wifi.Disconnect();

                // The pairing SSID is the literal "PairMe" here, while AutoConnectForThread uses
                // AccessPointSSID.
                wifi.AccessPointConfigSet(APConfig.SSID, "PairMe".ToBytes());
                wifi.SetWirelessMode(WirelessMode.AccessPointMode);
                wifi.NetworkConfigSet(NetworkConfig.IPV4_STA_P2P_CL_DHCP_ENABLE, 1, new byte[] { 1 });
                wifi.PowerUp();

                int timeout = 100;
                Debug.Print("Entering AP mode, waiting for profile to be added...");
                // Polls slot 0 every 1.5 s up to 100 times, about 150 s, and gives up quietly if
                // no profile appears.
                while (profile == null && timeout-- > 0)
                {
                    Thread.Sleep(1500);
                    profile = wifi.GetProfile(0);
                }

                if (profile == null)
                {
                    Debug.Print("Failed to connect!");
                    return;
                }

                Debug.Print("New Profile Added, connecting with it!");



                // Back to station mode; DHCP is enabled both before and after power-up, with
                // pauses between the steps.
                wifi.SetConnectionPolicy(true, false, false, false, false);
                wifi.SetWirelessMode(WirelessMode.StationMode);

                Thread.Sleep(1000);

                wifi.NetworkConfigSet(NetworkConfig.IPV4_STA_P2P_CL_DHCP_ENABLE, 1, new byte[] { 1 });
                wifi.PowerUp();
                Thread.Sleep(500);
                wifi.NetworkConfigSet(NetworkConfig.IPV4_STA_P2P_CL_DHCP_ENABLE, 1, new byte[] { 1 });
                wifi.SetConnectionPolicy(true, false, false, false, false);
            }
            else if (ap != null && (profile == null || ap.Ssid != profile.Ssid))
            {
                Debug.Print("A different profile was passed in... updating.");
                wifi.Disconnect();
                wifi.SetConnectionPolicy(false, false, false, false, false);
                wifi.DeleteAllProfiles();
                wifi.AddProfile(ap.Ssid, ap.Security, ap.Key, 7);
                wifi.HasConnectedBefore = false;
                wifi.NetworkConfigSet(NetworkConfig.IPV4_STA_P2P_CL_DHCP_ENABLE, 1, new byte[] { 1 });
                wifi.SetConnectionPolicy(true, false, false, false, false);
            }
            else
            {
                Debug.Print("Using current Profile");
                wifi.UseCC3100Profiles = true;
                wifi.SetWirelessMode(WirelessMode.StationMode);
                wifi.SetConnectionPolicy(true, false, false, false, false);


                System.Threading.Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Thread body for AutoConnectAsync. It works like AutoConnect with no ap argument, but
        /// returns at once if already connected and names the pairing access point from
        /// AccessPointSSID. A missing driver ends the thread silently.
        /// </summary>
        void AutoConnectForThread()
        {

            try
            {
                ConnectPrep();

                if (wifi == null || wifi.IsConnected)
                    return;

                var profile = wifi.GetProfile(0);

                if (profile == null)
                {
                    wifi.SetConnectionPolicy(false, false, false, false, false);
                    wifi.Disconnect();
                    wifi.AccessPointConfigSet(APConfig.SSID, AccessPointSSID.ToBytes());
                    wifi.SetWirelessMode(WirelessMode.AccessPointMode);
                    wifi.NetworkConfigSet(NetworkConfig.IPV4_STA_P2P_CL_DHCP_ENABLE, 1, new byte[] { 1 });
                    wifi.PowerUp();

                    int timeout = 100;
                    Debug.Print("Entering AP mode, waiting for profile to be added...");
                    while (profile == null && timeout-- > 0)
                    {
                        Thread.Sleep(1500);
                        profile = wifi.GetProfile(0);
                    }

                    if (profile == null)
                    {
                        Debug.Print("Failed to connect!");
                        return;
                    }

                    Debug.Print("New Profile Added, connecting with it!");



                    wifi.SetConnectionPolicy(true, false, false, false, false);
                    wifi.SetWirelessMode(WirelessMode.StationMode);

                    Thread.Sleep(1000);

                    wifi.NetworkConfigSet(NetworkConfig.IPV4_STA_P2P_CL_DHCP_ENABLE, 1, new byte[] { 1 });
                    wifi.PowerUp();
                    Thread.Sleep(500);
                    wifi.NetworkConfigSet(NetworkConfig.IPV4_STA_P2P_CL_DHCP_ENABLE, 1, new byte[] { 1 });
                    wifi.SetConnectionPolicy(true, false, false, false, false);
                }
                else
                {
                    Debug.Print("Using current Profile");
                    wifi.UseCC3100Profiles = true;
                    wifi.SetWirelessMode(WirelessMode.StationMode);
                    wifi.SetConnectionPolicy(true, false, false, false, false);


                    System.Threading.Thread.Sleep(500);
                }
            }
            catch (NullReferenceException)
            {
                //only catches if wifi is null.
            }
        }

        /// <summary>
        /// Starts the connect on a new thread and returns at once; any earlier connect thread is
        /// aborted first, so only one runs at a time.
        /// </summary>
        public void AutoConnectAsync()
        {
            if (ConnectThread != null)
                ConnectThread.Abort();

            ConnectThread = new Thread(AutoConnectForThread);
            ConnectThread.Start();
        }

        public bool SmartConfigActivated
        {
            get { return smartConfigActivated; }
            private set { smartConfigActivated = value; }
        }

        public void ActivateSmartConfig(int timeout = 7 /*second*/, bool useEncryption = false, String encryptionKey = "smartconfigAES16")
        {
            wifi.StartSmartConfig(timeout, useEncryption ? encryptionKey : null);
            SmartConfigActivated = true;
        }

        /// <summary>
        /// Returns up to max scan results, passing 1000 through to the driver. Leaves the module
        /// disconnected with auto-connect off, so a connect call is needed afterwards to rejoin.
        /// </summary>
        public AccessPointResult[] NetworkScan(byte max = 5)
        {

            // We need to be in disconnected mode to do a scan, but be able to connect again.
            if (wifi == null)
                throw new Exception("Start the Wifi Adapter first");

            wifi.Init();
            wifi.SetConnectionPolicy(false, false, false, false, false);
            wifi.Disconnect();

            return wifi.NetworkScan(max, 1000);

        }

        /// <summary>
        /// The log is stored on the driver; without one, reads return null and writes are dropped.
        /// </summary>
        public ILog Log
        {
            get { return (wifi != null ? wifi.Log : null); }
            set { if (wifi != null) wifi.Log = value; }
        }

        #region Thread Saftey
        /// <summary>
        /// False whenever Wi-Fi is down; otherwise returns the cached InternetUp flag, which is
        /// refreshed from the driver's online state (address, gateway and DNS acquired) whenever
        /// LastInternetCheck is stamped again: only when it is unset or at least 5 s old. Example: a
        /// read at 10 s stamps 10 s, reads before 15 s leave it, and a read at 15 s stamps again.
        /// </summary>
        public bool ConnectedToInternet
        {
            get
            {
                bool timerElapsed = LastInternetCheck <= PowerState.Uptime.Subtract(new TimeSpan(0, 0, 5));
                if (!IsConnectedToWifi) return false;

                if (LastInternetCheck > TimeSpan.Zero && !timerElapsed)
                    return InternetUp;

                LastInternetCheck = PowerState.Uptime;
                InternetUp = wifi.IsOnline;
                return InternetUp;
            }
        }

        /// <summary>
        /// Any exception from the driver's connection state counts as not connected.
        /// </summary>
        public bool IsConnectedToWifi
        {
            get
            {
                try
                {
                    if (wifi == null)
                        return false;

                    return wifi.IsConnected;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Disconnects and swallows every exception, including the one raised when no driver
        /// exists.
        /// </summary>
        public void Stop()
        {
            try
            {
                wifi.Disconnect();
            }
            catch { }
        }

        /// <summary>
        /// Resolves a host name through the driver; returns null without a driver.
        /// </summary>
        public byte[] LookupAddress(string hostname)
        {
            if (wifi != null)
                return wifi.LookupAddress(hostname);
            return null;
        }

        public void SendTokenResponseAsync(string tokenName, string value)
        {
            wifi.SendTokenResponseAsync(tokenName, value);
        }

        #endregion

        /// <summary>
        /// Stored on the driver and published by ConnectPrep in the mDNS service text record.
        /// </summary>
        public string[] MdnsTextAttributes
        {
            get { return wifi.MdnsTextAttributes; }
            set { wifi.MdnsTextAttributes = value; }
        }

        /// <summary>
        /// Text attributes used by SendDeviceAdvertisement when the caller passes none.
        /// </summary>
        public string[] LocalDnsTextAttributes
        {
            get { return localDnsTextAttributes; }
            set { localDnsTextAttributes = value; }
        }

        /// <summary>
        /// Sends a DNS answer carrying this device's IP to the query's origin address and port,
        /// which the calling handler sets. Nothing is sent when there is no IP, no name to answer
        /// for, or no socket.
        /// </summary>
        public void SendDeviceAdvertisement(UdpSocket socket, DNS.DnsQuery query, String[] textAttributes = null)
        {
            if (wifi == null)
                throw new Exception("Start the Wifi Adapter first");

            if (IPAddress == null) return;
            if (query.Name == null && (Name == null || Name == String.Empty)) return;
            if (socket == null) return;

            // A query without a name is answered as Name plus ".local".
            query.Name = query.Name == null ? Name + ".local" : query.Name;

            byte[] response = null;
            UInt32 ttl = 360;

            // TTL is 360, cut to 36 while a debugger is attached.
            if (System.Diagnostics.Debugger.IsAttached)
                ttl = 36;

            // A-record queries are answered only if their name is Name or Name plus ".local"; ANY
            // and SRV queries only if it contains DNS.ServiceSuffix. Other query types get no reply.
            if (query.Type == DNS.RecordTypes.A && (query.Name == Name || query.Name == Name + ".local"))
            {
                response = DNS.ConstructNameResponse(query, IPAddress, ttl, textAttributes ?? LocalDnsTextAttributes);
            }
            else if ((query.Type == DNS.RecordTypes.ANY || query.Type == DNS.RecordTypes.SRV))
            {
                if (query.Name.IndexOf(DNS.ServiceSuffix) >= 0)
                    response = DNS.ConstructNameResponse(query, IPAddress, ttl, textAttributes ?? LocalDnsTextAttributes);
            }

            if (response != null)
            {
                if (Log != null)
                    Log.PrintLine("Sent " + (query.Name == null ? Name + ".local" : query.Name) + " -> " + IPAddress.ToAddress());
                socket.Send(response, query.OriginIP, query.OriginPort);
            }
        }

        /// <summary>
        /// Asks the driver to reset and reconnect; throws without a driver.
        /// </summary>
        public void Reset()
        {
            if (wifi == null)
                throw new Exception("Start the Wifi Adapter first");
            wifi.ResetAndReconnect(true, true);
        }

        /// <summary>
        /// False when no driver exists.
        /// </summary>
        public bool IsResetting
        {
            get { return wifi != null && wifi.IsResetting; }
        }

        /// <summary>
        /// Unhooks the name-service handlers, ignoring any errors, and stops the timers. It then
        /// clears ShouldReconnect, the flag behind StayConnected, before Stop disconnects, and
        /// finally shuts down and disposes the driver. Those last steps assume a driver exists.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (llmnr != null)
                    llmnr.OnDataReceived -= llmnr_OnDataReceived;

                if (mdns != null)
                    mdns.OnDataReceived -= mdns_OnDataReceived;

                if (nbns != null)
                    nbns.OnDataReceived -= nbns_OnDataReceived;


            }
            catch { }
            bouncer.Dispose();
            socketWatcher.Dispose();
            wifi.ShouldReconnect = false;
            Stop();
            wifi.Shutdown();
            wifi.Dispose();
        }
        #endregion



        #region Destructor

        ~WifiAdapter()
        {

        }

        #endregion

    }
}
