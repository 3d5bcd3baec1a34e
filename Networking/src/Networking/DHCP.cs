/*
 * Builds a DHCP Inform packet that reports an address already in use, together with the device's
 * host name. It holds a BOOTP header and the magic cookie, then the message-type,
 * client-identifier and host-name options and an end marker.
 */
using System;

namespace Networking
{
    public static class DHCP
    {
        private static readonly Byte[] MagicCookie = { 0x63, 0x82, 0x53, 0x63 };

        public static Byte[] ConstructInformMessage(Byte[] IP, Byte[] Mac, String Name)
        {
            // Sized so that the end marker at 254 + the name's UTF-8 length is the last byte. Mac
            // must be 6 bytes to fit the identifier option.
            Byte[] name = System.Text.Encoding.UTF8.GetBytes(Name);
            Byte[] rval = new Byte[255 + name.Length];

            rval.Overwrite(0, new Byte[] { 0x01, 0x01, 0x06 });
            rval.Overwrite(4, Extensions.GetRandomBytes(4));
            rval.Overwrite(10, new byte[] { 0x80 });
            rval.Overwrite(12, IP);
            rval.Overwrite(28, Mac);
            rval.Overwrite(236, MagicCookie);
            rval.Overwrite(240, new Byte[] { 53, 1, 8 });      //Message type: DHCP Inform (8)
            rval.Overwrite(243, new Byte[] { 61, 7, 1 });      //Client Identifier (61), length (7), hardwire type (MAC) = 0x01
            rval.Overwrite(246, Mac);
            rval.Overwrite(252, new Byte[] { 12, (Byte)name.Length });
            rval.Overwrite(254, name);
            rval[254 + name.Length] = 0xFF;

            return rval;
        }
    }
}
