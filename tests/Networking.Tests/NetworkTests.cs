using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Networking;
using Xunit;

/// <summary>
/// One adapter joined to HomeNet, with NetBIOS naming on, for the tests that need a connection.
/// </summary>
public class ConnectedAdapter : IDisposable
{
    public readonly WifiAdapter Wifi = new WifiAdapter();

    public ConnectedAdapter()
    {
        // NetBIOS naming is turned on here for the NetBIOS test, which expects the device to
        // answer by name.
        Wifi.NetBiosNamingEnabled = true;
        var connected = false;
        Wifi.Connected += w => connected = true;
        Wifi.DirectConnect(Helpers.HomeNet);
        // The result of Until is ignored. If the join fails, the fixture is still built and each
        // test that needs the link fails on its own.
        Helpers.Until(() => connected);
    }

    public void Dispose()
    {
        Wifi.Dispose();
    }
}

/// <summary>
/// Name lookups, sockets, the chip's web server and name answers (jobs 6 to 11).
/// </summary>
public class NetworkTests : IClassFixture<ConnectedAdapter>
{
    readonly WifiAdapter wifi;

    public NetworkTests(ConnectedAdapter adapter)
    {
        wifi = adapter.Wifi;
    }

    static byte[] Ascii(string text) { return Encoding.ASCII.GetBytes(text); }

    /// <summary>
    /// Disposes a listening socket without StopListening: its listener thread must end and its
    /// listener entry go.
    /// </summary>
    void DisposeStopsListening(IDisposable socket, Networking.Socket baseSocket)
    {
        // The private "listener" thread is read by reflection before Dispose. It is then expected
        // to end within 10 s, and the socket's id must leave ListenersBySocket.
        var listener = (System.Threading.Thread)socket.GetType().GetField("listener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(socket);
        socket.Dispose();
        Assert.True(Helpers.Until(() => !listener.IsAlive, 10));
        Assert.False(wifi.wifi.ListenersBySocket.Contains(baseSocket.socketID));
    }

    [Fact]
    public void LookupAddressResolvesThroughTheChipAndFailsForAnUnknownName()
    {
        Assert.Equal("127.0.0.1", wifi.LookupAddress("time.nist.gov").ToAddress());
        Assert.Equal("127.0.0.1", wifi.LookupAddress("localhost").ToAddress());
        // An unknown name gives null, not an exception.
        Assert.Null(wifi.LookupAddress("no-such-host.invalid"));
    }

    [Fact]
    public void UdpSocketAnswersADatagramFromItsBoundPortAndJoinsAndLeavesAGroup()
    {
        var udp = wifi.OpenUdpSocket();
        // The handler sends each datagram back reversed to its sender, so "ping" comes back as
        // "gnip".
        udp.OnDataReceived += (socket, message, ip, port) => socket.Send(message.Reverse().ToArray(), ip, port);
        udp.Listen(9001);
        try
        {
            Assert.True(udp.JoinMulticastGroup(new byte[] { 239, 1, 2, 3 }));
            Assert.True(udp.LeaveMulticastGroup(new byte[] { 239, 1, 2, 3 }));
            // Port 0 lets the operating system choose the peer's port. The 5 s timeout turns a
            // missing reply into a SocketException instead of a hang.
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                peer.Client.ReceiveTimeout = 5000;
                peer.Send(Ascii("ping"), 4, new IPEndPoint(Helpers.Device, 9001));
                IPEndPoint from = null;
                Assert.Equal("gnip", Encoding.ASCII.GetString(peer.Receive(ref from)));
                // The reply must come from the device's address and from port 9001, the port the
                // socket listens on.
                Assert.Equal(new IPEndPoint(Helpers.Device, 9001), from);
            }
        }
        finally
        {
            // Runs in finally, so a failed assertion still frees port 9001 and the listener thread
            // for later tests.
            DisposeStopsListening(udp, udp.baseSocket);
        }
    }

