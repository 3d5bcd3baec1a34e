/*
 * Converts integers and dates to and from byte arrays, mostly as extension methods used by the DNS
 * and command code. When the order flag is true, its default, the low-order byte comes first. When
 * it is false, the high-order byte comes first, which the DNS code uses for packet fields. The
 * overloads that write into a given array always put the low-order byte first and return the byte
 * count so the caller can advance an offset.
 */
using System;

internal static class Blitter
{
    /// <summary>
    /// Reads two bytes: with the flag true the first is the low-order byte, with false it is the
    /// high-order byte. Example: bytes 12 34 give 0x3412 or 0x1234.
    /// </summary>
    internal static UInt16 ToUInt16(this byte[] buffer, Int32 index = 0, bool littleEndian = true)
    {
        var lsb = buffer[index++];
        var msb = buffer[index];

        if (littleEndian)
        {
            return (UInt16)((UInt32)lsb | ((UInt32)msb << 8));
        }

        return (UInt16)((UInt32)msb | ((UInt32)lsb << 8));
    }

    /// <summary>
    /// Uses the same byte order as ToUInt16, and the cast wraps, so FF FF reads as -1.
    /// </summary>
    internal static Int16 ToInt16(this byte[] buffer, Int32 index = 0, bool littleEndian = true)
    {
        var lsb = buffer[index++];
        var msb = buffer[index];

        if (littleEndian)
        {
            return (Int16)((UInt32)lsb | ((UInt32)msb << 8));
        }

        return (Int16)((UInt32)msb | ((UInt32)lsb << 8));
    }

    /// <summary>
    /// With false the first byte is the most significant, so 00 00 03 84 reads as 900, as the DNS
    /// code does for TTLs.
    /// </summary>
    internal static UInt32 ToUInt32(this byte[] buffer, Int32 index = 0, bool littleEndian = true)
    {
        byte lsb = buffer[index++];
        byte mib = buffer[index++];
        byte mi = buffer[index++];
        byte msb = buffer[index];

        if (littleEndian)
        {
            return (UInt32)lsb | ((UInt32)mib << 8) | ((UInt32)mi << 16) | ((UInt32)msb << 24);
        }

        return (UInt32)msb | ((UInt32)mi << 8) | ((UInt32)mib << 16) | ((UInt32)lsb << 24);
    }

    /// <summary>
    /// Widens each byte to Int64 before shifting so that bits above 32 are kept; the flag picks the
    /// order as in ToUInt32.
    /// </summary>
    internal static Int64 ToInt64(this byte[] buffer, Int32 index = 0, bool littleEndian = true)
    {
        Int64 lsb = buffer[index++];
        Int64 mib = buffer[index++];
        Int64 mi = buffer[index++];
        Int64 msb = buffer[index++];

        Int64 mih = buffer[index++];
        Int64 miu = buffer[index++];
        Int64 mh = buffer[index++];
        Int64 mu = buffer[index];


        if (littleEndian)
        {
            return lsb | mib << 8 | mi << 16 | msb << 24 | mih << 32 | miu << 40 | mh << 48 | mu << 56;
        }

        return mu | mh << 8 | miu << 16 | mih << 24 | msb << 32 | mi << 40 | mib << 48 | lsb << 56;
    }

    /// <summary>
    /// Reads the 9-byte layout written by ToBytes(DateTime): the year in two bytes, low-order
    /// first, then month, day, hour, minute and second, and the millisecond in two bytes, low-order
    /// first. Out-of-range values make the DateTime constructor throw.
    /// </summary>
    internal static DateTime ToDateTime(this byte[] buffer, int index = 0)
    {
        return new DateTime(
            buffer.ToUInt16(index),         //Year
            buffer[index + 2],              //Month
            buffer[index + 3],              //Day
            buffer[index + 4],              //Hour
            buffer[index + 5],              //Minute
            buffer[index + 6],              //Second
            buffer.ToUInt16(index + 7));    //Millisecond
    }

    /// <summary>
    /// Integer division, so a partial millisecond is dropped.
    /// </summary>
    internal static long TotalMilliseconds(this TimeSpan value)
    {
        return value.Ticks / TimeSpan.TicksPerMillisecond;
    }

    /// <summary>
    /// The division is done on longs before the conversion, so 1.5 seconds returns 1.0.
    /// </summary>
    internal static float TotalSeconds(this TimeSpan value)
    {
        return (float)(value.Ticks / TimeSpan.TicksPerSecond);
    }

