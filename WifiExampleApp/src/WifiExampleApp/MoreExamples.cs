/*
 * Connects in the background with the stored profile, then prints the link settings and the
 * address a DNS lookup returns for one host name. Main sleeps while the shared waiting flag is
 * set, and the connect handler clears it after the lookup, so Main then leaves the using block and
 * disposes the adapter.
 */
using System.Threading;

using Networking;

using Microsoft.SPOT;

namespace WifiExampleApp
{
    public class MoreExamples
    {
        private static bool waiting = true;

        public static void Main()
        {
            Debug.Print("CC3100 More Examples");

            using (WifiAdapter wifi = new WifiAdapter("cc3100", InterfaceProfile.Reconnect))
            {
                wifi.Connected += wifi_Connected;
                wifi.AutoConnectAsync();

                while (waiting)
                {
                    Thread.Sleep(1000);
                }
            }
        }

        private static void wifi_Connected(WifiAdapter wifiAdapter)
        {
            Debug.Print("Woot!  We are now connected to Wifi!");
            Debug.Print("Network Name: " + wifiAdapter.SsidName);
            Debug.Print("IP address: " + wifiAdapter.IPAddress.ToAddress());
            Debug.Print("Gateway: " + wifiAdapter.Gateway.ToAddress());
            Debug.Print("DNS Server: " + wifiAdapter.DomainNameServer.ToAddress());

            var ip = wifiAdapter.LookupAddress("bing.com");
            Debug.Print("Bing IP is: " + ip.ToAddress());

            waiting = false;
        }

    }
}
