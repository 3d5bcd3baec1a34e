using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Networking;

/// <summary>
/// What the tests share: waiting for a condition, the console the program prints to, and the
/// device's address on this machine (cc3100.settings).
/// </summary>
static class Helpers
{
    public static readonly IPAddress Device = IPAddress.Parse("127.0.0.2");
    public static readonly AccessPoint HomeNet = new AccessPoint { Ssid = "HomeNet", Key = "secret123", Security = WifiSecurityType.WPA_WPA2 };
    static readonly Output output = new Output();

    static Helpers()
    {
        Console.SetOut(output);
    }

    public static bool Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            Thread.Sleep(100);
        }
        return true;
    }

    /// <summary>
    /// What the program prints from now on.
    /// </summary>
    public static Func<string> Printed()
    {
        var start = output.Length;
        return () => output.Since(start);
    }

    public static string Http(string method, string url, string form = null)
    {
        using (var client = new WebClient { Proxy = null })
        {
            if (method == "GET") return client.DownloadString(url);
            client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            return client.UploadString(url, form);
        }
    }

    /// <summary>
    /// Replaces the chip's stored profiles, through an adapter of its own.
    /// </summary>
    public static void StoreProfiles(params AccessPoint[] profiles)
    {
        using (var wifi = new WifiAdapter())
        {
            wifi.ClearWifiProfiles();
            foreach (var ap in profiles)
                wifi.wifi.AddProfile(ap);
        }
    }

    class Output : TextWriter
    {
        readonly StringBuilder text = new StringBuilder();
        public override Encoding Encoding { get { return Encoding.UTF8; } }
        public override void Write(char value) { lock (text) text.Append(value); }
        public override void Write(string value) { lock (text) text.Append(value); }
        public int Length { get { lock (text) return text.Length; } }
        public string Since(int start) { lock (text) return text.ToString(start, text.Length - start); }
    }
}
