/*
 * Runs the battery test's sampling against the device simulator with a real CellsScanner on its
 * serial link. Each test builds the scanner through StartScanner, hands the BatteryTestWorking to
 * the program's TestWork, and then drives it only by rewriting the simulated cell values and
 * waiting. StartScanner runs before any work is started, since it sets the configuration and the
 * working file's path. Each test stops polling in finally, so the scanner's thread never outlives
 * the simulator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Bmars3Console.BMARS3;
using OfficeOpenXml;
using Xunit;

namespace Bmars3Console.Tests
{
    public class BatteryTestTests
    {
        /// <summary>
        /// The optional hook runs after the scanner is registered but before polling starts, so
        /// code there sees no cell read yet. The method returns once both cells are read or failed,
        /// or once WaitFor's time limit passes.
        /// </summary>
        private static CellsScanner StartScanner(DeviceStandIn devices, Action beforeScanning = null, bool diagnosticsMode = false)
        {
            TestProgram.Setup(o => { o.SerialPortName = devices.CellsPort; o.MonitorType = Configuration.MonitorHardware.OneEighty; o.CellsCount = 2; o.DiagnosticsMode = diagnosticsMode; });
            // workingFile is static, so each test points it at its own folder before any
            // BatteryTestWorking is built.
            BatteryTestWorking.workingFile = Path.Combine(TestProgram.Dir, "working.000");
            CellsScanner scanner = new CellsScanner { CellsCount = 2 };
            TestProgram.Set(nameof(Program.CellsScannerDevice), scanner);
            beforeScanning?.Invoke();
            scanner.StartPolling();
            WaitFor(() => scanner.CellsStatus.Count == 2 && scanner.CellsStatus.All(c => c.IsRead || c.IsFailed));
            return scanner;
        }

        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Gives up silently after 20 s; a condition never met shows up as the next assertion
            // failing, not here.
            while (!condition() && watch.ElapsedMilliseconds < 20000)
            {
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void SamplesUntilEndVoltageThenWritesReport()
        {
            using (DeviceStandIn devices = new DeviceStandIn("cell 1 2100 250\ncell 2 2100 250\n"))
            {
                CellsScanner scanner = StartScanner(devices);
                try
                {
                    BatteryTestWorking work = new BatteryTestWorking();
                    TestProgram.Set(nameof(Program.TestWork), work);
                    string finished = null;
                    List<int> voltageProgress = new List<int>();
                    work.TestFinished += (s, e) => finished = (string)s;
                    work.VoltageProgressUpdated += (s, e) => voltageProgress.Add(e.Progress);
                    BatteryTest test = work.testOption;
                    test.CompanyName = "ACME";
                    test.LogInterval = 500;
                    // Two cells at 2100 mV give 4.2 V at the start. The end voltage of 4.0 V lies
                    // between that and the 3.8 V (2 × 1900 mV) written below, and that drop is
                    // what ends the test.
                    test.BatteryEndVoltage = 4.0;
                    test.StartTime = DateTime.Now;
                    test.StartVoltage = scanner.TotalVoltage;

                    work.TestStart();
                    // Two samples at the 500 ms interval show that sampling has begun and that the
                    // working file exists before the cells drop.
                    WaitFor(() => test.Records.Count >= 2);
                    Assert.True(File.Exists(BatteryTestWorking.workingFile));
                    devices.WriteValues("cell 1 1900 250\ncell 2 1900 250\n");
                    WaitFor(() => finished != null);

                    Assert.Contains("Battery reach End Voltage", finished);
                    Assert.Equal(100, voltageProgress.Last());
                    Assert.Equal(DateTime.MinValue, work.testOption.StartTime);
                    Assert.False(File.Exists(BatteryTestWorking.workingFile));
                    // The report's name is built from test.StartTime, the time set above.
                    string report = Path.Combine(Program.Cfg.Options.LogValuesDir, string.Format("Battery_Test_{0:yyyyMMddHHmmss}.xlsx", test.StartTime));
                    using (ExcelPackage package = new ExcelPackage(new FileInfo(report)))
                    {
                        ExcelWorksheet ws = package.Workbook.Worksheets[1];
                        // Row 2 holds the company name and row 11 the column names. Each record
                        // then takes one row from row 12 on: timestamp, total voltage, then
                        // voltage and temperature per cell, so cell 2's temperature is column 6.
                        // Row 12 is the first sample: 4.20 V, 2.10 V and 77.00 F (250 as 25.0 C).
                        // The last record sits at row 11 + Count and holds the 3.80 V that ended
                        // the test.
                        Assert.Equal("Company Name: ACME", ws.Cells[2, 1].Value);
                        Assert.Equal("Cell 2 Temperature(F)", ws.Cells[11, 6].Value);
                        Assert.Equal("4.20", ws.Cells[12, 2].Value);
                        Assert.Equal("2.10", ws.Cells[12, 3].Value);
                        Assert.Equal("77.00", ws.Cells[12, 4].Value);
                        Assert.Equal("3.80", ws.Cells[11 + test.Records.Count, 2].Value);
                        Assert.Null(ws.Cells[12 + test.Records.Count, 1].Value);
                    }
                }
                finally
                {
                    scanner.StopPolling();
                }
            }
        }

        [Fact]
        public void RunningTestInWorkingFileResumesOnceCellsAreRead()
        {
            using (DeviceStandIn devices = new DeviceStandIn("cell 1 2100 250\ncell 2 2100 250\n"))
            {
                // As in Program.Main, the test work is built before the scanner has read a cell,
                // here with the next sample overdue.
                BatteryTest saved = new BatteryTest { StartTime = DateTime.Now.AddHours(-1), StartVoltage = 4.2, LogInterval = 500 };
                saved.Records.Add(new BatteryTestRecord { TimeStamp = DateTime.Now.AddMinutes(-30).Ticks, BatteryVoltage = 4.2, CellVoltages = new List<double> { 2.1, 2.1 }, CellTemperatures = new List<double> { 77, 77 } });
                BatteryTestWorking work = null;
                CellsScanner scanner = StartScanner(devices, () =>
                {
                    // The file is written in the hook, so the BatteryTestWorking constructor finds
                    // a running test in it while no cell has been read yet. Its only record is 30
                    // minutes old, far past the 500 ms interval.
                    File.WriteAllText(BatteryTestWorking.workingFile, JsonSerializer.Serialize(saved));
                    work = new BatteryTestWorking();
                });
                try
                {
                    TestProgram.Set(nameof(Program.TestWork), work);
                    BatteryTest resumed = work.testOption;
                    // Three records are the saved one plus two new samples. The first new one must
                    // carry 4.2 V (2 × 2.1 V), taken from read cells rather than from before any
                    // cell answered.
                    WaitFor(() => resumed.Records.Count >= 3);
                    work.TestStop();

                    Assert.Equal(saved.StartTime, resumed.StartTime);
                    Assert.Equal(saved.Records[0].TimeStamp, resumed.Records[0].TimeStamp);
                    Assert.True(resumed.Records.Count >= 3);
                    Assert.Equal(4.2, resumed.Records[1].BatteryVoltage, 3);
                }
                finally
                {
                    scanner.StopPolling();
                }
            }
        }

        [Fact]
        public void ResumedTestCountsASilentCellFromTheRestart()
        {
            // Cell 2 never answers, and in diagnostics mode it is failed after one batch of
            // requests, so the wait below can end either with a record or with the test finishing.
            using (DeviceStandIn devices = new DeviceStandIn("cell 1 2100 250\ncell 2 none\n"))
            {
                // The test began an hour ago, past the 15-minute cell read timeout; cell 2 has not
                // answered since the restart.
                BatteryTest saved = new BatteryTest { StartTime = DateTime.Now.AddHours(-1), StartVoltage = 4.2, LogInterval = 500 };
                BatteryTestWorking work = null;
                CellsScanner scanner = StartScanner(devices, () =>
                {
                    File.WriteAllText(BatteryTestWorking.workingFile, JsonSerializer.Serialize(saved));
                    work = new BatteryTestWorking();
                }, diagnosticsMode: true);
                try
                {
                    TestProgram.Set(nameof(Program.TestWork), work);
                    string finished = null;
                    work.TestFinished += (s, e) => finished = (string)s;
                    WaitFor(() => work.testOption.Records.Count >= 2 || finished != null);

                    // The test must not end, because the cell's silence counts from the restart,
                    // not from the StartTime an hour back.
                    Assert.Null(finished);
                    work.TestStop();
                }
                finally
                {
                    scanner.StopPolling();
                }
            }
        }
    }
}
