/*
 * Scans once for nearby wireless networks and prints each one's SSID, signal strength and whether
 * it is open or secured, or prints a failure line when the scan returns none. The adapter sits in
 * a using block, so it is disposed right after the list is printed.
 */
using Networking;

using Microsoft.SPOT;

namespace WifiExampleApp
{
    public class DiscoverWifiNetworksExample
    {
        public static void Main()
        {
            Debug.Print("CC3100 Wifi Network Discovery Example");

            using (WifiAdapter wifi = new WifiAdapter())
            {
                var results =
                    wifi.NetworkScan();

                //find a wifi Networks
                if (results.Length > 0)
                {
                    Debug.Print("\nFound " + results.Length + " WiFi Networks: ");
                    Debug.Print("SSID - Signal Strength - Security");
                    Debug.Print("-----------------------------------");

                    //print the Networks Names
                    foreach (var accessPoint in results)
                    {
                        // Any security type other than Open is printed as Secured.
                        Debug.Print(
                            accessPoint.Ssid + " - "
                            + accessPoint.SignalStrength + (accessPoint.Security == WifiSecurityType.Open ? " - Open" : " - Secured"));
                    }
                    Debug.Print("\n");
                }
                else
                {
                    Debug.Print("Failed to find any WiFi Networks.  ");
                }
            }
        }

    }
}
