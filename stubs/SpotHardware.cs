/*
 * Stand-ins for the NETMF Microsoft.SPOT.Hardware parts the code calls: the board's pins, its
 * uptime clock and the array helpers. An output pin keeps its level and tells the parts wired to
 * it (the CC3100 stand-in watches its hibernate and reset pins) when it is written. As on the
 * board, a pin stays reserved from the port's creation until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Microsoft.SPOT.Hardware
{
    public static class Cpu
    {
        public enum Pin
        {
            GPIO_NONE = -1,
        }
    }

    public class OutputPort : IDisposable
    {
        /// <summary>Raised with the pin and its new level whenever an output pin is written.</summary>
        public static event Action<Cpu.Pin, bool> PinWritten;

        static readonly HashSet<Cpu.Pin> reserved = new HashSet<Cpu.Pin>();
        readonly Cpu.Pin pin;
        bool level;

        public OutputPort(Cpu.Pin portId, bool initialState)
        {
            lock (reserved)
                if (!reserved.Add(portId)) throw new InvalidOperationException("Pin " + (int)portId + " is already reserved");
            pin = portId;
            Write(initialState);
        }

        public bool Read()
        {
            return level;
        }

        public void Write(bool state)
        {
            level = state;
            var written = PinWritten;
            if (written != null) written(pin, state);
        }

        public void Dispose()
        {
            lock (reserved) reserved.Remove(pin);
        }
    }

    public static class PowerState
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>Time since the board started.</summary>
        public static TimeSpan Uptime
        {
            get { return clock.Elapsed; }
        }
    }

    public static class Utility
    {
        public static byte[] ExtractRangeFromArray(byte[] data, int offset, int count)
        {
            var range = new byte[count];
            Array.Copy(data, offset, range, 0, count);
            return range;
        }

        public static byte[] CombineArrays(byte[] src1, byte[] src2)
        {
            var combined = new byte[src1.Length + src2.Length];
            src1.CopyTo(combined, 0);
            src2.CopyTo(combined, src1.Length);
            return combined;
        }

        /// <summary>Reads size bytes from pos as an unsigned number, low-order byte first.</summary>
        public static uint ExtractValueFromArray(byte[] data, int pos, int size)
        {
            uint value = 0;
            for (int i = size - 1; i >= 0; i--)
                value = (value << 8) | data[pos + i];
            return value;
        }
    }
}
