/*
 * A module message: its bytes, opcode, creation time, reply state, and the opcode and socket a
 * reply is awaited on.
 */
using System;

public interface IMessagePacket
{
    byte[] Content { get; set; }
    Networking.Opcodes WaitOpcode { get; }
    TimeSpan CreateTime { get; set; }
    bool ResponseReturned { get; set; }
    Networking.Opcodes Opcode { get;  set; }
    byte WaitSocket { get; }
}
