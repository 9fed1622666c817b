using System;

namespace GalroRa.Modbus
{
    /// <summary>
    /// A reply that is an exception reply, fails its CRC or does not match the request.
    /// </summary>
    public class ModbusProtocolException : Exception
    {
        public ModbusProtocolException(string message) : base(message)
        {
        }
    }
}
