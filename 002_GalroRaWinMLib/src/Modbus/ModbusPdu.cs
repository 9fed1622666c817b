using System;
using System.Collections.Generic;

namespace GalroRa.Modbus
{
    /// <summary>
    /// Builds request PDUs (function code and data) from register numbers and checks reply PDUs;
    /// shared by the RTU and TCP clients.
    /// </summary>
    internal static class ModbusPdu
    {
        private static readonly string[] ExceptionNames =
        {
            "", "Illegal function", "Illegal data address", "Illegal data value", "Server device failure",
            "Acknowledge", "Server device busy", "", "Memory parity error", "",
            "Gateway path unavailable", "Gateway target device failed to respond"
        };

        internal static byte[] ReadRequest(int register, int count)
        {
            int address;
            byte function = Function(register, false, out address);
            return new byte[] { function, (byte)(address >> 8), (byte)address, (byte)(count >> 8), (byte)count };
        }

        internal static byte[] WriteRequest(int register, int value)
        {
            int address;
            byte function = Function(register, true, out address);
            if (function == 5)
            {
                value = value != 0 ? 0xFF00 : 0x0000;
            }
            return new byte[] { function, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value };
        }

        internal static byte[] WriteBatchRequest(int register, List<int> values)
        {
            int address = HoldingAddress(register);
            byte[] pdu = new byte[6 + 2 * values.Count];
            pdu[0] = 16;
            pdu[1] = (byte)(address >> 8);
            pdu[2] = (byte)address;
            pdu[3] = (byte)(values.Count >> 8);
            pdu[4] = (byte)values.Count;
            pdu[5] = (byte)(2 * values.Count);
            for (int i = 0; i < values.Count; i++)
            {
                pdu[6 + 2 * i] = (byte)(values[i] >> 8);
                pdu[7 + 2 * i] = (byte)values[i];
            }
            return pdu;
        }

        /// <summary>
        /// The address of a holding register (the only kind a batch write takes).
        /// </summary>
        internal static int HoldingAddress(int register)
        {
            if (register < 40001 || register > 40001 + 65535)
            {
                throw new ArgumentOutOfRangeException(nameof(register), register, "Register number out of range for this operation.");
            }
            return register - 40001;
        }

        /// <summary>
        /// Length of a reply PDU from its first two bytes (function code, byte count).
        /// </summary>
        internal static int ReplyLength(byte function, byte byteCount)
        {
            if ((function & 0x80) != 0)
            {
                return 2;
            }
            if (function >= 1 && function <= 4)
            {
                return 2 + byteCount;
            }
            if (function == 5 || function == 6 || function == 16)
            {
                return 5;
            }
            throw new ModbusProtocolException("Unexpected function code in reply: " + function + ".");
        }

        /// <summary>
        /// Throws ModbusProtocolException for an exception reply or a reply that does not answer the
        /// request; returns the values of a read reply (null for a write).
        /// </summary>
        internal static List<int> CheckReply(byte[] request, byte[] reply)
        {
            if (reply[0] == (request[0] | 0x80))
            {
                int code = reply[1];
                string name = code < ExceptionNames.Length ? ExceptionNames[code] : "";
                throw new ModbusProtocolException(string.Format("Modbus exception code {0}: {1}.", code, name));
            }
            if (reply[0] != request[0])
            {
                throw new ModbusProtocolException(string.Format("Reply function code {0} does not match request function code {1}.", reply[0], request[0]));
            }
            if (request[0] > 4)
            {
                return null;
            }
            int count = (request[3] << 8) | request[4];
            bool bits = request[0] <= 2;
            int byteCount = bits ? (count + 7) / 8 : 2 * count;
            if (reply[1] != byteCount || reply.Length != 2 + byteCount)
            {
                throw new ModbusProtocolException(string.Format("Reply byte count {0} does not match the expected {1}.", reply[1], byteCount));
            }
            List<int> values = new List<int>(count);
            for (int i = 0; i < count; i++)
            {
                values.Add(bits ? (reply[2 + i / 8] >> (i % 8)) & 1 : (reply[2 + 2 * i] << 8) | reply[3 + 2 * i]);
            }
            return values;
        }

        internal static ushort Crc16(byte[] data, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
                }
            }
            return (ushort)crc;
        }

        private static byte Function(int register, bool write, out int address)
        {
            if (register >= 1 && register <= 9999)
            {
                address = register - 1;
                return (byte)(write ? 5 : 1);
            }
            if (!write && register >= 10001 && register <= 19999)
            {
                address = register - 10001;
                return 2;
            }
            if (!write && register >= 30001 && register <= 39999)
            {
                address = register - 30001;
                return 4;
            }
            address = HoldingAddress(register);
            return (byte)(write ? 6 : 3);
        }
    }
}
