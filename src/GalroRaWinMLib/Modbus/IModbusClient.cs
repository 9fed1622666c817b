using System;
using System.Collections.Generic;

namespace GalroRa.Modbus
{
    /// <summary>
    /// A Modbus master. Registers are numbered as on the devices: 1-9999 coils, 10001-19999
    /// discrete inputs, 30001-39999 input registers, 40001 and up holding registers.
    /// LastRequest and LastReply hold whole frames (the reply as far as it came).
    /// </summary>
    public interface IModbusClient : IDisposable
    {
        bool Connected { get; }
        void Connect();
        void Disconnect();

        List<int> ReadBatchRegisters(int register, int count, bool logEnable);
        void WriteRegister(int register, int value, bool logEnable);

        byte[] LastRequest { get; }
        byte[] LastReply { get; }
    }

    /// <summary>
    /// How an RTU request is put on the line: in one write, or byte by byte (with or without
    /// InterCharacterDelay ms between bytes).
    /// </summary>
    public enum BytesWriteMode
    {
        AllAtOnce,
        OneByOne_NoPause,
        OneByOne_InterCharacterDelay
    }

    /// <summary>
    /// An exception reply, a bad CRC or a reply that does not match the request.
    /// </summary>
    public class ModbusProtocolException : Exception
    {
        public ModbusProtocolException(string message) : base(message)
        {
        }
    }
}
