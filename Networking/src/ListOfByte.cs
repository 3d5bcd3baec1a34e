/*
 * A growable byte buffer for building and reading packets; it converts to a plain byte array
 * wherever one is expected.
 */
using System;
using System.Collections.Generic;

public class ListOfByte : List<byte>
{
    public ListOfByte()
    {
    }

    public ListOfByte(int capacity) : base(capacity)
    {
    }

    /// <summary>
    /// The bytes from index to the end.
    /// </summary>
    public byte[] RawArray(int index)
    {
        return ToArray(index, Count - index);
    }

    /// <summary>
    /// Up to count bytes from index; a count past the end stops at the end.
    /// </summary>
    public byte[] ToArray(int index, int count)
    {
        return GetRange(index, Math.Min(count, Count - index)).ToArray();
    }

    public static implicit operator byte[](ListOfByte list)
    {
        return list.ToArray();
    }
}
