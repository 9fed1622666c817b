/*
 * Connects over TCP with a bounded wait, then for each PDU builds an MBAP header with a new
 * transaction id and sends it. The reply is read in two steps, the 7-byte header first and then as
 * many PDU bytes as the header announces, all within one ReadTimeout. The echoed header is then
 * checked against the request. An I/O failure drops the connection, so Connected turns false and
 * the caller must call Connect again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace GalroRa.Modbus
{
    /// <summary>
    /// Modbus TCP master: each request is an MBAP header (transaction id, protocol 0, length,
    /// unit id) and the PDU. A peer that closes the connection gives IOException and Connected false.
    /// </summary>
    public class ModbusTcpClient : IModbusClient
    {
        private readonly byte Rtu;
        private readonly int Port;
        private TcpClient Client;
        /// <summary>
        /// Incremented before each request, so the first id is 1; as a ushort it wraps from 65535
        /// to 0.
        /// </summary>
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

        public bool Connected => Client != null && Client.Connected;

        public void Connect()
        {
            // Any earlier connection is closed first, so a reconnect replaces it.
            Disconnect();
            TcpClient client = new TcpClient();
            IAsyncResult result = client.BeginConnect(DevAddr, Port, null, null);
            // Bounds the connect by ConnectTimeout. On timeout the pending client is closed and
            // Client stays null.
            if (!result.AsyncWaitHandle.WaitOne(ConnectTimeout))
            {
                client.Close();
                throw new TimeoutException(string.Format("Cannot connect to {0}:{1} in {2} ms.", DevAddr, Port, ConnectTimeout));
            }
            // EndConnect throws if the connect failed, for example when it is refused, so Client
            // is only set on success.
            client.EndConnect(result);
            Client = client;
        }

        public void Disconnect()
        {
            Client?.Close();
            Client = null;
        }

        public void Dispose() => Disconnect();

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

        private byte[] Transact(byte[] pdu, bool logEnable)
        {
            if (Client == null)
            {
                throw new InvalidOperationException("Not connected to " + DevAddr + ".");
            }
            TransactionId++;
            byte[] request = new byte[7 + pdu.Length];
            request[0] = (byte)(TransactionId >> 8);
            request[1] = (byte)TransactionId;
            // Bytes 2-3 (protocol id) and byte 4 (high byte of the length) stay zero from the new
            // array. The length counts the unit id plus the PDU. For example, a 5-byte read PDU
            // gives a length of 6.
            request[5] = (byte)(pdu.Length + 1);
            request[6] = Rtu;
            pdu.CopyTo(request, 7);
            LastRequest = request;
            LastReply = null;

            NetworkStream stream = Client.GetStream();
            byte[] reply = new byte[7 + 256];
            int length = 0;
            try
            {
                // A late reply to an earlier request is dropped.
                for (int stale = Client.Available; stale > 0; stale = Client.Available)
                {
                    // Drains bytes already waiting, so they are not read as this reply's header.
                    stream.Read(new byte[stale], 0, stale);
                }
                stream.Write(request, 0, request.Length);
                if (logEnable)
                {
                    Trace.WriteLine("Modbus TCP request: " + BitConverter.ToString(request));
                }
                Stopwatch watch = Stopwatch.StartNew();
                // The first 7 bytes are the MBAP header, including the unit id.
                Receive(stream, reply, ref length, 7, watch);
                // The header length minus the unit id byte gives the PDU length. It must be at
                // least 2 (function plus one byte) and at most 256, which is what the 7 + 256
                // buffer holds.
                int pduLength = ((reply[4] << 8) | reply[5]) - 1;
                if (pduLength < 2 || pduLength > 256)
                {
                    throw new ModbusProtocolException("Reply MBAP length is out of range.");
                }
                // The same stopwatch is used for both reads, so ReadTimeout covers the whole
                // reply, not each part.
                Receive(stream, reply, ref length, 7 + pduLength, watch);
            }
            catch (IOException)
            {
                // Only I/O errors close the connection; timeouts and protocol errors leave it
                // open.
                Disconnect();
                throw;
            }
            finally
            {
                // LastReply keeps whatever arrived, even when the exchange failed.
                Array.Resize(ref reply, length);
                LastReply = reply;
                if (logEnable)
                {
                    Trace.WriteLine("Modbus TCP reply: " + BitConverter.ToString(reply));
                }
            }

            // The reply must echo the transaction id, carry protocol id 0 and come from the same
            // unit id.
            if (reply[0] != request[0] || reply[1] != request[1] || reply[2] != 0 || reply[3] != 0 || reply[6] != Rtu)
            {
                throw new ModbusProtocolException("Reply MBAP header does not answer the request.");
            }
            byte[] replyPdu = new byte[length - 7];
            Array.Copy(reply, 7, replyPdu, 0, replyPdu.Length);
            return replyPdu;
        }

        private void Receive(NetworkStream stream, byte[] buffer, ref int length, int total, Stopwatch watch)
        {
            while (length < total)
            {
                long remaining = ReadTimeout - watch.ElapsedMilliseconds;
                // Poll takes microseconds, so 250 ms left becomes 250000.
                if (remaining <= 0 || !Client.Client.Poll((int)remaining * 1000, SelectMode.SelectRead))
                {
                    throw new TimeoutException(string.Format("No complete reply from {0} in {1} ms.", DevAddr, ReadTimeout));
                }
                int read = stream.Read(buffer, length, total - length);
                // A read of zero bytes after Poll reported the socket readable means the peer
                // closed the connection.
                if (read == 0)
                {
                    throw new IOException("The connection was closed by " + DevAddr + ".");
                }
                length += read;
            }
        }
    }
}
