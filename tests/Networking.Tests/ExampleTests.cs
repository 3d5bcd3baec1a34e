/*
 * Runs each example program's Main on its own thread and checks what it prints, read through
 * Helpers.Printed. Finishes starts Main on a background thread, so an example that never returns
 * does not keep the test process alive. Join gives false once the time runs out, and the thread is
 * left running. Examples that use a stored profile start from a profile set chosen by the test.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Networking;
using WifiExampleApp;
using Xunit;

/// <summary>
/// Each example program run as its user runs it, against the CC3100 stand-in.
/// </summary>
public class ExampleTests
{
    static bool Finishes(ThreadStart main, int seconds = 60)
    {
        var thread = new Thread(main) { IsBackground = true };
        thread.Start();
        return thread.Join(seconds * 1000);
    }

    [Fact]
    public void DiscoverWifiNetworksPrintsTheNetworksInRange()
    {
        var printed = Helpers.Printed();
        Assert.True(Finishes(DiscoverWifiNetworksExample.Main));
        Assert.Contains("Found 3 WiFi Networks", printed());
        // 208 and 185 are the signal bytes: 208 is -48 dBm and 185 is 256 - 185 = 71, so -71 dBm.
        Assert.Contains("HomeNet - 208 - Secured", printed());
        Assert.Contains("CoffeeShop - 185 - Open", printed());
    }

    [Fact]
    public void MoreExamplesIsProvisionedThroughPairMeThenResolvesBing()
    {
        // Clearing the profiles leaves the example nothing to join, so it is expected to enter AP
        // mode.
        Helpers.StoreProfiles();
        var printed = Helpers.Printed();
        var main = new Thread(MoreExamples.Main) { IsBackground = true };
        main.Start();
        Assert.True(Helpers.Until(() => printed().Contains("Entering AP mode")));
        Assert.True(Helpers.Until(() =>
        {
            // The post plays the phone adding HomeNet with its key through the chip's web page. It
            // is retried for up to 5 s, since the page may refuse connections at first and each
            // refusal comes back as a WebException.
            try { Helpers.Http("POST", "http://127.0.0.2/profiles_add.html", "__SL_P_P.A=HomeNet&__SL_P_P.B=2&__SL_P_P.C=secret123"); return true; }
            catch (WebException) { return false; }
        }, 5));
        Assert.True(main.Join(60000));
        Assert.Contains("Network Name: HomeNet", printed());
        Assert.Contains("Bing IP is: 127.0.0.1", printed());
    }

    [Fact]
    public void EmbeddedWebServerShowsTheLedAndSwitchesItFromAPost()
    {
        Helpers.StoreProfiles(Helpers.HomeNet);
        var printed = Helpers.Printed();
        using (var wifi = new WifiAdapter("cc3100", InterfaceProfile.Reconnect))
        {
            // The example's private static wifi_Connected handler is bound to a new adapter by
            // reflection instead of running Main. The test therefore depends on that method's name
            // and signature.
            var connected = typeof(EmbeddedWebServerExample).GetMethod("wifi_Connected", BindingFlags.NonPublic | BindingFlags.Static);
            wifi.Connected += (WifiAdapter.ConnectedEventHandler)Delegate.CreateDelegate(typeof(WifiAdapter.ConnectedEventHandler), connected);
            wifi.AutoConnectAsync();
            Assert.True(Helpers.Until(() => printed().Contains("Woot!  We are now connected to Wifi!")));

            Assert.Contains("LED1 is LED1_ON", Helpers.Http("GET", "http://127.0.0.2/"));
            Helpers.Http("POST", "http://127.0.0.2/index.html", "__SL_P_ULD=LED1_OFF");
            // Polling for up to 10 s allows the LED change to show up some time after the POST
            // returns.
            Assert.True(Helpers.Until(() => Helpers.Http("GET", "http://127.0.0.2/").Contains("LED1 is LED1_OFF"), 10));
            Helpers.Http("POST", "http://127.0.0.2/index.html", "__SL_P_ULD=LED1_ON");
            Assert.True(Helpers.Until(() => Helpers.Http("GET", "http://127.0.0.2/").Contains("LED1 is LED1_ON"), 10));
        }
    }

    [Fact]
    public void InternetTimePrintsTheTimeFromTheNtpServer()
    {
        Helpers.StoreProfiles(Helpers.HomeNet);
        var printed = Helpers.Printed();
        Assert.True(Finishes(InternetTimeExample.Main));
        // 25 is the length of "Current UTC Date/Time is ", so the substring is the printed time.
        // It must fall within a minute either side of this machine's clock.
        var line = printed().Split('\n').First(l => l.StartsWith("Current UTC Date/Time is "));
        Assert.InRange(DateTime.Parse(line.Substring(25)), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
    }
}
