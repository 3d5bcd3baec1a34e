/*
 * Once the adapter connects, asks an NTP server for the current time and prints it as UTC. Main
 * and the connect handler both poll the shared waiting flag, and only the receive handler clears
 * it, when a reply from port 123 arrives. The socket lives in a static field so the handler can
 * stop it after the wait. ToDateTime turns the reply's transmit timestamp into a DateTime.
 */
using System;
using System.Threading;

using Networking;

using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace WifiExampleApp
{
    public class InternetTimeExample
    {
        private static UdpSocket s = null;
        private static bool waiting = true;

        public static void Main()
        {
            Debug.Print("CC3100 Internet Time Example");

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

            s = wifiAdapter.OpenUdpSocket();
            s.OnDataReceived += s_OnDataReceived;
            // The socket listens before the request goes out, so the handler is already attached
            // when a reply arrives.
            s.Listen(123);

            var request = new byte[48];
            // 27 is 0x1B, the NTP header byte for leap indicator 0, version 3 and mode 3 (client);
            // the other 47 bytes stay zero.
            request[0] = 27;
            s.Send(request, wifiAdapter.LookupAddress("time.nist.gov"), 123);

            // wait till we get the response with the time
            while (waiting)
                Thread.Sleep(50);

            // stop listening for a response 
            s.StopListening();
            s.OnDataReceived -= s_OnDataReceived;
        }

        private static void s_OnDataReceived(UdpSocket sender, byte[] message, byte[] remoteIP, ushort remotePort)
        {
            // Datagrams from any other source port are ignored and the wait goes on.
            if (remotePort == 123)
            {
                // transmit timestamp is the last 8 bytes in the packet response
                var timestamp = Utility.ExtractRangeFromArray(message, 40, 8);
                Debug.Print("Current UTC Date/Time is " + timestamp.ToDateTime());
                waiting = false;
            }
        }
    }

    /// <summary>
    /// Define extensions to base classes
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Converts an NTP timestamp to a DateTime object (based on UTC)
        /// </summary>
        /// <param name="ntpTime">8 byte array NTP timestamp</param>
        public static DateTime ToDateTime(this byte[] ntpTime)
        {
            ulong intpart = 0, fractpart = 0;
            for (var i = 0; i <= 3; i++)
                intpart = (intpart << 8) | ntpTime[i];
            for (var i = 4; i <= 7; i++)
                fractpart = (fractpart << 8) | ntpTime[i];

            // The integer part counts whole seconds since 1900 and the fraction counts units of
            // 1/2^32 second, and both are scaled to milliseconds; for example, a fraction of
            // 0x80000000 adds 500 ms.
            ulong milliseconds = (intpart * 1000 + (fractpart * 1000) / 0x100000000L);
            var timeSpan = TimeSpan.FromTicks((long)milliseconds * TimeSpan.TicksPerMillisecond);
            var dateTime = new DateTime(1900, 1, 1);
            dateTime += timeSpan;

            return dateTime;
        }
    }
}
