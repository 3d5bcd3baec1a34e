/*
 * Values the driver passes to the CC3100 as single bytes or words: security types, the power
 * policy, the wireless role and the socket API's domain, type, protocol and option codes.
 */
namespace Networking
{
    /// <summary>
    /// Security of a network to join or store. The scan results' WPA2 code (3) is read as
    /// WPA_WPA2.
    /// </summary>
    public enum WifiSecurityType : byte
    {
        Open = 0,
        WEP = 1,
        WPA_WPA2 = 2,
        WPS_PBC = 3,
    }

    public enum PowerPolicy : byte
    {
        Normal = 0,
    }

    public enum WirelessMode : byte
    {
        StationMode = 0,
        AccessPointMode = 2,
    }

    public enum P2PConfig : ushort
    {
    }

    public enum Domain : byte
    {
        AF_INET = 2,
    }

    public enum SocketType : byte
    {
        SOCK_STREAM = 1,
        SOCK_DATAGRAM = 2,
        DGRAM = SOCK_DATAGRAM,
    }

    public enum Protocol : byte
    {
        TCP = 6,
        UDP = 17,
    }

    public enum SocketOptionLevel : byte
    {
        SOL_SOCKET = 1,
        IP = 2,
    }

    public enum SocketOption : byte
    {
        SO_RCVTIMEO = 20,
        SO_SECMETHOD = 25,
        SO_SECURE_CIPHERS = 26,
        AddMembership = 65,
        DropMembership = 66,
    }

    public enum SecurityMethod : byte
    {
        SSLv3 = 0,
        TLSv1_2 = 3,
    }

    public enum SecurityCipher : uint
    {
        SSL_RSA_WITH_RC4_128_MD5 = 2,
        TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA = 16,
    }
}
