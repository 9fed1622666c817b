/*
 * Tests ModbusRtuClient over one socat pty pair shared by all tests of the class. Each test starts
 * ModbusPeer.Serve on the device end, which reads a given number of request bytes and writes a
 * canned reply. The test then calls the client and compares both the parsed result and the raw
 * request frame. Frames are RTU: slave address 5, function code, data and a two-byte CRC. Further
 * cases cover exception replies, a CRC mismatch, silence, and what Dispose, Disconnect and a
 * vanished line do to the port.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalroRa.Modbus;
using Xunit;
using static GalroRaWinMLib.Tests.ModbusPeer;

namespace GalroRaWinMLib.Tests
{
    public class ModbusRtuClientTests : IClassFixture<PtyPair>
    {
        private readonly PtyPair Pty;
        private readonly ModbusRtuClient Client;

        public ModbusRtuClientTests(PtyPair pty)
        {
            Pty = pty;
            // Drops bytes left over from an earlier test on the shared pair, such as the request
            // the silence test sent unanswered, so Serve reads only this test's request.
            Pty.Device.DiscardInBuffer();
            // Address 5 matches the first byte of every frame below, and the 500 ms timeout keeps
            // the silence case short.
            Client = new ModbusRtuClient(pty.Client, 5) { ReadTimeout = 500, BytesWriteMode = BytesWriteMode.OneByOne_NoPause };
        }

        [Fact]
        public async Task ReadsHoldingAndInputRegistersAndWritesCoil()
        {
            var device = Serve(Pty.Device.BaseStream, 8, "05 03 06 00 43 08 34 00 FD D4 55");
            // Register 40009 goes out as function 3 at address 8, as the request frame shows. The
            // reply's byte count is 06, and its words 0x0043, 0x0834 = 2100 and 0x00FD = 253
            // become the list.
            Assert.Equal(new List<int> { 0x43, 2100, 253 }, Client.ReadBatchRegisters(40009, 3, true));
            Assert.Equal(Hex("05 03 00 08 00 03 85 8D"), await device);
            Assert.Equal(Hex("05 03 06 00 43 08 34 00 FD D4 55"), Client.LastReply);

            device = Serve(Pty.Device.BaseStream, 8, "05 04 04 07 BC 07 AE FD 58");
            // Register 30001 goes out as function 4 at address 0, and the words 0x07BC = 1980 and
            // 0x07AE = 1966 come back.
            Assert.Equal(new List<int> { 1980, 1966 }, Client.ReadBatchRegisters(30001, 2, false));
            Assert.Equal(Hex("05 04 00 00 00 02 70 4F"), await device);

            device = Serve(Pty.Device.BaseStream, 8, "05 05 00 00 FF 00 8D BE");
            // Coil 1 goes out as function 5 at address 0, with FF 00 for on. The device answers
            // with an echo of the request.
            Client.WriteRegister(1, 1, false);
            Assert.Equal(Hex("05 05 00 00 FF 00 8D BE"), await device);
        }

        [Fact]
        public async Task BatchWriteIsOneFunction16RequestAnsweredWithStartAndCount()
        {
            var device = Serve(Pty.Device.BaseStream, 13, "05 10 01 00 00 02 41 B0");
            // Register 40257 becomes start address 0x0100 = 256. The two values give count 2 and
            // byte count 04, followed by the values high byte first.
            Client.WriteBatchRegister(40257, new List<int> { 0x1234, 0xABCD }, false);
            Assert.Equal(Hex("05 10 01 00 00 02 04 12 34 AB CD 11 1C"), await device);
            // Bytes 2 to 5 hold the start and count, and the reply must repeat them exactly.
            Assert.Equal(new byte[] { 1, 0, 0, 2 }, new ArraySegment<byte>(Client.LastRequest, 2, 4));
            Assert.Equal(new byte[] { 1, 0, 0, 2 }, new ArraySegment<byte>(Client.LastReply, 2, 4));
        }

        [Fact]
        public void ExceptionReplyBadCrcAndSilenceThrow()
        {
            // Function 0x83 is function 3 with its high bit set, which marks an exception reply,
            // and 02 is its exception code.
            Serve(Pty.Device.BaseStream, 8, "05 83 02 81 30");
            Assert.Contains("code 2", Assert.Throws<ModbusProtocolException>(() => Client.ReadBatchRegisters(40009, 3, false)).Message);

            // This is the good reply from the first test with its last CRC byte changed from 55 to
            // 56.
            Serve(Pty.Device.BaseStream, 8, "05 03 06 00 43 08 34 00 FD D4 56");
            Assert.Contains("CRC", Assert.Throws<ModbusProtocolException>(() => Client.ReadBatchRegisters(40009, 3, false)).Message);

            // No Serve runs here, so nothing answers and the call throws once ReadTimeout passes.
            Assert.Throws<TimeoutException>(() => Client.ReadBatchRegisters(40009, 3, false));
        }

        [Fact]
        public void DisposeLeavesPortOpenAndClosedPortErrorPassesThrough()
        {
            // Dispose leaves the SerialPort it was given open, which the shared pair needs for
            // later tests.
            Client.Dispose();
            Assert.True(Pty.Client.IsOpen);

            // After Disconnect the read throws InvalidOperationException, and Connect reopens the
            // port so the following tests find it open.
            Client.Disconnect();
            Assert.Throws<InvalidOperationException>(() => Client.ReadBatchRegisters(40009, 3, false));
            Client.Connect();
            Assert.True(Client.Connected);
        }

        [Fact]
        public void LineThatGoesLeavesThePortClosed()
        {
            // Uses a pair with other link names so the class's shared pair is left alone.
            using (PtyPair pty = new PtyPair("/tmp/mbt-c", "/tmp/mbt-d"))
            {
                // Killing socat removes the other end of the line before the client ever reads.
                pty.Socat.Kill();
                pty.Socat.WaitForExit();

                Assert.Throws<InvalidOperationException>(() => new ModbusRtuClient(pty.Client, 5).ReadBatchRegisters(40009, 3, false));
                // After the failed read, the client's port is left closed.
                Assert.False(pty.Client.IsOpen);
            }
        }
    }
}
