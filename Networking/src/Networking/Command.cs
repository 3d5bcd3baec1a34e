/*
 * Flattens a mixed argument list into one byte payload, appending each item in the order given.
 */
using System.Text;

namespace Networking
{
    static class Command
    {
        internal static byte[] PayloadBuilder(params object[] arguments)
        {
            var bytes = new ListOfByte();
            foreach (var item in arguments)
            {
                // Byte arrays and single bytes are copied as they are, and strings as UTF-8.
                // Integers go through Blitter with its default flag, which puts the low-order byte
                // first. Items of any other type, including null, match no branch and are skipped.
                if (item is byte[])
                    bytes.AddRange(item as byte[]);
                else if (item is uint)
                    bytes.AddRange(Blitter.ToBytes((uint) item));
                else if (item is string)
                    bytes.AddRange(Encoding.UTF8.GetBytes(item as string));
                else if (item is ushort)
                    bytes.AddRange(Blitter.ToBytes((ushort) item));
                else if (item is int)
                    bytes.AddRange(Blitter.ToBytes((int) item));
                else if (item is short)
                    bytes.AddRange(Blitter.ToBytes((short) item));
                else if (item is ulong)
                    bytes.AddRange(Blitter.ToBytes((ulong) item));
                else if (item is byte)
                    bytes.Add((byte) item);
            }
            return bytes;
        }

    }
}
