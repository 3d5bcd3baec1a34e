using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Networking;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starting the adapter, scanning and the ways it joins a network (jobs 1 to 5).
/// </summary>
public class AdapterTests
{
    /// <summary>
    /// The handler is attached before DirectConnect, so a Connected event raised before the call
    /// returns is still seen. Because of the short-circuit &amp;&amp;, a false return from
    /// DirectConnect skips the wait. The handler stays attached for as long as the adapter lives.
    /// </summary>
    static bool ConnectDirect(WifiAdapter wifi, AccessPoint ap)
    {
        var connected = false;
        wifi.Connected += w => connected = true;
        return wifi.DirectConnect(ap) && Helpers.Until(() => connected);
    }

    [Fact]
    public void StartsTheChipReadsItsVersionAndMacAndStartsAgainAfterDispose()
    {
        // The snapshot is taken before the adapter exists, so lines printed while the chip starts
        // are part of printed().
        var printed = Helpers.Printed();
        using (var wifi = new WifiAdapter())
            Assert.Equal("0800285A3C11", wifi.MacAddress.ToHexString());
        Assert.Contains("CC3100 Firmware Version = 1.0.0.30, Phy Version = 1.0.3.23, Nwp Version = 2.4.0.2", printed());
        // A second adapter is started after the first is disposed to check that disposing lets the
        // chip start again and report the same MAC.
        using (var wifi = new WifiAdapter())
            Assert.Equal("0800285A3C11", wifi.MacAddress.ToHexString());
    }

    [Fact]
    public void ScanListsTheAccessPointsInRangeStrongestFirst()
    {
        using (var wifi = new WifiAdapter())
        {
            var found = wifi.NetworkScan(5);
            Assert.Equal(new[] { "HomeNet", "WpsNet", "CoffeeShop" }, found.Select(ap => ap.Ssid).ToArray());
            Assert.Equal(new[] { WifiSecurityType.WPA_WPA2, WifiSecurityType.WPA_WPA2, WifiSecurityType.Open }, found.Select(ap => ap.Security).ToArray());
            Assert.Equal(new byte[] { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55 }, found[0].MacAddress);
            // SignalStrength is a byte, so -48 dBm is kept as unchecked((byte)-48) = 256 - 48 =
            // 208. That is the 208 the discovery example prints.
            Assert.Equal(unchecked((byte)-48), found[0].SignalStrength);
            // The argument caps the count: asking for 2 of the 3 networks gives 2.
            Assert.Equal(2, wifi.NetworkScan(2).Length);
        }
    }

    [Fact]
    public void DirectConnectTakesTheAddressFromDhcpAndStopDisconnects()
    {
        using (var wifi = new WifiAdapter())
        {
            Assert.True(ConnectDirect(wifi, Helpers.HomeNet));
            Assert.Equal("HomeNet", wifi.SsidName);
            Assert.Equal("127.0.0.2", wifi.IPAddress.ToAddress());
            Assert.Equal("127.0.0.1", wifi.Gateway.ToAddress());
            Assert.Equal("127.0.0.1", wifi.DomainNameServer.ToAddress());
            Assert.True(wifi.ConnectedToInternet);

            wifi.Stop();
            // Stop does not wait for the link to drop, so the test polls for it.
            Assert.True(Helpers.Until(() => !wifi.IsConnectedToWifi));
            Assert.False(wifi.ConnectedToInternet);
        }
    }

    [Fact]
    public void DirectConnectFailsForAnUnknownNetworkAndForAWrongKey()
    {
        using (var wifi = new WifiAdapter())
        {
            // Assert.Throws matches the exact type, so both failures must surface as a plain
            // System.Exception and not as false or a derived exception.
            Assert.Throws<Exception>(() => wifi.DirectConnect(new AccessPoint { Ssid = "Nowhere", Key = "secret123", Security = WifiSecurityType.WPA_WPA2 }));
            Assert.Throws<Exception>(() => wifi.DirectConnect(new AccessPoint { Ssid = "HomeNet", Key = "wrong", Security = WifiSecurityType.WPA_WPA2 }));
            Assert.False(wifi.IsConnectedToWifi);
        }
    }

