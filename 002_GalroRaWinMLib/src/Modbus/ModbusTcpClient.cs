using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace GalroRa.Modbus
{
    /// <summary>
    /// Modbus TCP master: each request is an MBAP header (transaction id, protocol 0, length,
    /// unit id) and the PDU.
    /// </summary>
    public class ModbusTcpClient : IModbusClient
    {
        private readonly byte Rtu;
        private readonly int Port;
        private TcpClient Client;
        private NetworkStream Stream;
        private ushort TransactionId;

        public ModbusTcpClient(byte rtu, string ip, int port)
        {
            Rtu = rtu;
            DevAddr = ip;
            Port = port;
        }

        public string DevAddr { get; }

        public int ConnectTimeout { get; set; } = 5000;

        public int ReadTimeout { get; set; } = 1000;

        public byte[] LastRequest { get; private set; }

        public byte[] LastReply { get; private set; }

        public bool Connected
        {
            get { return Client != null && Client.Connected; }
        }

        public void Connect()
        {
            Disconnect();
            TcpClient client = new TcpClient();
            try
            {
                IAsyncResult result = client.BeginConnect(DevAddr, Port, null, null);
                if (!result.AsyncWaitHandle.WaitOne(ConnectTimeout))
                {
                    throw new TimeoutException(string.Format("Cannot connect to {0}:{1} in {2} ms.", DevAddr, Port, ConnectTimeout));
                }
                client.EndConnect(result);
            }
            catch
            {
                client.Close();
                throw;
            }
            Client = client;
            Stream = client.GetStream();
        }

        public void Disconnect()
        {
            Client?.Close();
            Client = null;
            Stream = null;
        }

        public void Dispose()
        {
            Disconnect();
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

        /// <summary>
        /// Sends the PDU behind an MBAP header and returns the reply's PDU.
        /// </summary>
        private byte[] Transact(byte[] pdu, bool logEnable)
        {
            if (Stream == null)
            {
                throw new InvalidOperationException("Not connected to " + DevAddr + ".");
            }
            TransactionId++;
            byte[] request = new byte[7 + pdu.Length];
            request[0] = (byte)(TransactionId >> 8);
            request[1] = (byte)TransactionId;
            request[4] = (byte)((pdu.Length + 1) >> 8);
            request[5] = (byte)(pdu.Length + 1);
            request[6] = Rtu;
            Array.Copy(pdu, 0, request, 7, pdu.Length);
            LastRequest = request;
            LastReply = null;

            // A late reply to an earlier request is dropped.
            for (int stale = Client.Available; stale > 0; stale = Client.Available)
            {
                Stream.Read(new byte[stale], 0, stale);
            }
            Stream.Write(request, 0, request.Length);
            if (logEnable)
            {
                Trace.WriteLine("Modbus TCP request: " + BitConverter.ToString(request));
            }

            byte[] reply = new byte[7 + 256];
            int length = 0;
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                Receive(reply, ref length, 7, watch);
                int pduLength = ((reply[4] << 8) | reply[5]) - 1;
                if (pduLength < 2 || pduLength > 256)
                {
                    throw new ModbusProtocolException("Reply MBAP length " + (pduLength + 1) + " is out of range.");
                }
                Receive(reply, ref length, 7 + pduLength, watch);
            }
            finally
            {
                Array.Resize(ref reply, length);
                LastReply = reply;
                if (logEnable)
                {
                    Trace.WriteLine("Modbus TCP reply: " + BitConverter.ToString(reply));
                }
            }

            if (reply[0] != request[0] || reply[1] != request[1] || reply[2] != 0 || reply[3] != 0 || reply[6] != Rtu)
            {
                throw new ModbusProtocolException("Reply MBAP header does not match the request.");
            }
            byte[] replyPdu = new byte[length - 7];
            Array.Copy(reply, 7, replyPdu, 0, replyPdu.Length);
            if (replyPdu.Length != ModbusPdu.ReplyLength(replyPdu[0], replyPdu[1]))
            {
                throw new ModbusProtocolException("Reply length does not match its function code.");
            }
            return replyPdu;
        }

        /// <summary>
        /// Reads until buffer holds total bytes, within ReadTimeout of the request.
        /// </summary>
        private void Receive(byte[] buffer, ref int length, int total, Stopwatch watch)
        {
            while (length < total)
            {
                long remaining = ReadTimeout - watch.ElapsedMilliseconds;
                if (remaining <= 0 || !Client.Client.Poll((int)remaining * 1000, SelectMode.SelectRead))
                {
                    throw new TimeoutException(string.Format("No complete reply from {0} in {1} ms.", DevAddr, ReadTimeout));
                }
                int read = Stream.Read(buffer, length, total - length);
                if (read == 0)
                {
                    Disconnect();
                    throw new IOException("The connection was closed by " + DevAddr + ".");
                }
                length += read;
            }
        }
    }
}
