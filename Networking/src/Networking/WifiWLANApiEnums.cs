/*
 * Numeric codes passed to the module: network configuration commands, service identifiers, general
 * settings, access-point settings, a multicast address filter and socket address families. The
 * adapter uses the DHCP enable command, APConfig.SSID for the pairing access point and
 * AddressFilter.Any for the LLMNR join. Address families are cast to a byte when a socket is
 * opened.
 */
namespace Networking
{
    public enum NetworkConfig : ushort
    {
        MacAddressSet = 1,
        MacAddressGet = 2,
        IPV4_STA_P2P_CL_GET_INFO = 3,
        IPV4_STA_P2P_CL_DHCP_ENABLE = 4,
        IPV4_STA_P2P_CL_STATIC_ENABLE = 5,
        IPV4_AP_P2P_GO_GET_INFO = 6,
        IPV4_AP_P2P_GO_STATIC_ENABLE = 7,
        SET_HOST_RX_AGGR = 8,
    }

    /// <summary>
    /// Each service identifier is a distinct power of two, so several can be OR-ed into one mask.
    /// </summary>
    public enum NetworkApp : ushort
    {
        SL_NET_APP_HTTP_SERVER_ID = 1,
        SL_NET_APP_DHCP_SERVER_ID = 2,
        SL_NET_APP_MDNS_ID = 4,
        SL_NET_APP_DNS_SERVER_ID = 8,
        SL_NET_APP_DEVICE_CONFIG_ID = 16,
    }

    public enum GeneralConfig : ushort
    {
        COUNTRY_CODE             = 9,
        STA_TX_POWER             = 10,
        AP_TX_POWER              = 11,
        INFO_ELEMENT             = 16,
        SCAN_PARAMS              = 18,
    }

    public enum APConfig : ushort
    {
        SSID = 0,
        BEACON_INT = 2,
        CHANNEL = 3,
        HIDDEN_SSID = 4,
        DTIM_PERIOD = 5,
        SECURITY_TYPE = 6,
        PASSWORD = 7,
        WPS_STATE = 8,
    }

    /// <summary>
    /// Any is zero and Broadcast has every bit set.
    /// </summary>
    public enum AddressFilter : uint
    {
        Any = 0,
        Broadcast = uint.MaxValue
    }

    public enum AddressFamily : byte
    {
        INET = 2,
        INET6 = 3,
        INET6_EUI_48 = 9,
        RF = 6,
        PACKET = 17
    }
}
