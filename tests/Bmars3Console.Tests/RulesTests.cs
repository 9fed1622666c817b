/*
 * Checks the console's reading rules by calling its private handlers and pollers directly. It
 * covers board counts turned into current label text, cell warning bands turned into status icons,
 * monitor-to-RTU mapping on the cells line, the disk quota for value logs, and the PollingDevice
 * lifecycle. Each test first sets options through TestProgram.Setup, then builds FormMain or a
 * device without showing it. Private members are reached by name through RunningConsole's
 * reflection helpers, so those strings must match the console's member names exactly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Bmars3Console.BMARS3;
using Bmars3Console.Helpers;
using Xunit;

namespace Bmars3Console.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// The first count feeds the battery label and the second the charger label. Load is their
        /// sum, e.g. 5.2 + 20.4 = 25.6 A, and UNKNOWN once either is not a number. On IndustrialPC
        /// with E089_308B, counts 656 to 3276 read -50.0 to 50.0 A, and one count beyond either end
        /// gives Sensor Fault. On EmbededLinux, 100 counts gives Sensor Disconnected and 300 gives
        /// Sensor Fault.
        /// </summary>
        [Theory]
        [InlineData(Configuration.HostHardware.IndustrialPC, Configuration.TransType.Other, 100, 1900, 2000, "5.2 A", "20.4 A", "25.6 A")]
        [InlineData(Configuration.HostHardware.IndustrialPC, Configuration.TransType.E089_308B, 0, 655, 3276, "Sensor Fault", "50.0 A", "UNKNOWN")]
        [InlineData(Configuration.HostHardware.IndustrialPC, Configuration.TransType.E089_308B, 0, 656, 3277, "-50.0 A", "Sensor Fault", "UNKNOWN")]
        [InlineData(Configuration.HostHardware.EmbededLinux, Configuration.TransType.E089_308B, 0, 2000, 2100, "3.0 A", "18.2 A", "21.2 A")]
        [InlineData(Configuration.HostHardware.EmbededLinux, Configuration.TransType.E089_308B, 0, 100, 300, "Sensor Disconnected", "Sensor Fault", "UNKNOWN")]
        public void CurrentFormulaAndSensorFaultWindow(Configuration.HostHardware host, Configuration.TransType transducer, int zeroOffset, int counts1, int counts2,
            string battery, string charger, string load)
        {
            // Both zero offsets take the same value, so one row parameter covers the battery and
            // load channels.
            TestProgram.Setup(o => { o.HostComputer = host; o.TransducerType = transducer; o.BatteryCurrentZeroOffset = o.LoadCurrentZeroOffset = zeroOffset; });
            FormMain form = RunningConsole.Build();
            // Each reading is its own average here, rather than 3 s of them.
            foreach (SimpleAverageFilter filter in RunningConsole.Get<SimpleAverageFilter[]>(form, "AvgFilter"))
                filter.StopMode = SimpleAverageFilter.AvgStopMode.Number;

            // The handler is called with the main board device as sender, as a real read would
            // raise it, and the results land on the labels synchronously.
            RunningConsole.Call(form, "OnAIRead", Program.MainBoardDevice, new AIReadEventArgs(new List<int> { counts1, counts2 }));

            // The label names are listed in the same order as the expected texts: battery,
            // charger, load.
            Assert.Equal(new[] { battery, charger, load }, new[] { "lblBatteryCurrent", "lblChargerCurrent", "lblLoadCurrent" }.Select(l => RunningConsole.Get<Label>(form, l).Text));
        }

        /// <summary>
        /// Limits 2.0-2.4 V and 32-104 F (0-40 C); the warning bands are 5% of each range inside
        /// its limits: 0.02 V and 3.6 F.
        /// </summary>
        [Theory]
        [InlineData(2021, 25.0, 0)]
        [InlineData(2381, 25.0, 300)]
        [InlineData(2401, 25.0, 400)]
        [InlineData(2019, 25.0, 200)]
        [InlineData(1999, 25.0, 100)]
        [InlineData(2100, 38.1, 3)]
        [InlineData(2100, 40.1, 4)]
        [InlineData(2100, 1.9, 2)]
        [InlineData(2100, -0.5, 1)]
        [InlineData(2390, 40.1, 304)]
        public void WarningBandsAndStatusKeys(double millivolts, double celsius, int key)
        {
            // With a single cell, its status picture is StatusPic[0, 0].
            TestProgram.Setup(o => o.CellsCount = 1);
            FormMain form = RunningConsole.Build();
            // Both calls run before the scan result, so it has icons and a status picture to
            // update.
            RunningConsole.Call(form, "LoadStatusIcons");
            RunningConsole.Call(form, "InitStatusArray");

            // Cell index 0, with the voltage in millivolts and the temperature in Celsius.
            RunningConsole.Call(form, "OnCellScanResult", Program.CellsScannerDevice, new CellScanResultEventArgs(0, millivolts, celsius, DateTime.Now));

            Image shown = RunningConsole.Get<PictureBox[,]>(form, "StatusPic")[0, 0].Image;
            // Single finds the key whose image is the very object shown. The hundreds come from
            // voltage (100 below, 200 low warning, 300 high warning, 400 above) and the units from
            // temperature (1 to 4 likewise), so 2390 mV at 40.1 C gives 304. For example, 38.1 C
            // is 100.58 F, inside the 3.6 F band under 104 F, which gives 3.
            Assert.Equal(key, RunningConsole.Get<Dictionary<int, Image>>(form, "StatusIcons").Single(icon => icon.Value == shown).Key);
        }

        [Fact]
        public void FiveCellsMonitorsMapToRtusAndASilentFirstCellSkipsItsGroup()
        {
            // RTU 10, which the first cell of the second group maps to, is silent.
            using (DeviceStandIn devices = new DeviceStandIn(string.Concat(Enumerable.Range(1, 9).Select(rtu => $"cell {rtu} {2000 + rtu} {250 + rtu}\n"))))
            {
                // Ten cells make two groups of five, so RTUs 6 to 10 belong to the second group.
                TestProgram.Setup(o => { o.SerialPortName = devices.CellsPort; o.CellsCount = 10; o.DiagnosticsMode = true; });
                CellsScanner scanner = new CellsScanner { CellsCount = 10 };
                // Registered as Program's device, so code that reaches the scanner through Program
                // finds this one.
                TestProgram.Set(nameof(Program.CellsScannerDevice), scanner);
                ManualResetEventSlim scanned = new ManualResetEventSlim();
                scanner.AllCellsScan += (s, e) => scanned.Set();
                scanner.StartPolling();
                try
                {
                    // Up to 30 s for one full pass over all cells; false fails the test.
                    Assert.True(scanned.Wait(30000));
                }
                finally
                {
                    // Stopped in finally, so a timed-out wait does not leave the poller running
                    // into later tests.
                    scanner.StopPolling();
                }

                // Cells 1-5 are RTU 5-1; the ends of a group read 170 mV more.
                Assert.Equal(new double[] { 2175, 2004, 2003, 2002, 2171 }, scanner.CellsStatus.Take(5).Select(c => c.Voltage));
                Assert.Equal(new[] { 25.5, 25.4, 25.3, 25.2, 25.1 }, scanner.CellsStatus.Take(5).Select(c => c.Temperature));
                // Cells 6 to 10 are all marked failed, although RTUs 6 to 9 answer.
                Assert.All(scanner.CellsStatus.Skip(5), c => Assert.True(c.IsFailed));
                // Cell 6 itself was asked and got no answer.
                Assert.True(scanner.CellsStatus[5].FailedRequests > 0);
                // Cells 7 to 10 were never asked once cell 6 went silent.
                Assert.All(scanner.CellsStatus.Skip(6), c => Assert.Equal(0, c.PassedRequests + c.FailedRequests));
            }
        }

        [Fact]
        public void DiskQuotaDeletesTheOldestFilesBeforeANewHourlyFile()
        {
            // One GB is 1024 MB, so three 400 MB files (1200 MB) are over the quota.
            TestProgram.Setup(o => o.LogValuesMaxDiskSizeInGB = 1);
            string dir = Program.Cfg.Options.LogValuesDir;
            Directory.CreateDirectory(dir);
            Action<string> add = name =>
            {
                // 400 MB each, sparse; created in order.
                using (FileStream file = File.Create(Path.Combine(dir, name)))
                    file.SetLength(400L << 20);
                // The pause keeps creation times apart, so a, b and c are ordered oldest first.
                Thread.Sleep(20);
            };
            // Only single-letter names, which leaves out the hourly file that LogValuesToFile
            // creates.
            Func<string[]> others = () => Directory.GetFiles(dir).Select(Path.GetFileName).Where(f => f.Length == 1).OrderBy(f => f).ToArray();
            CellsScanner scanner = new CellsScanner();
            try
            {
                add("a");
                add("b");
                add("c");
                RunningConsole.Call(scanner, "LogValuesToFile");
                // Removing a alone brings the old files to 800 MB, under the quota, so b and c
                // stay.
                Assert.Equal(new[] { "b", "c" }, others());
                // Three files: b, c and the new hourly file.
                Assert.Equal(3, Directory.GetFiles(dir).Length);

                // Within the hour the file exists and nothing is deleted.
                add("d");
                // The second call in the same hour adds no file, so d survives although the total
                // is back over 1 GB.
                RunningConsole.Call(scanner, "LogValuesToFile");
                Assert.Equal(new[] { "b", "c", "d" }, others());
            }
            finally
            {
                // Removes the whole test directory, log directory included, even after a failed
                // assertion.
                Directory.Delete(TestProgram.Dir, true);
            }
        }

        /// <summary>
        /// A poller whose finish takes a while, as closing a slow line does.
        /// </summary>
        private sealed class SlowFinishPoller : PollingDevice
        {
            /// <summary>
            /// Incremented on the polling thread and read by the test thread.
            /// </summary>
            public int Polls;

            protected override void PollAndProcess()
            {
                Polls++;
                Thread.Sleep(10);
            }

            /// <summary>
            /// The 300 ms finish makes a stop followed at once by a start overlap the old loop's
            /// ending.
            /// </summary>
            protected override void OnPollFinish()
            {
                Thread.Sleep(300);
            }
        }

        /// <summary>
        /// Pause and resume are observed through IsPollingStarted. The start right after
        /// StopPolling must still lead to new polls despite the slow finish, and Dispose must end
        /// polling for good.
        /// </summary>
        [Fact]
        public void PollingGoesOnAfterPauseAndRestartAndStopsOnDispose()
        {
            SlowFinishPoller poller = new SlowFinishPoller();
            poller.StartPolling();
            poller.PausePolling();
            RunningConsole.WaitFor(() => !poller.IsPollingStarted, 5000);
            poller.ResumePolling();
            RunningConsole.WaitFor(() => poller.IsPollingStarted, 5000);

            poller.StopPolling();
            poller.StartPolling();
            // Snapshot taken before the wait, so only polls after the restart count.
            int polls = poller.Polls;
            RunningConsole.WaitFor(() => poller.Polls > polls, 5000);

            poller.Dispose();
            polls = poller.Polls;
            // 100 ms is about ten 10 ms polls, enough for a still-running loop to show up in the
            // count.
            Thread.Sleep(100);
            Assert.Equal(polls, poller.Polls);
            Assert.False(poller.IsPollingStarted);
        }
    }
}