    [Fact]
    public void TcpServerRaisesTheHttpRequestAndRepliesOnItsSocket()
    {
        var server = wifi.OpenTcpSocket();
        HttpRequest received = null;
        server.OnHttpRequestReceived += request =>
        {
            received = request;
            request.Socket.Send(Ascii("HTTP/1.0 200 OK\r\nContent-Length: 5\r\n\r\nhello"));
            request.Socket.Close();
        };
        server.Listen(8080);
        try
        {
            TcpClient client = null;
            // Connecting is retried for up to 5 s, since the device may start accepting only some
            // time after Listen returns.
            Assert.True(Helpers.Until(() =>
            {
                try { client = new TcpClient(Helpers.Device.ToString(), 8080); return true; }
                catch (SocketException) { return false; }
            }, 5));
            using (client)
            {
                var stream = client.GetStream();
                stream.ReadTimeout = 10000;
                // 24 is the byte length of "GET /status HTTP/1.0\r\n\r\n".
                stream.Write(Ascii("GET /status HTTP/1.0\r\n\r\n"), 0, 24);
                // ReadToEnd returns only when the device side closes, which the handler does after
                // sending. The 10 s ReadTimeout bounds the wait.
                Assert.EndsWith("\r\n\r\nhello", new StreamReader(stream).ReadToEnd());
            }
            Assert.Equal("GET", received.RequestType);
            Assert.Equal("127.0.0.1", received.RemoteIP.ToAddress());
        }
        finally
        {
            DisposeStopsListening(server, server.baseSocket);
        }
    }

