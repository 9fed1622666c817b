using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The peers the tests play answer in time only when no other test loads the machine meanwhile.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalroRaWinMLib.Tests
{
    /// <summary>
    /// A socat pty pair: the client's serial port on one end, the device the test plays on the other.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly string ClientEnd, DeviceEnd;
        internal readonly Process Socat;
        public readonly SerialPort Client, Device;

        public PtyPair() : this("/tmp/mbt-a", "/tmp/mbt-b")
        {
        }

        internal PtyPair(string clientEnd, string deviceEnd)
        {
            ClientEnd = clientEnd;
            DeviceEnd = deviceEnd;
            File.Delete(ClientEnd);
            File.Delete(DeviceEnd);
            Socat = Process.Start(new ProcessStartInfo("socat", $"pty,link={ClientEnd},raw,echo=0 pty,link={DeviceEnd},raw,echo=0") { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(ClientEnd) && File.Exists(DeviceEnd)); i++)
            {
                Thread.Sleep(50);
            }
            Client = new SerialPort(ClientEnd, 9600);
            Client.Open();
            Device = new SerialPort(DeviceEnd, 9600) { ReadTimeout = 3000 };
            Device.Open();
        }

        public void Dispose()
        {
            Client.Close();
            Device.Close();
            if (!Socat.HasExited)
            {
                Socat.Kill();
            }
            Socat.WaitForExit();
            File.Delete(ClientEnd);
            File.Delete(DeviceEnd);
        }
    }

    internal static class ModbusPeer
    {
        public static byte[] Hex(string hex)
        {
            return hex.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
        }

        /// <summary>
        /// Plays the device: reads a request of requestLength bytes, then sends the reply.
        /// </summary>
        public static Task<byte[]> Serve(Stream device, int requestLength, string reply)
        {
            return Task.Run(() =>
            {
                byte[] request = new byte[requestLength];
                for (int n = 0; n < requestLength; n += device.Read(request, n, requestLength - n))
                {
                }
                device.Write(Hex(reply), 0, Hex(reply).Length);
                return request;
            });
        }
    }
}
