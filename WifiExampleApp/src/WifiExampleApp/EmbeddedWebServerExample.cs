/*
 * Connects in the background with the stored profile, then serves token requests that drive one
 * output pin. Main subscribes to Connected before it starts AutoConnectAsync, then sleeps forever
 * so the adapter is never disposed. The connect handler prints the link settings and hooks
 * TokenRequested, whose handler sets the pin from posted values and answers reads of its state.
 */
using System.Threading;
using Networking;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace WifiExampleApp
{
    public class EmbeddedWebServerExample
    {
        /// <summary>
        /// Pin 18 starts driven high, so a read before any post answers LED1_ON.
        /// </summary>
        private static OutputPort Led1 = new OutputPort((Cpu.Pin)18, true);
        public static void Main()
        {
            Debug.Print("CC3100 Web Server with Local Name resolution Example Application");

            using (WifiAdapter wifi = new WifiAdapter("cc3100", InterfaceProfile.Reconnect))
            {
                wifi.Connected += wifi_Connected;
                wifi.AutoConnectAsync();

                while (true)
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

            wifiAdapter.TokenRequested -= wifiAdapter_TokenRequested; //a reconnect must not add it twice
            wifiAdapter.TokenRequested += wifiAdapter_TokenRequested;
        }

        /// <summary>
        /// Posts are matched on the token value and reads on the token name; any other value or
        /// name is only logged and gets no answer.
        /// </summary>
        private static void wifiAdapter_TokenRequested(WifiAdapter wifiAdapter, string tokenName, bool isPost = false, string tokenValue = null, string postAction = null)
        {
            if (isPost)
            {
                Debug.Print("Received Request for Token: " + tokenName + ", Token Value: " + tokenValue + ", Post Action: " + postAction);
                if (tokenValue == "LED1_ON")
                    Led1.Write(true);
                if (tokenValue == "LED1_OFF")
                    Led1.Write(false);
            }
            else
            {
                Debug.Print("Received Request for Token: " + tokenName);
                if (tokenName == "__SL_G_LED")
                    wifiAdapter.SendTokenResponseAsync(tokenName, Led1.Read() ? "LED1_ON" : "LED1_OFF");
            }
        }
    }
}
