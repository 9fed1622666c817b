/*
 * Turns device register numbers into a function code and a zero-based address, builds request PDUs
 * from them, and checks reply PDUs against the request that produced them. The transports add
 * their own framing (the RTU unit byte and CRC, or the TCP MBAP header) and strip it before
 * calling CheckReply. ReplyLength lets a reader know how many bytes to wait for, and Crc16 serves
 * the RTU framing.
 */
using System;
using System.Collections.Generic;

namespace GalroRa.Modbus
{
    /// <summary>
    /// Request PDUs (function code and data) from register numbers, and checks of reply PDUs.
    /// </summary>
    internal static class ModbusPdu
    {
        /// <summary>
        /// Indexed by exception code. Index 0 is unused, and codes above 6 get an empty name.
        /// </summary>
        private static readonly string[] ExceptionNames = { "", "Illegal function", "Illegal data address",
            "Illegal data value", "Server device failure", "Acknowledge", "Server device busy" };

        internal static byte[] ReadRequest(int register, int count)
        {
            int address = Address(register, false, out byte function);
            // Address and count are big-endian. For example, register 40010 with a count of 2
            // gives 03 00 09 00 02.
            return new byte[] { function, (byte)(address >> 8), (byte)address, (byte)(count >> 8), (byte)count };
        }

        internal static byte[] WriteRequest(int register, int value)
        {
            int address = Address(register, true, out byte function);
            // Under Modbus, a single-coil write (function 5) takes 0xFF00 for on and 0 for off, so
            // any nonzero value turns the coil on.
            value = function == 5 && value != 0 ? 0xFF00 : value;
            return new byte[] { function, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value };
        }

        internal static byte[] WriteBatchRequest(int register, List<int> values)
        {
            int address = HoldingAddress(register);
            // Function 16 header: start address, register count, then the data byte count.
            byte[] pdu = { 16, (byte)(address >> 8), (byte)address, (byte)(values.Count >> 8), (byte)values.Count, (byte)(2 * values.Count) };
            // Keeps the 6 header bytes and adds two zeroed bytes per value, which the loop fills
            // big-endian.
            Array.Resize(ref pdu, 6 + 2 * values.Count);
            for (int i = 0; i < values.Count; i++)
            {
                pdu[6 + 2 * i] = (byte)(values[i] >> 8);
                pdu[7 + 2 * i] = (byte)values[i];
            }
            return pdu;
        }

        /// <summary>
        /// The address of a holding register, the only kind a batch write takes.
        /// </summary>
        internal static int HoldingAddress(int register)
        {
            // The upper bound maps to address 65535, the top of the 16-bit address space.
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
            // An exception reply is the function code with its high bit set, followed by one
            // exception code byte.
            if ((function & 0x80) != 0)
            {
                return 2;
            }
            if (function < 1 || (function > 6 && function != 16))
            {
                throw new ModbusProtocolException("Unexpected function code in reply: " + function + ".");
            }
            // Reads carry function, byte count and data. Writes 5, 6 and 16 echo the function,
            // address and value or quantity, which is 5 bytes. For example, reading 2 holding
            // registers gives a byte count of 4 and a length of 6.
            return function <= 4 ? 2 + byteCount : 5;
        }

        /// <summary>
        /// Throws ModbusProtocolException for an exception reply or a reply that does not answer the
        /// request; returns the values of a read reply.
        /// </summary>
        internal static List<int> CheckReply(byte[] request, byte[] reply)
        {
            // For example, 0x83 answers a function 3 request.
            if (reply[0] == (request[0] | 0x80))
            {
                string name = reply[1] < ExceptionNames.Length ? ExceptionNames[reply[1]] : "";
                throw new ModbusProtocolException(string.Format("Modbus exception code {0}: {1}.", reply[1], name));
            }
            if (reply[0] != request[0])
            {
                throw new ModbusProtocolException(string.Format("Reply function code {0} does not answer function code {1}.", reply[0], request[0]));
            }
            int count = (request[3] << 8) | request[4];
            bool bits = request[0] <= 2;
            // Bits are packed 8 to a byte, rounded up, so 10 coils take 2 bytes; registers take 2
            // bytes each.
            int byteCount = bits ? (count + 7) / 8 : 2 * count;
            // The byte-count check only applies to reads. For writes, request bytes 3-4 hold the
            // value, not a count.
            if (reply.Length != ReplyLength(reply[0], reply[1]) || (request[0] <= 4 && reply[1] != byteCount))
            {
                throw new ModbusProtocolException("Reply length does not answer the request.");
            }
            List<int> values = new List<int>();
            // For writes the condition fails at once, so they return an empty list.
            for (int i = 0; request[0] <= 4 && i < count; i++)
            {
                // Bit i is bit i % 8 of data byte i / 8, least significant bit first. Registers
                // are big-endian.
                values.Add(bits ? (reply[2 + i / 8] >> (i % 8)) & 1 : (reply[2 + 2 * i] << 8) | reply[3 + 2 * i]);
            }
            return values;
        }

        internal static ushort Crc16(byte[] data, int length)
        {
            // The Modbus CRC-16: it starts at 0xFFFF and uses the reflected polynomial 0xA001,
            // shifting bits out least significant first.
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

        /// <summary>
        /// Address and function code of a register number.
        /// </summary>
        private static int Address(int register, bool write, out byte function)
        {
            // For example, register 5 becomes address 4, with function 1 to read or 5 to write.
            // Writes to 10001-19999 or 30001-39999, and any number outside the listed ranges, fall
            // through to HoldingAddress, which throws unless the number is a holding register.
            if (register >= 1 && register <= 9999)
            {
                function = (byte)(write ? 5 : 1);
                return register - 1;
            }
            if (!write && register >= 10001 && register <= 19999)
            {
                function = 2;
                return register - 10001;
            }
            if (!write && register >= 30001 && register <= 39999)
            {
                function = 4;
                return register - 30001;
            }
            function = (byte)(write ? 6 : 3);
            return HoldingAddress(register);
        }
    }
}
