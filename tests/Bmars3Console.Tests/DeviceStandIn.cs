/*
 * Starts the simulator script as a child process, passing all its paths and ports in environment
 * variables. It then blocks until the script's log shows both serial lines up. The same log file
 * in the state folder is what tests read to check what the devices received, while their values
 * come from a text file that WriteValues overwrites.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Bmars3Console.Tests
{
    /// <summary>
    /// Runs the device simulator (stubs/devices/start.sh) for one test with its own serial links,
    /// TCP port, state folder and values file; Dispose stops it.
    /// </summary>
    internal sealed class DeviceStandIn : IDisposable
    {
        /// <summary>
        /// Shared by all instances so that tests running in parallel in one process get distinct
        /// port names; Interlocked keeps the increment atomic.
        /// </summary>
        private static int Count;
        private readonly Process Script;

        public string CellsPort { get; }
        public string BoardPort { get; }
        public int TcpPort { get; }
        public string StateDir { get; }
        public string ValuesFile { get; }

        public string Log
        {
            // Gives an empty string until the script has written its log.
            get { return File.Exists(Path.Combine(StateDir, "devices.log")) ? File.ReadAllText(Path.Combine(StateDir, "devices.log")) : ""; }
        }

        public DeviceStandIn(string values)
        {
            // SerialPort.GetPortNames lists /dev/ttyUSB* names only.
            string id = Process.GetCurrentProcess().Id + "_" + Interlocked.Increment(ref Count);
            CellsPort = "/dev/ttyUSB9_" + id + "_cells";
            BoardPort = "/dev/ttyUSB9_" + id + "_board";
            StateDir = Path.Combine(Path.GetTempPath(), "bmars3-devices-" + Guid.NewGuid().ToString("N"));
            ValuesFile = Path.Combine(StateDir, "values.txt");
            Directory.CreateDirectory(StateDir);
            WriteValues(values);

            // Binding to port 0 makes the OS pick a free port, which is read and then released for
            // the script to use.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            TcpPort = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binary's folder until it reaches the folder that holds
            // stubs/devices/start.sh.
            while (!File.Exists(Path.Combine(dir, "stubs", "devices", "start.sh")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }

            ProcessStartInfo start = new ProcessStartInfo("sh", Path.Combine(dir, "stubs", "devices", "start.sh"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["DEVICES_VALUES"] = ValuesFile;
            start.EnvironmentVariables["DEVICES_STATE_DIR"] = StateDir;
            start.EnvironmentVariables["DEVICES_TCP_PORT"] = TcpPort.ToString();
            start.EnvironmentVariables["CELLS_TTY"] = CellsPort;
            start.EnvironmentVariables["BOARD_TTY"] = BoardPort;
            Script = Process.Start(start);
            // Both pipes are read asynchronously and the lines thrown away, so the script cannot
            // stall on a full output buffer.
            Script.OutputDataReceived += (s, e) => { };
            Script.ErrorDataReceived += (s, e) => { };
            Script.BeginOutputReadLine();
            Script.BeginErrorReadLine();

            Stopwatch watch = Stopwatch.StartNew();
            while (!(Log.Contains("cells line on") && Log.Contains("main-board line on")))
            {
                // After 10 s, or once the script has exited, the half-started simulator is torn
                // down before the constructor throws.
                if (watch.ElapsedMilliseconds > 10000 || Script.HasExited)
                {
                    Dispose();
                    throw new InvalidOperationException("The device simulator did not start.");
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The simulator reads the file again when it changes.
        /// </summary>
        public void WriteValues(string values)
        {
            File.WriteAllText(ValuesFile, values);
        }

        public void Dispose()
        {
            // SIGTERM lets start.sh stop socat and the simulator and remove the links.
            if (!Script.HasExited)
            {
                Process.Start("kill", "-TERM " + Script.Id).WaitForExit();
                // Waits at most 5 s for the script to exit before the state folder is deleted.
                Script.WaitForExit(5000);
            }
            Directory.Delete(StateDir, true);
        }
    }
}
