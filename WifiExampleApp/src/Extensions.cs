/// <summary>
/// Define extensions to base classes
/// </summary>
public static class Extensions
{
    /// <summary>
    /// Convert a byte array of length 4 to a human readable string with dots
    /// </summary>
    /// <param name="array">Byte array to convert</param>
    /// <param name="index">Target index to start reading the bytes from</param>
    /// <returns>String with human readable ip address</returns>
    public static string ToAddress(this byte[] array, int index = 0)
    {
        string address = string.Empty;

        var end = index + 4;

        if (array != null)
        {
            for (var i = index; i < end; i++)
            {
                address += array[i] + ".";
            }
        }

        return address.TrimEnd('.');
    }

    private const string hexDigits = "0123456789ABCDEF";

    /// <summary>
    /// Converts a byte array to hexadecimal string
    /// </summary>
    /// <param name="buffer">A byte array</param>
    /// <param name="offset">A zero based index into the array</param>
    /// <param name="length">Maximum length of the return value</param>
    /// <returns>A string of hex digit pairs</returns>
    public static string ToHexString(this byte[] buffer, short offset = 0, short length = short.MaxValue)
    {
        if (buffer == null)
            return string.Empty;

        if (length > buffer.Length - offset)
            length = (short)(buffer.Length - offset);

        var bufferChars = new char[length * 2];

        var src = offset;
        var dst = 0;
        while (src < offset + length)
        {
            bufferChars[dst] = hexDigits[(buffer[src] & 0xf0) >> 4];
            bufferChars[++dst] = hexDigits[buffer[src] & 0x0f];
            src++; dst++;
        }
        return new string(bufferChars);
    }

    /// <summary>
    /// Converts a number to its four hexadecimal digits, high byte first
    /// </summary>
    public static string ToHexString(this ushort value)
    {
        return new byte[] { (byte)(value >> 8), (byte)value }.ToHexString();
    }

    /// <summary>
    /// Decodes UTF-8 text from a byte array
    /// </summary>
    /// <param name="bytes">Byte array to decode</param>
    /// <param name="index">Index of the first byte of the text</param>
    /// <param name="count">Number of bytes; a count past the end stops at the end</param>
    public static string DecodeToString(this byte[] bytes, int index = 0, int count = int.MaxValue)
    {
        return System.Text.Encoding.UTF8.GetString(bytes, index, System.Math.Min(count, bytes.Length - index));
    }

    /// <summary>
    /// Encodes a string as UTF-8 bytes
    /// </summary>
    public static byte[] ToBytes(this string text)
    {
        return System.Text.Encoding.UTF8.GetBytes(text);
    }

    /// <summary>
    /// Copies the source bytes into the array, starting at index
    /// </summary>
    public static void Overwrite(this byte[] array, int index, byte[] source)
    {
        System.Array.Copy(source, 0, array, index, source.Length);
    }

    private static readonly System.Random random = new System.Random();

    /// <summary>
    /// Returns count random bytes
    /// </summary>
    public static byte[] GetRandomBytes(int count)
    {
        var bytes = new byte[count];
        lock (random) random.NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Finds the first place, at or after start, where pattern stands in the array
    /// </summary>
    /// <returns>Its index, or -1 when it is not there</returns>
    public static int Locate(this byte[] array, byte[] pattern, ushort start = 0)
    {
        for (var i = start; i <= array.Length - pattern.Length; i++)
        {
            var j = 0;
            while (j < pattern.Length && array[i + j] == pattern[j]) j++;
            if (j == pattern.Length) return i;
        }
        return -1;
    }

    /// <summary>
    /// True when both arrays hold the same bytes; a null array equals nothing
    /// </summary>
    public static bool BytesEqual(this byte[] array, byte[] other)
    {
        if (array == null || other == null || array.Length != other.Length) return false;
        for (var i = 0; i < array.Length; i++)
            if (array[i] != other[i]) return false;
        return true;
    }

    /// <summary>
    /// True when the address lies in the same subnet as localAddress
    /// </summary>
    public static bool IsLocal(this byte[] address, byte[] localAddress, byte[] subnetMask)
    {
        if (address == null || localAddress == null || subnetMask == null) return false;
        for (var i = 0; i < 4; i++)
            if ((address[i] & subnetMask[i]) != (localAddress[i] & subnetMask[i])) return false;
        return true;
    }

    /// <summary>
    /// The broadcast address of the subnet the address lies in
    /// </summary>
    public static byte[] GetBroadcastAddress(this byte[] address, byte[] subnetMask)
    {
        var broadcast = new byte[4];
        for (var i = 0; i < 4; i++)
            broadcast[i] = (byte)(address[i] | ~subnetMask[i]);
        return broadcast;
    }

    /// <summary>
    /// Joins the values with the separator; no values give an empty string
    /// </summary>
    public static string Join(string separator, string[] values)
    {
        return values == null ? string.Empty : string.Join(separator, values);
    }

    public static bool IsNullOrEmpty(this string text)
    {
        return string.IsNullOrEmpty(text);
    }

    public static bool IsNullOrWhitespace(this string text)
    {
        return text == null || text.Trim().Length == 0;
    }
}
