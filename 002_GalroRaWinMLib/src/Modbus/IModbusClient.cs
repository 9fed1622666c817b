using System;
using System.Collections.Generic;

namespace GalroRa.Modbus
{
    /// <summary>
    /// A Modbus master. Registers are numbered as on the devices: 1-9999 coils, 10001-19999
    /// discrete inputs, 30001-39999 input registers, 40001 and up holding registers.
    /// </summary>
    public interface IModbusClient : IDisposable
    {
        bool Connected { get; }

        void Connect();

        void Disconnect();

        List<int> ReadBatchRegisters(int register, int count, bool logEnable);

        void WriteRegister(int register, int value, bool logEnable);

        /// <summary>
        /// The whole frame of the last request and reply (the reply as far as it came).
        /// </summary>
        byte[] LastRequest { get; }

        byte[] LastReply { get; }
    }
}
