/*
 * Drives a cell firmware upload from start to end. Upload wires the program's CellsScanner and
 * CellFirmwareUpgradeTask, writes the firmware bytes to a file, and lets the scanner open its
 * Modbus client. It then pauses polling and fills in the task's status for the chosen monitors.
 * The simulator saves what each monitor received as firmware-rtuN.bin in its state folder and logs
 * bootloader and bank steps, which the tests compare against.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Bmars3Console.BMARS3;
using Xunit;

namespace Bmars3Console.Tests
{
    public class FirmwareUpgradeTests
    {
        /// <summary>
        /// Uploads the file to the monitors through the program's scanner and
        /// upgrade task, as the upgrade window starts it; returns the final status and the stages
        /// reported for the first monitor.
        /// </summary>
        private static FirmwareUpgradeStatus Upload(DeviceStandIn devices, byte[] file, List<FirmwareUpgradeStatus.UpgradeStage> stages, params int[] rtus)
        {
            TestProgram.Setup(o => { o.SerialPortName = devices.CellsPort; o.MonitorType = Configuration.MonitorHardware.OneEighty; o.CellsCount = 2; });
            CellsScanner scanner = new CellsScanner { CellsCount = 2 };
            CellFirmwareUpgradeTask task = new CellFirmwareUpgradeTask();
            TestProgram.Set(nameof(Program.CellsScannerDevice), scanner);
            TestProgram.Set(nameof(Program.FirmwareUpgradeTask), task);
            // Records the first monitor's stage only when it differs from the last one recorded,
            // so repeated progress steps within one stage add a single entry.
            task.FirmwareUpgradeStep += (s, e) => { if (stages.LastOrDefault() != e.Status.Monitors[0].Stage) stages.Add(e.Status.Monitors[0].Stage); };
            string firmwareFile = Path.Combine(TestProgram.Dir, "firmware.bin");
            File.WriteAllBytes(firmwareFile, file);

            scanner.StartPolling();
            task.StartTask();
            try
            {
                Stopwatch watch = Stopwatch.StartNew();
                // The same stopwatch bounds both waits, so the whole upload gets at most 60 s from
                // here.
                while (!scanner.IsModbusClientReady && watch.ElapsedMilliseconds < 10000)
                {
                    Thread.Sleep(50);
                }
                scanner.PausePolling();

                FirmwareUpgradeStatus status = task.UpgradeProcessStatus;
                status.Reset(rtus);
                status.FirmwareFile = firmwareFile;
                status.CancellationTokenSource = new CancellationTokenSource();
                status.IsInProgress = true;
                while (!status.IsAllDone && watch.ElapsedMilliseconds < 60000)
                {
                    Thread.Sleep(100);
                }
                // A copy is returned because the task is stopped in finally right after.
                return status.Clone();
            }
            finally
            {
                task.StopTask();
                scanner.StopPolling();
            }
        }

        [Fact]
        public void UploadsFileToChosenMonitorsAndStartsTheirBootloader()
        {
            using (DeviceStandIn devices = new DeviceStandIn("cell 1 2100 250\ncell 2 2100 250\n"))
            {
                byte[] file = new byte[1000];
                // Seeded, so the 1000 bytes are the same on every run.
                new Random(1).NextBytes(file);
                List<FirmwareUpgradeStatus.UpgradeStage> stages = new List<FirmwareUpgradeStatus.UpgradeStage>();

                FirmwareUpgradeStatus status = Upload(devices, file, stages, 1, 2);

                Assert.All(status.Monitors, m => Assert.Equal(FirmwareUpgradeStatus.UpgradeStage.Completed, m.Stage));
                Assert.Equal(new[] { FirmwareUpgradeStatus.UpgradeStage.Preparing, FirmwareUpgradeStatus.UpgradeStage.Uploading,
                    FirmwareUpgradeStatus.UpgradeStage.RebootRequired, FirmwareUpgradeStatus.UpgradeStage.Completed }, stages.ToArray());
                Assert.Equal(100, status.Monitors[0].Progress);
                // Each monitor must hold the file filled up with 24 0xFF bytes to 1024 bytes.
                byte[] padded = file.Concat(Enumerable.Repeat((byte)0xFF, 24)).ToArray();
                Assert.Equal(padded, File.ReadAllBytes(Path.Combine(devices.StateDir, "firmware-rtu1.bin")));
                Assert.Equal(padded, File.ReadAllBytes(Path.Combine(devices.StateDir, "firmware-rtu2.bin")));
                Assert.Contains("rtu 2: bootloader start", devices.Log);
            }
        }

        [Fact]
        public void FileLargerThanTheMonitorFileSystemFails()
        {
            using (DeviceStandIn devices = new DeviceStandIn("cell 1 2100 250\ncell 2 2100 250\n"))
            {
                // The file is 128 KiB plus one byte. The failure must come before anything reaches
                // a firmware bank, as the log check below shows.
                FirmwareUpgradeStatus status = Upload(devices, new byte[128 * 1024 + 1], new List<FirmwareUpgradeStatus.UpgradeStage>(), 1);

                Assert.Equal(FirmwareUpgradeStatus.UpgradeStage.Failed, status.Monitors[0].Stage);
                Assert.StartsWith("File is too large for remote File System Size.", status.Monitors[0].ErrorMessage);
                Assert.DoesNotContain("firmware bank", devices.Log);
            }
        }
    }
}