    [Fact]
    public void TcpClientReachesAListenerAtThePortAskedAndTalksWithIt()
    {
        var listener = new TcpListener(IPAddress.Loopback, 8123);
        listener.Start();
        try
        {
            var client = wifi.OpenClientTcpSocket();
            string received = null;
            client.baseSocket.OnDataReceived += (socket, message, ip, port) => received = Encoding.ASCII.GetString(message);
            client.Connect(new byte[] { 127, 0, 0, 1 }, 8123);
            // Poll takes microseconds, so 5000000 waits up to 5 s for a pending connection.
            Assert.True(listener.Server.Poll(5000000, SelectMode.SelectRead));
            using (var accepted = listener.AcceptTcpClient())
            {
                var stream = accepted.GetStream();
                stream.ReadTimeout = 5000;
                client.Send(Ascii("hello"));
                var buffer = new byte[5];
                // A stream Read may return fewer bytes than asked, so the loop reads until all 5
                // have arrived.
                for (var read = 0; read < 5; ) read += stream.Read(buffer, read, 5 - read);
                Assert.Equal("hello", Encoding.ASCII.GetString(buffer));

                // TcpReceive2 is called before the host writes. The test then expects "world" to
                // reach the base socket's OnDataReceived within 10 s.
                client.baseSocket.TcpReceive2();
                stream.Write(Ascii("world"), 0, 5);
                Assert.True(Helpers.Until(() => received == "world", 10));

                var other = new TcpListener(IPAddress.Loopback, 8124);
                other.Start();
                // Connecting the same client to another port is expected to close the first
                // connection. The host's old stream then reads 0, which means end of stream.
                client.Connect(new byte[] { 127, 0, 0, 1 }, 8124);
                Assert.Equal(0, stream.Read(buffer, 0, 1));
                Assert.True(other.Server.Poll(5000000, SelectMode.SelectRead));
                using (var second = other.AcceptTcpClient())
                {
                    // Stopping the listener only stops new accepts; the connection already
                    // accepted stays open.
                    other.Stop();
                    second.ReceiveTimeout = 5000;
                    client.Close();
                    // After client.Close, the host's read of the second connection must give 0.
                    Assert.Equal(0, second.GetStream().Read(buffer, 0, 1));
                }
            }
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void ChipWebServerAsksTheHostForTokensAndHandsOnPostedFields()
    {
        string posted = null;
        WifiAdapter.TokenRequestEventHandler host = (adapter, token, isPost, value, action) =>
        {
            // The handler keeps only the last posted field. The expected string therefore holds
            // only if the ULD field is the last or only one handed on, not the extra "other"
            // field.
            if (isPost) posted = token + "=" + value + " from " + action;
            else adapter.SendTokenResponseAsync(token, "lit");
        };
        wifi.TokenRequested += host;
        try
        {
            Assert.Contains("LED1 is lit", Helpers.Http("GET", "http://127.0.0.2/"));
            Helpers.Http("POST", "http://127.0.0.2/index.html", "__SL_P_ULD=LED1_OFF&other=1");
            Assert.True(Helpers.Until(() => posted == "__SL_P_ULD=LED1_OFF from /index.html", 5));

            // Both services are switched off and read back, then turned on again, so the shared
            // adapter keeps serving the web page and mDNS for other tests.
            wifi.MulticastDnsNamingEnabled = false;
            wifi.WebServerEnabled = false;
            Assert.False(wifi.MulticastDnsNamingEnabled || wifi.WebServerEnabled);
            wifi.MulticastDnsNamingEnabled = wifi.WebServerEnabled = true;
        }
        finally
        {
            // Removed in finally, so the shared adapter never keeps this test's handler.
            wifi.TokenRequested -= host;
        }
    }

    /// <summary>
    /// A reply that does not come within 3 s raises a SocketException and gives null. Callers use
    /// that null to assert that the device stayed silent.
    /// </summary>
    static byte[] Ask(UdpClient peer, int port, byte[] query)
    {
        peer.Client.ReceiveTimeout = 3000;
        peer.Send(query, query.Length, new IPEndPoint(Helpers.Device, port));
        try
        {
            IPEndPoint from = null;
            return peer.Receive(ref from);
        }
        catch (SocketException)
        {
            return null;
        }
    }

    [Fact]
    public void LlmnrAnswersAQueryForTheDeviceNameOnlyWithItsAddress()
    {
        using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            // 5355 is the LLMNR port.
            var query = new DNS.DnsQuery("cc3100").ToBytes();
            var answer = Ask(peer, 5355, query);
            // The first two bytes are the transaction id, which the answer must echo.
            Assert.Equal(query.Take(2), answer.Take(2));
            // The last four bytes of the answer are the record's IPv4 address.
            Assert.Equal(new byte[] { 127, 0, 0, 2 }, answer.Skip(answer.Length - 4));
            Assert.Null(Ask(peer, 5355, new DNS.DnsQuery("printer").ToBytes()));
            // A name that only begins with the device name must get no answer, just like an
            // unrelated name.
            Assert.Null(Ask(peer, 5355, new DNS.DnsQuery("cc3100-kitchen").ToBytes()));
        }
    }

    /// <summary>
    /// Builds a NetBIOS name query. The header holds id 0x1234, flags 0x0110 and one question,
    /// followed by the length byte 32. The name is padded with spaces to 15 characters plus a 0
    /// suffix. Each byte is split into two nibbles, each added to 'A': 'C' = 0x43 gives 'E','D'. A
    /// 0 byte closes the name, then come type 0x0020 and class 0x0001.
    /// </summary>
    static byte[] NbnsQuery(string name)
    {
        var query = new ListOfByte { 0x12, 0x34, 0x01, 0x10, 0, 1, 0, 0, 0, 0, 0, 0, 32 };
        foreach (var c in name.PadRight(15) + '\0')
            query.AddRange(new[] { (byte)('A' + (c >> 4)), (byte)('A' + (c & 15)) });
        query.AddRange(new byte[] { 0, 0, 0x20, 0, 1 });
        return query;
    }

    [Fact]
    public void NetBiosAnswersAQueryForTheDeviceNameOnlyWithItsAddress()
    {
        // The peer is bound to port 137, the NetBIOS name port, as well as sending to it.
        using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 137)))
        {
            var answer = Ask(peer, 137, NbnsQuery("CC3100"));
            // The id must be echoed with flags 0x8500: response, authoritative answer and
            // recursion desired.
            Assert.Equal(new byte[] { 0x12, 0x34, 0x85, 0x00 }, answer.Take(4));
            // Bytes 12 to 45 are the 34-byte encoded name: the length byte, 32 letters and the
            // closing 0. The answer must repeat them as asked.
            Assert.Equal(NbnsQuery("CC3100").Skip(12).Take(34), answer.Skip(12).Take(34));
            Assert.Equal(new byte[] { 127, 0, 0, 2 }, answer.Skip(answer.Length - 4));
            // A query for another name gets no answer within Ask's 3 s.
            Assert.Null(Ask(peer, 137, NbnsQuery("OTHER")));
        }
    }
}
