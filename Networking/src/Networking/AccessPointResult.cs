/*
 * Builds scan results from raw scan records and orders them by signal strength. ParseFrom reads
 * fixed offsets: SSID bytes from offset 0 with their length at byte 32, security at 33, a six-byte
 * MAC at 34 and strength at 40. Any failure yields null rather than an exception.
 */
using System;
using Microsoft.SPOT.Hardware;

namespace Networking {

    /// <summary>
    /// Properties of a Wifi access point that was scanned for. 
    /// </summary>
    public class AccessPointResult : AccessPoint {
        private byte signalStrength;
        private byte[] macAddress;

        public byte SignalStrength {
            set { signalStrength = value; }
            get { return signalStrength; }
        }

        public byte[] MacAddress {
            set { macAddress = value; }
            get { return macAddress; }
        }

        /// <summary>
        /// Construct an AccessPointResult from the raw data from an AP
        /// Scan.
        /// </summary>
        public static AccessPointResult ParseFrom(byte[] raw) {
            AccessPointResult ap = new AccessPointResult();
            try {
                // The SSID field spans offsets 0 to 31, so a length above 32 is rejected.
                if (raw[32] > 32) {
                    throw new ArgumentException("Invalid ssid length detected.");
                }
                ap.Ssid = Extensions.DecodeToString(raw, 0, raw[32]);
                // Raw value 3 maps to WPA_WPA2; every other value is cast directly.
                ap.Security = (raw[33] == 3) ? WifiSecurityType.WPA_WPA2 : (WifiSecurityType)raw[33];
                ap.MacAddress = Utility.ExtractRangeFromArray(raw, 34, 6);
                ap.SignalStrength = raw[40];
            } catch {
                // Any exception is caught here, including one from a record shorter than 41 bytes.
                Microsoft.SPOT.Debug.Print("Error parsing Access Point Result.");
                return null;
            }
            return ap;
        }

        /// <summary>
        /// Sorts in place by swapping pairs, so strengths 3, 7, 5 become 7, 5, 3.
        /// </summary>
        public static void SortByDescendingSignalStrength(AccessPointResult[] input) {
            for (int i = 0; i < input.Length - 1; i++) {
                for (int j = (i + 1); j < input.Length; j++) {
                    if (input[i].SignalStrength < input[j].SignalStrength) {
                        var x = input[i];
                        input[i] = input[j];
                        input[j] = x;
                    }
                }
            }
        }
    }
}
