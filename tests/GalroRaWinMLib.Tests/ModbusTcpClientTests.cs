/*
 * Tests ModbusTcpClient against a loopback TcpListener standing in for the device. Each test gets
 * a new instance: the constructor connects the client as unit 1 and accepts the device side, and
 * Dispose closes both and stops the listener. Serve reads the 12-byte request and answers with a
 * canned frame: transaction id, protocol 0, a length counting the unit byte and PDU, then the unit
 * and PDU.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Net;
using System.Net.Sockets;
using GalroRa.Modbus;
using Xunit;
using static GalroRaWinMLib.Tests.ModbusPeer;

namespace GalroRaWinMLib.Tests
{
    public sealed class ModbusTcpClientTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which the constructor then reads back for the
        /// client.
        /// </summary>
        private readonly TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly ModbusTcpClient Client;
        private readonly TcpClient Device;

        public ModbusTcpClientTests()
        {
            Listener.Start();
            // The 300 ms read timeout keeps the silence case short.
            Client = new ModbusTcpClient(1, "127.0.0.1", ((IPEndPoint)Listener.LocalEndpoint).Port) { ConnectTimeout = 1000, ReadTimeout = 300 };
            Client.Connect();
            // Connect completes against the listener's backlog, so this accept finds the waiting
            // connection.
            Device = Listener.AcceptTcpClient();
        }

        public void Dispose()
        {
            Client.Dispose();
            Device.Close();
            Listener.Stop();
        }

        [Fact]
        public async Task ReadsInputAndHoldingRegistersAndWritesCoil()
        {
            // The request carries transaction id 1 and length 6. Register 30004 goes out as
            // function 4 at address 3.
            var device = Serve(Device.GetStream(), 12, "00 01 00 00 00 07 01 04 04 07 BC 07 AE");
            Assert.Equal(new List<int> { 1980, 1966 }, Client.ReadBatchRegisters(30004, 2, false));
            Assert.Equal(Hex("00 01 00 00 00 06 01 04 00 03 00 02"), await device);

            // The transaction id goes up by one per request, to 2 here and 3 next. Register 40001
            // goes out as function 3 at address 0.
            device = Serve(Device.GetStream(), 12, "00 02 00 00 00 05 01 03 02 00 2A");
            Assert.Equal(new List<int> { 42 }, Client.ReadBatchRegisters(40001, 1, true));
            Assert.Equal(Hex("00 02 00 00 00 06 01 03 00 00 00 01"), await device);

            // Coil 3 goes out as function 5 at address 2, with value 00 00 for off, and the device
            // echoes it.
            device = Serve(Device.GetStream(), 12, "00 03 00 00 00 06 01 05 00 02 00 00");
            Client.WriteRegister(3, 0, false);
            Assert.Equal(Hex("00 03 00 00 00 06 01 05 00 02 00 00"), await device);
        }

        [Fact]
        public void ExceptionReplySilenceAndPeerCloseThrow()
        {
            // Function 0x84 is function 4 with its high bit set, 02 is the exception code, and the
            // length of 3 covers the unit, function and code.
            Serve(Device.GetStream(), 12, "00 01 00 00 00 03 01 84 02");
            Assert.Contains("code 2", Assert.Throws<ModbusProtocolException>(() => Client.ReadBatchRegisters(30004, 2, false)).Message);

            Assert.Throws<TimeoutException>(() => Client.ReadBatchRegisters(30004, 2, false));

            // Closing the device's sending side gives the client end of stream. The read then
            // throws IOException and the client reports itself disconnected.
            Device.Client.Shutdown(SocketShutdown.Send);
            Assert.Throws<IOException>(() => Client.ReadBatchRegisters(30004, 2, false));
            Assert.False(Client.Connected);
        }
    }
}
