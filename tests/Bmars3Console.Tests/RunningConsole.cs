using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bmars3Console.BMARS3;
using GalroRa.WinMLib;
using Xunit;

namespace Bmars3Console.Tests
{
    /// <summary>
    /// The console as Program.Main joins it, on the device stand-in (main board over Modbus TCP
    /// unless the options say otherwise), with FormMain shown; Dispose stops the pollers and
    /// closes the window. Also reaches FormMain's private members for the tests.
    /// </summary>
    internal sealed class RunningConsole : IDisposable
    {
        public DeviceStandIn Devices { get; }
        public FormMain Form { get; }
        private bool DevicesStopped;

        public RunningConsole(string values, Action<Options> change = null)
        {
            Devices = new DeviceStandIn(values);
            TestProgram.Setup(o =>
            {
                o.SerialPortName = Devices.CellsPort;
                o.DeviceSerialPort = Devices.BoardPort;
                o.HostComputer = Configuration.HostHardware.PiPc;
                o.MonitorType = Configuration.MonitorHardware.OneEighty;
                o.CellsCount = 2;
                change?.Invoke(o);
            });
            Form = Build(new MainBoard { TcpPort = Devices.TcpPort });
            Form.Show();
        }

        /// <summary>
        /// FormMain and Program's parts, not shown and not polling.
        /// </summary>
        public static FormMain Build(MainBoard board = null)
        {
            BatteryTestWorking.workingFile = Path.Combine(TestProgram.Dir, "working.000");
            TestProgram.Set(nameof(Program.MainBoardDevice), board ?? new MainBoard());
            TestProgram.Set(nameof(Program.CellsScannerDevice), new CellsScanner());
            TestProgram.Set(nameof(Program.TestWork), new BatteryTestWorking());
            TestProgram.Set(nameof(Program.FirmwareUpgradeTask), new CellFirmwareUpgradeTask());
            return new FormMain();
        }

        /// <summary>
        /// Runs the window's message loop until the condition holds (or fails the test).
        /// </summary>
        public static void WaitFor(Func<bool> condition, int timeoutMs = 30000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "Timed out waiting.");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static void Run(int ms)
        {
            Stopwatch watch = Stopwatch.StartNew();
            WaitFor(() => watch.ElapsedMilliseconds >= ms);
        }

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        public static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        public T Get<T>(string field) => Get<T>(Form, field);

        public string Text(string label) => Get<Control>(label).Text;

        /// <summary>
        /// Clicks the control and returns the text of the message box it opens, closing it.
        /// </summary>
        public static string ClickForMessage(Control control)
        {
            string text = null;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    FormMessage message = Application.OpenForms.OfType<FormMessage>().FirstOrDefault();
                    if (message != null)
                    {
                        text = message.Controls.OfType<Label>().Single().Text;
                        message.Close();
                    }
                };
                timer.Start();
                Call(control, "OnClick", EventArgs.Empty);
            }
            return text;
        }

        public void Dispose()
        {
            // The pollers raise their events while the window's loop runs, so that loop goes on
            // until they have stopped.
            Task stop = Task.Run(() =>
            {
                Program.MainBoardDevice.StopPolling();
                Program.CellsScannerDevice.StopPolling();
                Program.FirmwareUpgradeTask.StopTask();
            });
            WaitFor(() => stop.IsCompleted, 60000);
            Set(Form, "WarnUserBeforeExit", false);
            Form.Close();
            Form.Dispose();
            StopDevices();
        }

        public void StopDevices()
        {
            if (!DevicesStopped)
            {
                DevicesStopped = true;
                Devices.Dispose();
            }
        }
    }
}
