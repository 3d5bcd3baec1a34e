/*
 * The thread-safe queue the driver keeps its pending commands and received responses in, oldest
 * first. Messages are matched by the opcode and socket they wait on and by their creation time;
 * SL_OPCODE_UNKOWN and socket 255 match anything, on either side.
 */
using System;
using System.Collections;
using System.Threading;
using Microsoft.SPOT.Hardware;

namespace Networking
{
    internal class SafeMessageList
    {
        readonly ArrayList messages = new ArrayList();

        public int Count
        {
            get { lock (messages) return messages.Count; }
        }

        /// <summary>
        /// True when the queue could not be entered for five seconds.
        /// </summary>
        public bool IsDeadLocked
        {
            get
            {
                if (!Monitor.TryEnter(messages, 5000)) return true;
                Monitor.Exit(messages);
                return false;
            }
        }

        public void Add(IMessagePacket message)
        {
            lock (messages) messages.Add(message);
        }

        public void Remove(IMessagePacket message)
        {
            lock (messages) messages.Remove(message);
        }

        public void Clear()
        {
            lock (messages) messages.Clear();
        }

        public bool Any(Opcodes opcode, byte socket, long createdSinceTicks = 0)
        {
            return NextWhere(opcode, socket, createdSinceTicks) != null;
        }

        /// <summary>
        /// The oldest message waiting on the opcode and socket and created at or after the given
        /// uptime ticks.
        /// </summary>
        public IMessagePacket NextWhere(Opcodes opcode, byte socket, long createdSinceTicks = 0)
        {
            lock (messages)
                foreach (IMessagePacket m in messages)
                    if ((opcode == Opcodes.SL_OPCODE_UNKOWN || m.WaitOpcode == Opcodes.SL_OPCODE_UNKOWN || m.WaitOpcode == opcode)
                        && (socket == 255 || m.WaitSocket == 255 || m.WaitSocket == socket)
                        && m.CreateTime.Ticks >= createdSinceTicks)
                        return m;
            return null;
        }

        /// <summary>
        /// The oldest message whose ResponseReturned flag equals the one given.
        /// </summary>
        public IMessagePacket Next(bool responseReturned)
        {
            lock (messages)
                foreach (IMessagePacket m in messages)
                    if (m.ResponseReturned == responseReturned)
                        return m;
            return null;
        }

        /// <summary>
        /// Drops the given number of oldest messages.
        /// </summary>
        public void RemoveLast(int count)
        {
            lock (messages) messages.RemoveRange(0, Math.Min(count, messages.Count));
        }

        public void RemoveOlderThan(TimeSpan age)
        {
            var oldest = PowerState.Uptime - age;
            lock (messages)
                for (int i = messages.Count - 1; i >= 0; i--)
                    if (((IMessagePacket)messages[i]).CreateTime < oldest)
                        messages.RemoveAt(i);
        }
    }
}
