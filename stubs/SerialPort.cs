/*
 * Stand-in for the NETMF System.IO.Ports serial port (Microsoft.SPOT.Hardware.SerialPort.dll): a
 * Stream over one of the board's UARTs that raises DataReceived when bytes come in. Off the device
 * the only thing wired to a UART is the CC3100 stand-in, on the port its settings name (COM2).
 */
using System.IO;
using Stubs;

namespace System.IO.Ports
{
    public enum Parity { None, Odd, Even, Mark, Space }

    public enum StopBits { None, One, Two, OnePointFive }

    public enum Handshake { None, XOnXOff, RequestToSend, RequestToSendXOnXOff }

    public enum SerialData { Chars = 1, Eof = 2 }

    public class SerialDataReceivedEventArgs : EventArgs
    {
        public SerialDataReceivedEventArgs(SerialData eventType)
        {
            EventType = eventType;
        }

        public SerialData EventType { get; private set; }
    }

    public delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);

    public class SerialPort : Stream
    {
        readonly Collections.Generic.Queue<byte> received = new Collections.Generic.Queue<byte>();
        Cc3100Chip device;

        /// <summary>
        /// This stub ignores parity, dataBits and stopBits and only keeps the name and baud rate,
        /// unlike the real port, which sets the UART's framing from them.
        /// </summary>
        public SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            PortName = portName;
            BaudRate = baudRate;
        }

        public string PortName { get; private set; }
        public int BaudRate { get; private set; }
        public Handshake Handshake { get; set; }
        public bool IsOpen { get; private set; }
        public event SerialDataReceivedEventHandler DataReceived;

        public void Open()
        {
            device = Cc3100Chip.Attach(PortName, this);
            IsOpen = true;
        }

        public override void Close()
        {
            IsOpen = false;
            base.Close();
        }

        public int BytesToRead
        {
            get { lock (received) return received.Count; }
        }

        public override int ReadByte()
        {
            lock (received) return received.Count > 0 ? received.Dequeue() : -1;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = 0;
            lock (received)
                while (n < count && received.Count > 0) buffer[offset + n++] = received.Dequeue();
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!IsOpen) throw new InvalidOperationException("The port is closed.");
            device.FromHost(buffer, offset, count);
        }

        /// <summary>Bytes sent by the device at the other end of the line.</summary>
        internal void FromDevice(byte[] data)
        {
            if (!IsOpen) return;
            lock (received)
                foreach (var b in data) received.Enqueue(b);
            var handler = DataReceived;
            if (handler != null) handler(this, new SerialDataReceivedEventArgs(SerialData.Chars));
        }

        public override bool CanRead { get { return IsOpen; } }
        public override bool CanWrite { get { return IsOpen; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