    [Fact]
    public void StoredProfileJoinsAfterResetAndAtTheNextStart()
    {
        // With no arguments, StoreProfiles only clears the chip's profiles, so the join below
        // starts from none.
        Helpers.StoreProfiles();
        using (var wifi = new WifiAdapter())
        {
            var connected = false;
            wifi.Connected += w => connected = true;
            wifi.AutoConnect(Helpers.HomeNet);
            Assert.True(Helpers.Until(() => connected));
        }
        using (var wifi = new WifiAdapter())
        {
            var connected = false;
            wifi.Connected += w => connected = true;
            wifi.Connect(Helpers.HomeNet);
            Assert.True(Helpers.Until(() => connected));

            // IsConnectedToWifi is checked with no wait after Reset, so Reset must return only
            // once the link and its address are back.
            wifi.Reset();
            Assert.True(wifi.IsConnectedToWifi);
            Assert.Equal("127.0.0.2", wifi.IPAddress.ToAddress());
        }
        using (var wifi = new WifiAdapter())
        {
            var connected = false;
            wifi.Connected += w => connected = true;
            wifi.AutoConnectAsync();
            Assert.True(Helpers.Until(() => connected));
            Assert.Equal("HomeNet", wifi.SsidName);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LostConnectionComesBackOnlyWhileStayConnected(bool stayConnected)
    {
        using (var wifi = new WifiAdapter())
        {
            var connected = false;
            wifi.Connected += w => connected = true;
            wifi.Connect(Helpers.HomeNet);
            Assert.True(Helpers.Until(() => connected));
            wifi.StayConnected = stayConnected;

            Cc3100Chip.SignalLost();
            Assert.True(Helpers.Until(() => !wifi.IsConnectedToWifi));
            // The wait is 25 s. With StayConnected false, Until must run out and return false, so
            // that case takes at least 25 s.
            Assert.Equal(stayConnected, Helpers.Until(() => wifi.IsConnectedToWifi && wifi.IPAddress != null, 25));
        }
    }

    [Fact]
    public void PeriodicResetTimerRunsAndSkipsTheResetWithinTheFirstDay()
    {
        var printed = Helpers.Printed();
        using (var wifi = new WifiAdapter())
        {
            // The private Timer field "bouncer" is read by reflection, so renaming it breaks this
            // test. Change(0, Infinite) makes its callback run once at once instead of after its
            // period.
            var bouncer = (Timer)typeof(WifiAdapter).GetField("bouncer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wifi);
            bouncer.Change(0, Timeout.Infinite);
            // The adapter started moments ago, within a day of its last reset, so the callback is
            // expected to print the skip message and leave IsResetting false.
            Assert.True(Helpers.Until(() => printed().Contains("Skipping Periodic Reset because: Last Reset was"), 5));
            Assert.False(wifi.IsResetting);
        }
    }

    [Fact]
    public void WpsPushButtonJoinsTheNetworkWhoseButtonIsPressed()
    {
        using (var wifi = new WifiAdapter())
        {
            // With null as the network, the push-button join is expected to land on WpsNet. Naming
            // HomeNet must throw.
            Assert.True(wifi.WpsConnect(null, 2));
            Assert.Equal("WpsNet", wifi.SsidName);
            Assert.Throws<Exception>(() => wifi.WpsConnect("HomeNet", 2));
        }
    }

    [Fact]
    public void SmartConfigJoinsTheNetworkThePhoneSends()
    {
        Helpers.StoreProfiles();
        using (var wifi = new WifiAdapter())
        {
            var connected = false;
            wifi.Connected += w => connected = true;
            wifi.ActivateSmartConfig();
            Assert.True(wifi.SmartConfigActivated);
            Assert.True(Helpers.Until(() => connected));
            Assert.Equal("HomeNet", wifi.SsidName);
        }
    }
}
