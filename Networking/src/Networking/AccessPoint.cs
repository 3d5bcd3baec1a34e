namespace Networking {

    /// <summary>
    ///  Properties of a Wi-Fi access point to connect to.
    ///  NOTE: This is not the result of an AP scan.
    /// </summary>
    public class AccessPoint {
        private string ssid;
        private string key;
        private WifiSecurityType security;
        private byte priority;

        public string Ssid {
            set { ssid = value; }
            get { return ssid; }
        }

        public string Key {
            set { key = value; }
            get { return key; }
        }

        public WifiSecurityType Security {
            set { security = value; }
            get { return security; }
        }

        public byte Priority {
            set { priority = value; }
            get { return priority; }
        }
    }
}