    /// <summary>
    /// Produces the 9 bytes that ToDateTime reads. The hour comes from the 24-hour HH format, so it
    /// is 0 to 23.
    /// </summary>
    internal static byte[] ToBytes(this DateTime value)
    {
        var returnValue = new ListOfByte();

        returnValue.AddRange(ToBytes((ushort)value.Year));
        returnValue.Add((byte)value.Month);
        returnValue.Add((byte)value.Day);
        returnValue.Add(byte.Parse(value.ToString("HH")));
        returnValue.Add((byte)value.Minute);
        returnValue.Add((byte)value.Second);
        returnValue.AddRange(ToBytes((ushort)value.Millisecond));

        return returnValue.ToArray();
    }

    /// <summary>
    /// Reinterprets the bits as unsigned, so -1 becomes FF FF.
    /// </summary>
    internal static byte[] ToBytes(this Int16 num, bool littleEndian = true)
    {
        return ToBytes((ushort)num, littleEndian);
    }

    /// <summary>
    /// Does the same for 32 bits: -1 becomes four FF bytes.
    /// </summary>
    internal static byte[] ToBytes(this Int32 num, bool littleEndian = true)
    {
        return ToBytes((uint)num, littleEndian);
    }

    /// <summary>
    /// True puts the low-order byte first, so 0x1234 gives 34 12, while false gives 12 34.
    /// </summary>
    internal static byte[] ToBytes(this UInt16 num, bool littleEndian = true)
    {
        if (littleEndian)
        {
            return new byte[2] { (byte)num, (byte)(num >> 8) };
        }

        return new byte[2] { (byte)(num >> 8), (byte)num };
    }

    /// <summary>
    /// False writes the high-order byte first, so 900 becomes 00 00 03 84.
    /// </summary>
    internal static byte[] ToBytes(this UInt32 num, bool littleEndian = true)
    {
        if (littleEndian)
        {
            return new byte[4]{ 
                       (byte)num, (byte)(num >> 8), (byte)(num >> 16), (byte)(num >> 24) };
        }

        return new byte[4]{ 
           (byte)(num >> 24), (byte)(num >> 16), (byte)(num >> 8), (byte)num };
    }

    internal static byte[] ToBytes(this UInt64 num, bool littleEndian = true)
    {
        if (littleEndian)
        {
            return new byte[8]{ 
                           (byte)num, (byte)(num >> 8), (byte)(num >> 16), (byte)(num >> 24), (byte)(num >> 32), (byte)(num >> 40), (byte)(num >> 48), (byte)(num >> 56) };
        }

        return new byte[8]{ 
           (byte)(num >> 56), (byte)(num >> 48), (byte)(num >> 40), (byte)(num >> 32), (byte)(num >> 24), (byte)(num >> 16), (byte)(num >> 8), (byte)num };
    }

    /// <summary>
    /// Writes into an existing array at index and returns the number of bytes written. The array
    /// must have room, or the write throws IndexOutOfRangeException.
    /// </summary>
    internal static int ToBytes(this byte value, byte[] destination, int index = 0)
    {
        destination[index] = value;

        return 1;
    }

    /// <summary>
    /// Always writes the low-order byte first; these overloads take no order flag.
    /// </summary>
    internal static int ToBytes(this UInt16 value, byte[] destination, int index = 0)
    {
        destination[index++] = (byte)((value) & 0xFF);
        destination[index] = (byte)((value >> 8) & 0xFF);

        return 2;
    }

    internal static int ToBytes(this Int32 value, byte[] destination, int index = 0)
    {
        destination[index++] = (byte)((value) & 0xFF);
        destination[index++] = (byte)((value >> 8) & 0xFF);
        destination[index++] = (byte)((value >> 16) & 0xFF);
        destination[index] = (byte)((value >> 24) & 0xFF);

        return 4;
    }

    internal static int ToBytes(this Int64 value, byte[] destination, int index = 0)
    {
        destination[index++] = (byte)((value) & 0xFF);
        destination[index++] = (byte)((value >> 8) & 0xFF);
        destination[index++] = (byte)((value >> 16) & 0xFF);
        destination[index++] = (byte)((value >> 24) & 0xFF);
        destination[index++] = (byte)((value >> 32) & 0xFF);
        destination[index++] = (byte)((value >> 40) & 0xFF);
        destination[index++] = (byte)((value >> 48) & 0xFF);
        destination[index] = (byte)((value >> 56) & 0xFF);

        return 8;
    }

}
