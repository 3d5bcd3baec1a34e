/*
 * Stand-in for the TI CC3100 Wi-Fi chip wired to the board's COM2 (hibernate pin 22, reset pin 23),
 * which cannot be had off the device. It is the device end of the driver's serial protocol:
 * commands come in as FF EE DD BB 21 43 34 12, opcode, length, payload; answers and unasked events
 * go out as BA DC CD AB, opcode, length, a status word (bit 0: the chip has an address) and the
 * content, laid out as the driver reads it. Every answer is worked out from the request, the
 * chip's state and cc3100.settings beside this assembly: the access points in range, the device's
 * addresses (on this machine's loopback, so tests and curl reach it), a hosts table and the web
 * server. Device sockets are real .NET sockets bound on the device address; name lookups go to the
 * hosts table, else to System.Net.Dns; the chip's web server is a real HTTP server that asks the
 * host for its page tokens. Stored profiles are kept in the state file the settings name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.SPOT.Hardware;

namespace Stubs
{
    public class Cc3100Chip
    {
        class AccessPoint
        {
            public string Ssid, Key;
            public byte Security;
            public sbyte Rssi;
            public byte[] Bssid;
        }

        class Profile
        {
            public string Ssid, Key;
            public byte Security, Priority;
        }

        class DeviceSocket
        {
            public Socket Socket;
            public int ReceiveTimeout;
            public bool Receiving;
        }

        const int MaxProfiles = 7;
        const int MaxSockets = 10;
        static readonly byte[] CommandSync = { 0xFF, 0xEE, 0xDD, 0xBB, 0x21, 0x43, 0x34, 0x12 };
        static readonly byte[] ResponseSync = { 0xBA, 0xDC, 0xCD, 0xAB };
        static Cc3100Chip chip;

        readonly Dictionary<string, List<string>> settings = new Dictionary<string, List<string>>();
        readonly string settingsFolder;
        readonly IPAddress address;
        readonly List<AccessPoint> inRange = new List<AccessPoint>();
        readonly Profile[] profiles = new Profile[MaxProfiles];
        readonly Dictionary<int, DeviceSocket> sockets = new Dictionary<int, DeviceSocket>();
        readonly HashSet<string> mdnsServices = new HashSet<string>();
        readonly List<byte> fromHost = new List<byte>();
        readonly object state = new object();
        readonly object askLock = new object();
        readonly AutoResetEvent tokenAnswered = new AutoResetEvent(false);

        SerialPort host;
        byte[] mac;
        bool powered, autoConnect = true, smartConfig, joining;
        int generation, services, joins;
        byte role, activeRole;
        string connectedSsid, askedToken, tokenValue;
        bool hasAddress;
        TcpListener webServer;

        Cc3100Chip(string settingsFile)
        {
            settingsFolder = Path.GetDirectoryName(settingsFile);
            foreach (var line in File.ReadAllLines(settingsFile))
            {
                var eq = line.IndexOf('=');
                if (line.TrimStart().StartsWith("#") || eq < 0) continue;
                var key = line.Substring(0, eq).Trim();
                if (!settings.ContainsKey(key)) settings[key] = new List<string>();
                settings[key].Add(line.Substring(eq + 1).Trim());
            }
            address = IPAddress.Parse(Setting("address"));
            mac = ParseHex(Setting("mac"));
            foreach (var ap in All("ap"))
            {
                var f = ap.Split(',').Select(x => x.Trim()).ToArray();
                inRange.Add(new AccessPoint { Ssid = f[0], Security = byte.Parse(f[1]), Key = f[2], Rssi = sbyte.Parse(f[3]), Bssid = ParseHex(f[4]) });
            }
            if (File.Exists(StateFile))
                foreach (var line in File.ReadAllLines(StateFile))
                {
                    var f = line.Split('\t');
                    profiles[int.Parse(f[0])] = new Profile { Security = byte.Parse(f[1]), Priority = byte.Parse(f[2]), Ssid = f[3], Key = f[4] };
                }
            OutputPort.PinWritten += PinWritten;
        }

        /// <summary>
        /// Wires the chip to the serial port that opens the UART its settings name.
        /// </summary>
        internal static Cc3100Chip Attach(string portName, SerialPort port)
        {
            lock (typeof(Cc3100Chip))
            {
                if (chip == null)
                    chip = new Cc3100Chip(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cc3100.settings"));
            }
            if (portName != chip.Setting("port")) throw new IOException("Nothing is wired to " + portName);
            chip.host = port;
            return chip;
        }

        /// <summary>
        /// The access point the chip is joined to goes out of range: the chip reports the
        /// disconnection and, like the real chip, does not join again by itself.
        /// </summary>
        public static void SignalLost()
        {
            lock (chip.state) chip.Disconnected();
        }

        string Setting(string key) { return settings[key][0]; }
        IEnumerable<string> All(string key) { return settings.ContainsKey(key) ? settings[key] : new List<string>(); }
        string StateFile { get { return Path.Combine(settingsFolder, Setting("state")); } }
        static byte[] ParseHex(string text) { return text.Split(':').Select(x => Convert.ToByte(x, 16)).ToArray(); }
        static byte[] U16(int value) { return new[] { (byte)value, (byte)(value >> 8) }; }
        static byte[] Status(int status, int socket = 0) { return new[] { (byte)status, (byte)(status >> 8), (byte)socket, (byte)0 }; }
        static byte[] Join(params byte[][] parts) { return parts.SelectMany(p => p).ToArray(); }
        static byte[] Reversed(IPAddress ip) { return ip.GetAddressBytes().Reverse().ToArray(); }
        static byte[] Words(string dotted) { return dotted.Split('.').SelectMany(v => BitConverter.GetBytes(uint.Parse(v))).ToArray(); }
        static int U16At(byte[] p, int i) { return p[i] | p[i + 1] << 8; }
        /// <summary>The port (high byte first, at 4) and address (at 8) of a socket command.</summary>
        static IPEndPoint EndPoint(byte[] p) { return new IPEndPoint(new IPAddress(p.Skip(8).Take(4).ToArray()), p[4] << 8 | p[5]); }
        int FreeSocket() { return Enumerable.Range(0, MaxSockets).Where(i => !sockets.ContainsKey(i)).DefaultIfEmpty(-1).First(); }
        static string Text(byte[] p, int index, int count) { return Encoding.UTF8.GetString(p, index, count); }

        void PinWritten(Cpu.Pin pin, bool level)
        {
            lock (state)
            {
                var hibernate = (int)pin == int.Parse(Setting("hibernate.pin"));
                if (hibernate && level && !powered) PowerUp();
                else if ((hibernate || (int)pin == int.Parse(Setting("reset.pin"))) && !level) PowerDown();
            }
        }

        void PowerUp()
        {
            powered = true;
            activeRole = role;
            var gen = ++generation;
            Later(gen, 50, () =>
            {
                hasAddress = activeRole == 2;
                Send(0x0008, new byte[] { activeRole, 0, 0, 0 });
                UpdateWebServer();
                TryAutoConnect();
            });
        }

        void PowerDown()
        {
            powered = false;
            generation++;
            connectedSsid = null;
            hasAddress = smartConfig = joining = false;
            foreach (var s in sockets.Values) s.Socket.Close();
            sockets.Clear();
            fromHost.Clear();
            UpdateWebServer();
        }

        /// <summary>
        /// Runs work on a thread of its own: the chip's radio, sockets and web server work side by
        /// side and may wait long.
        /// </summary>
        static void Run(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs an action a little later, as the radio would, unless the chip was powered down or
        /// reset in between.
        /// </summary>
        void Later(int gen, int milliseconds, Action action)
        {
            Run(() =>
            {
                Thread.Sleep(milliseconds);
                lock (state)
                    if (gen == generation) action();
            });
        }

        void Send(ushort opcode, byte[] content)
        {
            var port = host;
            if (port == null) return;
            port.FromDevice(Join(ResponseSync, U16(opcode), U16(content.Length + 4), new byte[] { 0, 0, 0, (byte)(hasAddress ? 1 : 0) }, content));
        }

        internal void FromHost(byte[] buffer, int offset, int count)
        {
            lock (state)
            {
                if (!powered) return;
                fromHost.AddRange(buffer.Skip(offset).Take(count));
                while (fromHost.Count >= 12)
                {
                    if (!fromHost.Take(8).SequenceEqual(CommandSync)) { fromHost.RemoveAt(0); continue; }
                    var length = fromHost[10] | fromHost[11] << 8;
                    if (fromHost.Count < 12 + length) return;
                    var opcode = fromHost[8] | fromHost[9] << 8;
                    var payload = fromHost.Skip(12).Take(length).ToArray();
                    fromHost.RemoveRange(0, 12 + length);
                    Handle(opcode, payload);
                }
            }
        }

        void Handle(int opcode, byte[] p)
        {
            switch (opcode)
            {
                case 0x8466: // device get: the version record
                    Send(0x0466, Join(new byte[12], Words(Setting("version.firmware")), Setting("version.nwp").Split('.').Select(byte.Parse).ToArray(), Words(Setting("version.phy"))));
                    break;
                case 0x8432: // network configuration set
                    if (U16At(p, 2) == 1) mac = p.Skip(8).Take(6).ToArray();
                    Send(0x0432, Status(0));
                    break;
                case 0x8433: // network configuration get
                    var value = U16At(p, 2) == 2 ? mac : new byte[0];
                    Send(0x0433, Join(Status(0), U16(U16At(p, 2)), U16(value.Length), value));
                    break;
                case 0x8C86: // policy set
                    if (p[0] == 0x10)
                    {
                        autoConnect = (p[2] & 1) != 0;
                        TryAutoConnect();
                    }
                    Send(0x0C86, Status(0));
                    break;
                case 0x8CB4: // mode set: takes effect at the next start
                    role = p[0];
                    Send(0x0CB4, Status(0));
                    break;
                case 0x8CB5: // WLAN configuration set: the access point's SSID, kept by the radio alone
                    Send(0x0CB5, Status(0));
                    break;
                case 0x8C83: // profile add
                    var slot = AddProfile(Text(p, 11, p[1]), p[0], Text(p, 11 + p[1], p[9]), p[2]);
                    Send(0x0C83, Status(slot, 1));
                    break;
                case 0x8C84: // profile get: the key is not given back
                    var profile = p[0] < MaxProfiles ? profiles[p[0]] : null;
                    if (profile == null)
                        Send(0x0C84, Status(-1));
                    else
                        Send(0x0C84, Join(new byte[] { profile.Security, (byte)profile.Ssid.Length, profile.Priority }, new byte[17], Encoding.UTF8.GetBytes(profile.Ssid)));
                    break;
                case 0x8C85: // profile delete, 0xFF for all
                    for (int i = 0; i < MaxProfiles; i++)
                        if (p[0] == 0xFF || p[0] == i) profiles[i] = null;
                    SaveProfiles();
                    Send(0x0C85, Status(0, 1));
                    break;
                case 0x8C8C: // scan results: 44 bytes an access point
                    var found = inRange.Skip(p[0]).Take(p[1]).ToList();
                    Send(0x0C8C, Join(Status(found.Count), Join(found.Select(ap => Join(Encoding.UTF8.GetBytes(ap.Ssid.PadRight(32, '\0')),
                        new byte[] { (byte)ap.Ssid.Length, ap.Security }, ap.Bssid, new byte[] { (byte)ap.Rssi, 0, 0, 0 })).ToArray())));
                    break;
                case 0x8C80: // connect: security, SSID length, BSSID, key length, SSID, key
                    var wanted = Text(p, 9, p[1]);
                    var key = Text(p, 9 + p[1], p[8]);
                    var target = p[0] == 3
                        ? inRange.FirstOrDefault(ap => ap.Ssid == Setting("wps") && ap.Ssid == wanted)
                        : inRange.FirstOrDefault(ap => ap.Ssid == wanted && (ap.Security == 0 || (p[0] == ap.Security && key == ap.Key)));
                    if (target != null) Associate(target);
                    break;
                case 0x8C81: // disconnect
                    Disconnected();
                    break;
                case 0x8CB2: // SmartConfig start: the phone app sends the settings' network
                    smartConfig = true;
                    Later(generation, 300, () =>
                    {
                        if (!smartConfig) return;
                        smartConfig = false;
                        var ap = inRange.First(a => a.Ssid == Setting("smartconfig"));
                        AddProfile(ap.Ssid, ap.Security, ap.Key, 7);
                        Associate(ap);
                    });
                    break;
                case 0x8CB3: // SmartConfig stop
                    smartConfig = false;
                    break;
                case 0x9C0B: // net application set: the device name, kept by the chip's mDNS alone
                    Send(0x1C0B, Status(0));
                    break;
                case 0x9C0A: // net application start: 1 web server, 2 DHCP server, 4 mDNS
                case 0x9C61: // net application stop
                    services = opcode == 0x9C0A ? services | p[0] : services & ~p[0];
                    UpdateWebServer();
                    Send(opcode == 0x9C0A ? (ushort)0x1C0A : (ushort)0x1C61, Status(0));
                    break;
                case 0x9C34: // mDNS register (option bit 0) or unregister
                    var service = Text(p, 12, p[0]);
                    var status = (p[8] & 1) != 0 ? (mdnsServices.Add(service) ? 0 : -201) : (mdnsServices.Remove(service) ? 0 : -203);
                    Send(0x1C34, Status(status));
                    break;
                case 0x9C20: // DNS get host by name
                    var name = Text(p, 4, p[0]);
                    var gen = generation;
                    Run(() =>
                    {
                        var ip = hasAddress ? Resolve(name) : null;
                        lock (state)
                            if (gen == generation)
                                Send(0x1820, ip == null ? Status(-163) : Join(Status(0), Reversed(ip)));
                    });
                    break;
                case 0x9C2F: // the host's value for a page token
                    if (Text(p, 2, p[1]) == askedToken)
                    {
                        tokenValue = Text(p, 24, p[0]);
                        tokenAnswered.Set();
                    }
                    break;
                default:
                    HandleSocket(opcode, p);
                    break;
            }
        }

        int AddProfile(string ssid, byte security, string key, byte priority)
        {
            var slot = Array.FindIndex(profiles, x => x != null && x.Ssid == ssid);
            if (slot < 0) slot = Array.IndexOf(profiles, null);
            if (slot < 0) return -1;
            profiles[slot] = new Profile { Ssid = ssid, Security = security, Key = key, Priority = priority };
            SaveProfiles();
            return slot;
        }

        void SaveProfiles()
        {
            File.WriteAllLines(StateFile, profiles.Select((x, i) => x == null ? null : i + "\t" + x.Security + "\t" + x.Priority + "\t" + x.Ssid + "\t" + x.Key).Where(x => x != null));
        }

        /// <summary>
        /// With the auto policy, a station that is not joined joins the best stored profile whose
        /// network is in range and whose key fits.
        /// </summary>
        void TryAutoConnect()
        {
            if (!powered || !autoConnect || activeRole != 0 || connectedSsid != null || joining) return;
            var ap = profiles.Where(x => x != null).OrderByDescending(x => x.Priority)
                .Select(x => inRange.FirstOrDefault(a => a.Ssid == x.Ssid && (a.Security == 0 || a.Key == x.Key))).FirstOrDefault(a => a != null);
            if (ap != null) Associate(ap);
        }

        /// <summary>
        /// Joins the access point: the connected event, then the address once the access point's
        /// DHCP server answers (after the time the settings give). A later join or a disconnection
        /// cancels it.
        /// </summary>
        void Associate(AccessPoint ap)
        {
            var join = ++joins;
            joining = true;
            Later(generation, 100, () =>
            {
                if (join != joins) return;
                connectedSsid = ap.Ssid;
                Send(0x0880, Join(new byte[] { 0, (byte)ap.Ssid.Length }, Encoding.UTF8.GetBytes(ap.Ssid.PadRight(32, '\0')), ap.Bssid, new byte[2]));
                Later(generation, int.Parse(Setting("dhcp.ms")), () =>
                {
                    if (join != joins) return;
                    joining = false;
                    hasAddress = true;
                    Send(0x1825, Join(Reversed(address), Reversed(IPAddress.Parse(Setting("gateway"))), Reversed(IPAddress.Parse(Setting("dns")))));
                    UpdateWebServer();
                });
            });
        }

        void Disconnected()
        {
            joins++;
            joining = false;
            var ssid = connectedSsid;
            if (ssid == null) return;
            connectedSsid = null;
            hasAddress = false;
            Send(0x0881, Join(new byte[] { 0, (byte)ssid.Length }, Encoding.UTF8.GetBytes(ssid.PadRight(32, '\0')), new byte[4]));
            UpdateWebServer();
        }

        IPAddress Resolve(string name)
        {
            foreach (var entry in All("host"))
            {
                var f = entry.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (string.Equals(f[0], name, StringComparison.OrdinalIgnoreCase)) return IPAddress.Parse(f[1]);
            }
            try
            {
                return Dns.GetHostAddresses(name).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (Exception)
            {
                return null;
            }
        }

        void HandleSocket(int opcode, byte[] p)
        {
            switch (opcode)
            {
                case 0x9401: // socket: domain, type, protocol
                    var id = FreeSocket();
                    if (id >= 0)
                        sockets[id] = new DeviceSocket
                        {
                            Socket = p[1] == 1 ? new Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, ProtocolType.Tcp)
                                               : new Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, ProtocolType.Udp) { EnableBroadcast = true }
                        };
                    Send(0x1401, Status(id, id));
                    return;
            }
            DeviceSocket ds;
            var sd = opcode == 0x9403 || opcode == 0x9405 || opcode == 0x9408 || opcode == 0x9402 ? p[0] : p[2];
            if (!sockets.TryGetValue(sd, out ds)) return;
            var s = ds.Socket;
            try
            {
                switch (opcode)
                {
                    case 0x9404: // bind: port and address; no address is the device's own
                        var local = EndPoint(p);
                        if (local.Address.Equals(IPAddress.Any)) local.Address = address;
                        s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        s.Bind(local);
                        Send(0x1404, Status(0, sd));
                        break;
                    case 0x9405: // listen
                        s.Listen(Math.Max(1, BitConverter.ToInt32(p, 1)));
                        Send(0x1405, Status(0, sd));
                        break;
                    case 0x9403: // accept: a waiting connection, else -2
                        var child = FreeSocket();
                        var accepted = new byte[24];
                        accepted[2] = sd;
                        if (child < 0 || !s.Poll(0, SelectMode.SelectRead))
                            BitConverter.GetBytes(child < 0 ? -1 : -2).CopyTo(accepted, 9);
                        else
                        {
                            var c = s.Accept();
                            sockets[child] = new DeviceSocket { Socket = c };
                            var remote = (IPEndPoint)c.RemoteEndPoint;
                            BitConverter.GetBytes(child).CopyTo(accepted, 9);
                            U16(remote.Port).CopyTo(accepted, 15);
                            Reversed(remote.Address).CopyTo(accepted, 17);
                        }
                        Send(0x1003, accepted);
                        break;
                    case 0x9406: // connect
                        var remoteEnd = EndPoint(p);
                        var gen = generation;
                        Run(() =>
                        {
                            var result = 0;
                            try { s.Connect(remoteEnd); }
                            catch (Exception) { result = -111; }
                            lock (state)
                                if (gen == generation) Send(0x1006, Status(result, sd));
                        });
                        break;
                    case 0x940C: // send: length, socket, data
                        s.Send(p, 4, U16At(p, 0), SocketFlags.None);
                        break;
                    case 0x940D: // send to: length, socket, port, address, data
                        s.SendTo(p, 12, U16At(p, 0), SocketFlags.None, EndPoint(p));
                        break;
                    case 0x940A: // receive: chunk size, socket
                    case 0x940B: // receive from
                        Receive(sd, ds, U16At(p, 0), opcode == 0x940B);
                        break;
                    case 0x9408: // set option: socket, level, option, length, value
                        if (p[1] == 1 && p[2] == 20)
                            ds.ReceiveTimeout = (int)(ReadBigEndian(p, 4) * 1000 + ReadBigEndian(p, 8) / 1000);
                        else if (p[1] == 2 && (p[2] == 65 || p[2] == 66))
                            s.SetSocketOption(SocketOptionLevel.IP, p[2] == 65 ? SocketOptionName.AddMembership : SocketOptionName.DropMembership,
                                new MulticastOption(new IPAddress(p.Skip(4).Take(4).ToArray()), address));
                        Send(0x1408, Status(0, sd));
                        break;
                    case 0x9402: // close
                        s.Close();
                        sockets.Remove(sd);
                        Send(0x1402, Status(0, sd));
                        break;
                }
            }
            catch (SocketException e)
            {
                if (opcode != 0x940C && opcode != 0x940D)
                    Send((ushort)(opcode & 0x7FFF), Status(-Math.Abs(e.ErrorCode), sd));
            }
        }

        static long ReadBigEndian(byte[] p, int i)
        {
            return (long)p[i] << 24 | (long)p[i + 1] << 16 | (long)p[i + 2] << 8 | p[i + 3];
        }

        /// <summary>
        /// Waits for data as long as the socket's receive timeout (without one, until data comes)
        /// and sends it back as a receive event; on a timeout the length is -8, "try again". One
        /// receive a socket waits at a time.
        /// </summary>
        void Receive(byte sd, DeviceSocket ds, int chunk, bool from)
        {
            if (ds.Receiving) return;
            ds.Receiving = true;
            var gen = generation;
            Run(() =>
            {
                var waited = 0;
                byte[] answer = null;
                try
                {
                    while (answer == null)
                    {
                        lock (state)
                            if (gen != generation || !sockets.ContainsValue(ds)) break;
                        if (ds.Socket.Poll(50000, SelectMode.SelectRead))
                        {
                            var data = new byte[chunk];
                            EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                            var n = from ? ds.Socket.ReceiveFrom(data, ref remote) : ds.Socket.Receive(data);
                            var ep = (IPEndPoint)remote;
                            answer = from
                                ? Join(Status(n, sd), new[] { (byte)(ep.Port >> 8), (byte)ep.Port, (byte)0, (byte)0 }, ep.Address.GetAddressBytes(), data.Take(n).ToArray())
                                : Join(U16(n), new[] { sd }, data.Take(n).ToArray(), n == 0 ? new byte[1] : new byte[0]);
                        }
                        else if (ds.ReceiveTimeout > 0 && (waited += 50) >= ds.ReceiveTimeout)
                            answer = Status(-8, sd);
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    answer = Status(-8, sd);
                }
                lock (state)
                {
                    ds.Receiving = false;
                    if (answer != null && gen == generation) Send(from ? (ushort)0x100B : (ushort)0x100A, answer);
                }
            });
        }

        void UpdateWebServer()
        {
            var wanted = powered && hasAddress && (services & 1) != 0;
            if (wanted && webServer == null)
            {
                webServer = new TcpListener(address, int.Parse(Setting("http.port")));
                webServer.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                webServer.Start();
                var listener = webServer;
                Run(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var client = listener.AcceptTcpClient();
                            Run(() => ServePage(client));
                        }
                    }
                    catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException) { }
                });
            }
            else if (!wanted && webServer != null)
            {
                webServer.Stop();
                webServer = null;
            }
        }

        /// <summary>
        /// One HTTP request to the chip's web server. A GET serves a file of the www folder, each
        /// __SL_G_ token in it replaced by the value the host sends back for it. A POST of the
        /// provisioning form (profiles_add.html) stores a profile; the __SL_P_ fields of any other
        /// form are handed to the host.
        /// </summary>
        void ServePage(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var request = (reader.ReadLine() ?? string.Empty).Split(' ');
                var length = 0;
                string line;
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        length = int.Parse(line.Substring(15).Trim());
                var body = new char[length];
                for (var read = 0; read < length; ) read += reader.Read(body, read, length - read);
                var target = request.Length > 1 ? request[1].Split('?')[0] : "/";
                var page = target.TrimStart('/').Length == 0 ? "index.html" : target.TrimStart('/');

                string status = "204 No Content", content = string.Empty;
                if (request[0] == "POST")
                {
                    var fields = new string(body).Split('&').Select(f => f.Split('='))
                        .ToDictionary(f => Uri.UnescapeDataString(f[0].Replace('+', ' ')), f => f.Length > 1 ? Uri.UnescapeDataString(f[1].Replace('+', ' ')) : string.Empty);
                    lock (state)
                    {
                        if (page == "profiles_add.html")
                            AddProfile(fields["__SL_P_P.A"], byte.Parse(fields["__SL_P_P.B"]), fields.ContainsKey("__SL_P_P.C") ? fields["__SL_P_P.C"] : string.Empty,
                                fields.ContainsKey("__SL_P_P.D") ? byte.Parse(fields["__SL_P_P.D"]) : (byte)0);
                        else
                            foreach (var field in fields.Where(f => f.Key.StartsWith("__SL_P_")))
                                Send(0x1830, Join(new[] { (byte)target.Length, (byte)field.Key.Length, (byte)field.Value.Length, (byte)0 },
                                    Encoding.UTF8.GetBytes(target + field.Key + field.Value)));
                    }
                }
                else if (File.Exists(Path.Combine(settingsFolder, Setting("http.root"), page)))
                {
                    status = "200 OK";
                    content = Regex.Replace(File.ReadAllText(Path.Combine(settingsFolder, Setting("http.root"), page)), "__SL_G_[A-Za-z0-9]+", m => AskHost(m.Value));
                }
                else
                    status = "404 Not Found";

                var answer = Encoding.UTF8.GetBytes(content);
                var head = Encoding.ASCII.GetBytes("HTTP/1.0 " + status + "\r\nContent-Type: text/html\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(answer, 0, answer.Length);
            }
            catch (Exception)
            {
                // A request the server cannot read or answer is dropped, as on the chip.
            }
            client.Close();
        }

        /// <summary>
        /// Asks the host for a token's value with the token-GET event; no answer within two seconds
        /// leaves it empty.
        /// </summary>
        string AskHost(string token)
        {
            lock (askLock)
            {
                lock (state)
                {
                    askedToken = token;
                    tokenValue = string.Empty;
                    tokenAnswered.Reset();
                    Send(0x182E, Join(new[] { (byte)token.Length, (byte)0, (byte)0, (byte)0 }, Encoding.UTF8.GetBytes(token)));
                }
                tokenAnswered.WaitOne(2000);
                lock (state)
                {
                    askedToken = null;
                    return tokenValue;
                }
            }
        }
    }
}
