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
}
