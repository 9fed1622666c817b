using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace GalroRa.Modbus
{
    /// <summary>
    /// Modbus RTU master over the caller's serial port. Dispose leaves the port open; Disconnect
    /// closes it. A closed port's InvalidOperationException passes through as it is; a port whose
    /// line has gone is closed and reported the same way.
    /// </summary>
    public class ModbusRtuClient : IModbusClient
    {
        private readonly SerialPort Port;

        public ModbusRtuClient(SerialPort port, byte rtu)
        {
            Port = port;
            Rtu = rtu;
        }

        public byte Rtu { get; set; }

        // Milliseconds from sending a request to the end of its reply.
        public int ReadTimeout { get; set; } = 1000;

        public BytesWriteMode BytesWriteMode { get; set; }

        public int InterCharacterDelay { get; set; }

        // False: WriteBatchRegister sends one function-6 request per register.
        public bool BatchWriteSupport { get; set; } = true;

        public byte[] LastRequest { get; private set; }

        public byte[] LastReply { get; private set; }

        public bool Connected => Port.IsOpen;

        public void Connect()
        {
            if (!Port.IsOpen)
            {
                Port.Open();
            }
        }

        public void Disconnect() => Port.Close();

        public void Dispose()
        {
        }

        public List<int> ReadBatchRegisters(int register, int count, bool logEnable)
        {
            byte[] request = ModbusPdu.ReadRequest(register, count);
            return ModbusPdu.CheckReply(request, Transact(request, logEnable));
        }

        public void WriteRegister(int register, int value, bool logEnable)
        {
            byte[] request = ModbusPdu.WriteRequest(register, value);
            ModbusPdu.CheckReply(request, Transact(request, logEnable));
        }

        public void WriteBatchRegister(int startRegister, List<int> values, bool logEnable)
        {
            byte[] request = ModbusPdu.WriteBatchRequest(startRegister, values);
            if (BatchWriteSupport)
            {
                ModbusPdu.CheckReply(request, Transact(request, logEnable));
                return;
            }
            for (int i = 0; i < values.Count; i++)
            {
                WriteRegister(startRegister + i, values[i], logEnable);
            }
        }

        private byte[] Transact(byte[] pdu, bool logEnable)
        {
            byte[] request = new byte[pdu.Length + 3];
            request[0] = Rtu;
            pdu.CopyTo(request, 1);
            AppendCrc(request);
            LastRequest = request;
            LastReply = null;

            // A port whose line has gone (a device unplugged) fails with an I/O error here. It is
            // closed, so the caller meets it as a closed port, as on Windows, where such a port
            // reports itself closed.
            try
            {
                Port.DiscardInBuffer();
            }
            catch (IOException)
            {
                Port.Close();
                throw new InvalidOperationException("The port's line has gone: the port is closed.");
            }
            if (BytesWriteMode == BytesWriteMode.AllAtOnce)
            {
                Port.Write(request, 0, request.Length);
            }
            for (int i = 0; BytesWriteMode != BytesWriteMode.AllAtOnce && i < request.Length; i++)
            {
                if (i > 0 && BytesWriteMode == BytesWriteMode.OneByOne_InterCharacterDelay)
                {
                    Thread.Sleep(InterCharacterDelay);
                }
                Port.Write(request, i, 1);
            }
            if (logEnable)
            {
                Trace.WriteLine("Modbus RTU request: " + BitConverter.ToString(request));
            }

            // Unit, function and byte count come first; an exception reply is 5 bytes in all.
            byte[] reply = new byte[260];
            int length = 0, expected = 3;
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                while (length < expected)
                {
                    if (Port.BytesToRead > 0)
                    {
                        length += Port.Read(reply, length, expected - length);
                        expected = length < 3 ? 3 : ModbusPdu.ReplyLength(reply[1], reply[2]) + 3;
                    }
                    else if (watch.ElapsedMilliseconds < ReadTimeout)
                    {
                        Thread.Sleep(1);
                    }
                    else
                    {
                        throw new TimeoutException(string.Format("No complete reply from RTU {0} in {1} ms.", Rtu, ReadTimeout));
                    }
                }
            }
            finally
            {
                Array.Resize(ref reply, length);
                LastReply = reply;
                if (logEnable)
                {
                    Trace.WriteLine("Modbus RTU reply: " + BitConverter.ToString(reply));
                }
            }

            ushort crc = ModbusPdu.Crc16(reply, length - 2);
            if (reply[length - 2] != (byte)crc || reply[length - 1] != (byte)(crc >> 8))
            {
                throw new ModbusProtocolException("Reply CRC error.");
            }
            if (reply[0] != Rtu)
            {
                throw new ModbusProtocolException(string.Format("Reply from RTU {0} instead of {1}.", reply[0], Rtu));
            }
            byte[] replyPdu = new byte[length - 3];
            Array.Copy(reply, 1, replyPdu, 0, replyPdu.Length);
            return replyPdu;
        }

        // The CRC-16 of all bytes but the last two goes into the last two, low byte first.
        private static void AppendCrc(byte[] frame)
        {
            ushort crc = ModbusPdu.Crc16(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
        }
    }
}
