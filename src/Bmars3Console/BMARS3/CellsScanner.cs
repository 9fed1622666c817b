/*
 * Polls a chain of battery-cell monitors over a Modbus RTU serial link, one pass per
 * PollAndProcess call. A pass opens the port if needed, rebuilds the client and sizes CellsStatus
 * to CellsCount. It then reads each cell in order, appends a row to an hourly Excel workbook and
 * raises AllCellsScan with the summed voltage. A cell read goes from ReadCellValues to
 * ReadBatchRegistersWithRetry to ReadRegistersFromMonitor, with retries at each level, and
 * CellScanResult carries each outcome out. All bus requests and the client replacement run under
 * LockForModbusClient, so other threads can use the public read and write methods between
 * requests. Currents arrive from outside through PostCurrentsValues and are only logged.
 */
using NLog;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Bmars3Console.BMARS3
{
    public class CellsScanner : PollingDevice
    {
        private static readonly string LOGGER_NAME = "CSCAN";
        /// <summary>
        /// Read at the start of each pass and checked again between cells. Changing it mid-pass
        /// ends that pass early.
        /// </summary>
        public int CellsCount;
        private System.IO.Ports.SerialPort ComPort;
        private GalroRa.Modbus.ModbusRtuClient RtuClient;
        /// <summary>
        /// The three registers from 40009 are read together, so hardware info, voltage and
        /// temperature land in values[0], [1] and [2].
        /// </summary>
        private readonly int MB_REG_HARDWARE_INFO = 40009;
        private readonly int MB_REG_VOLTAGE = 40010;
        private readonly int MB_REG_TEMPERATURE = 40011;
        private readonly int MB_REG_SERVER_INFO = 40001;
        private readonly int FIRMWARE_ID_BMARS2 = 66;
        private readonly int FIRMWARE_ID_BMARS3 = 67;
        private bool Disposed = false;
        /// <summary>
        /// Set from any thread by ResetStatistic and acted on inside ReadCellValues, so the reset
        /// happens between requests on the polling thread.
        /// </summary>
        private bool ResetStatisticRequested = false;
        /// <summary>
        /// Null until PostCurrentsValues is first called, which the Excel log shows as Not Read.
        /// </summary>
        private double? BatteryCurrent;
        private double? ChargerCurrent;
        private double? LoadCurrent;
        private readonly object CurrentValuesLock = new object();
        /// <summary>
        /// Serializes every request on RtuClient, and also its replacement at the start of each
        /// pass.
        /// </summary>
        private object LockForModbusClient = new object();

        public CellsScanner() : base(LOGGER_NAME)
        {
            CellsStatus = new List<CellStatus>();
        }

        protected override void Dispose(bool disposing)
        {
            // Guards against a second Dispose. The port is released only on the disposing path,
            // and then the base class is disposed.
            if (Disposed)
                return;

            if (disposing)
            {
                ComPort?.Dispose();
            }

            Disposed = true;
            base.Dispose(disposing);
        }

        public delegate void CellScanResultEventHandler(object sender, CellScanResultEventArgs e);

        public event CellScanResultEventHandler CellScanResult;

        public delegate void CellScanCurrentCellEventHandler(object sender, CellScanCurrentCellEventArgs e);

        public event CellScanCurrentCellEventHandler CellScanCurrentCell;

        public delegate void AllCellsScanEventHandler(object sender, AllCellsScanEventArgs e);

        public event AllCellsScanEventHandler AllCellsScan;

        protected override async void PollAndProcess()
        {
            // A null port means this is the first pass or the port was closed after an error, so
            // it is opened here.
            if (ComPort == null)
            {
                try
                {
                    string[] ports = Program.DetectCommPorts();
                    // If the configured port is not present, the pass logs the problem, waits five
                    // seconds and returns without scanning.
                    if (ports.Length == 0 || ports.Contains(Program.Cfg.Options.SerialPortName) == false)
                    {
                        Log.Error("Missing Serial Port: " + Program.Cfg.Options.SerialPortName);
                        System.Threading.Thread.Sleep(5000);
                        return;
                    }

                    // 9600 baud, 8 data bits, no parity and one stop bit. The 200 ms read and
                    // write timeouts are set after opening.
                    ComPort = new System.IO.Ports.SerialPort(Program.Cfg.Options.SerialPortName, 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                    ComPort.Open();
                    ComPort.ReadTimeout = 200;
                    ComPort.WriteTimeout = 200;
                    // DateTime.MaxValue marks the port as open for TimeSinceComPortClosed.
                    ComPortClosedAt = DateTime.MaxValue;
                    Log.Info("RTU Client open Serial Port.");
                }
                catch (Exception ex)
                {
                    Log.Error("RTU Client cannot open Serial Port.");
                    Log.Error("Exception: " + ex.Message);
                    // CloseComPort leaves ComPort null, so the next pass tries again after this
                    // 500 ms pause.
                    CloseComPort();
                    System.Threading.Thread.Sleep(500);
                    return;
                }
            }

            // A new client is bound to the current port on every pass. The address 0x01 is only
            // initial, since each request sets Rtu itself. It is replaced under the request lock,
            // so a request from another thread never runs on a disposed client.
            lock (LockForModbusClient)
            {
                if (RtuClient != null)
                {
                    RtuClient.Dispose();
                    RtuClient = null;
                }
                RtuClient = new GalroRa.Modbus.ModbusRtuClient(ComPort, 0x01);
            }

            // Snapshot of CellsCount for this pass. The list is resized to it, and the loop stops
            // if the live value changes.
            int cellsCount = CellsCount;

            if (CellsStatus.Count > cellsCount)
            {
                // CellNumber is one-based while the list is indexed from zero, so keeping numbers
                // up to cellsCount keeps indexes 0 to cellsCount - 1. For example, shrinking from
                // 10 to 8 drops the cells numbered 9 and 10.
                CellsStatus.RemoveAll(o => o.CellNumber > cellsCount);
            }
            else
            {
                // Growing appends numbers from Count + 1 upward. Going from 8 to 10 adds cells 9
                // and 10 as NotRead and leaves the existing entries and their statistics
                // untouched.
                for (int i = CellsStatus.Count + 1; i <= cellsCount; i++)
                {
                    CellsStatus.Add(new CellStatus(i, CellStatus.CommStatus.NotRead));
                }
            }

            for (int i = 0; i < cellsCount; i++)
            {
                if (ComPort == null || cellsCount != CellsCount)
                    break;

                // A skipped cell is marked Failed and reported with its last success time, without
                // touching the bus.
                if (HasToSkipCell(i))
                {
                    CellsStatus[i].Status = CellStatus.CommStatus.Failed;
                    CellScanResult?.Invoke(this, new CellScanResultEventArgs(i, CellsStatus[i].LastSuccessRequest, CellsStatus[i].Status));
                }
                else
                {
                    ReadCellValues(i);
                }
            }

            // The Excel row is written after the cell loop, so it shows the status each cell was
            // left in.
            LogValuesToFile();

            // TotalVoltage is in volts and counts only cells whose Status is Read.
            AllCellsScan?.Invoke(this, new AllCellsScanEventArgs(TotalVoltage));

            await Task.Delay(100).ConfigureAwait(false);
        }

        protected override void OnPollFinish()
        {
            // Releases the client and port and records the close time.
            CloseComPort();
        }

        /// <summary>
        /// Only the FiveCells monitor skips cells. For index 7 the group starts at index 5, and if
        /// cell 5 is Failed then 7 is skipped. This relies on the loop visiting each group's first
        /// cell earlier in the same pass.
        /// </summary>
        private bool HasToSkipCell(int cellNumber)
        {
            if (Program.Cfg.Options.MonitorType != Configuration.MonitorHardware.FiveCells)
                return false;

            int firstCellInTheGroup = cellNumber - (cellNumber % 5);
            if (cellNumber == firstCellInTheGroup)
                return false;

            if (CellsStatus[firstCellInTheGroup].Status != CellStatus.CommStatus.Failed)
                return false;

            return true;
        }

        /// <summary>
        /// Tries one cell until it is read or given up on. Each attempt runs
        /// ReadBatchRegistersWithRetry, which makes five tries of its own. In diagnostics mode one
        /// failed attempt marks the cell Failed at once; otherwise five consecutive failed attempts
        /// end the loop.
        /// </summary>
        private void ReadCellValues(int cellNumber)
        {
            bool isReadOrFailed = false;
            int consecutiveFailCount = 0;

            CellScanCurrentCell?.Invoke(this, new CellScanCurrentCellEventArgs(cellNumber));

            while (isReadOrFailed == false)
            {
                // A pending reset is applied here to every cell, between attempts and on the
                // scanning thread.
                if (ResetStatisticRequested)
                {
                    ResetStatisticRequested = false;
                    for (int i = 0; i < CellsStatus.Count; i++)
                        CellsStatus[i].Reset();
                }

                // On cancellation the cell gets no result for this pass.
                if (CancellationSource.Token.IsCancellationRequested)
                    break;

                // A 25 ms gap comes before every attempt, including the first.
                System.Threading.Thread.Sleep(25);

                try
                {
                    // On success, CellScanResult has already been raised from inside this call.
                    ReadBatchRegistersWithRetry(cellNumber, MB_REG_HARDWARE_INFO, 3, 5);
                    isReadOrFailed = true;
                }
                catch
                {
                    Log.Debug("Sanning Cell failed");

                    // With the port gone, the failure handling below still runs for this attempt,
                    // and then the loop ends.
                    if (ComPort == null)
                    {
                        Log.Debug("COMport is null, set isReadOrFailed to TRUE");
                        isReadOrFailed = true;
                    }

                    if (Program.Cfg.Options.DiagnosticsMode)
                    {
                        CellsStatus[cellNumber].ReachedFailures++;
                        CellsStatus[cellNumber].Status = CellStatus.CommStatus.Failed;
                        Log.Debug(String.Format("Cell: #{0} Failed. Invoke with FAILED status ...", cellNumber));
                        CellScanResult?.Invoke(this, new CellScanResultEventArgs(cellNumber, CellsStatus[cellNumber].LastSuccessRequest, CellsStatus[cellNumber].Status));
                        isReadOrFailed = true;
                        continue;
                    }

                    consecutiveFailCount++;
                    // After five failed attempts, a cell that never answered, or whose last
                    // success is at least 15 minutes (900 seconds) old, is reported Failed.
                    // Otherwise the last stored voltage and temperature are reported as Read, and
                    // the cell's Status field is left as it was.
                    if (consecutiveFailCount >= 5)
                    {
                        CellsStatus[cellNumber].ReachedFailures++;
                        Log.Debug(String.Format("Cell: #{0}, ReachedFailures: {1}", cellNumber, CellsStatus[cellNumber].ReachedFailures));

                        TimeSpan diff = DateTime.Now - CellsStatus[cellNumber].LastSuccessRequest;

                        bool neverAnswered = CellsStatus[cellNumber].LastSuccessRequest == DateTime.MinValue;
                        bool lastSuccessRequestIsOld = diff.TotalSeconds >= 60 * 15;

                        if (neverAnswered || lastSuccessRequestIsOld)
                        {
                            Log.Debug(String.Format("Cell: #{0} Failed. Invoke with FAILED status ...", cellNumber));
                            CellsStatus[cellNumber].Status = CellStatus.CommStatus.Failed;
                            CellScanResult?.Invoke(this, new CellScanResultEventArgs(cellNumber, CellsStatus[cellNumber].LastSuccessRequest, CellsStatus[cellNumber].Status));
                        }
                        else
                        {
                            Log.Debug(String.Format("Cell: #{0} Failed. Invoke with values V:{1}, T:{2}...", cellNumber, CellsStatus[cellNumber].Voltage, CellsStatus[cellNumber].Temperature));
                            CellScanResult?.Invoke(this, new CellScanResultEventArgs(cellNumber, CellsStatus[cellNumber].Voltage, CellsStatus[cellNumber].Temperature, CellsStatus[cellNumber].LastSuccessRequest, CellStatus.CommStatus.Read));
                        }
                        isReadOrFailed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Turns a zero-based index into the bus address. OneEighty uses index + 1. Other monitors
        /// reverse the order within each group of five, so indexes 0..4 map to addresses 5, 4, 3,
        /// 2, 1 and indexes 5..9 map to 10..6. For example, index 0 becomes 1, which has remainder
        /// 1 and gives address 5.
        /// </summary>
        internal static byte MapCellNumberToRtu(int cellNumber)
        {
            if (cellNumber < 0 || cellNumber > byte.MaxValue)
                throw new ArgumentOutOfRangeException();

            cellNumber++;

            // Mapping for 180-Cell Monitor is one to one
            // Also cell numbering start from 0, but for hardware start from 1
            if (Program.Cfg.Options.MonitorType == Configuration.MonitorHardware.OneEighty) 
            {
                return (byte)cellNumber;
            }

            // Mapping Cell Number to RTU:
            // -- No. 1, 6, 11, 16... = 5X + 1   => Mapping to CellNumber + 4
            // -- No. 2, 7, 12, 17... = 5X + 2   => Mapping to CellNumber + 2
            // -- No. 3, 8, 13, 18... = 5X + 3   => Mapping to CellNumber + 0
            // -- No. 4, 9, 14, 19... = 5X + 4   => Mapping to CellNumber - 2
            // -- No. 5, 10, 15, 20.. = 5X       => Mapping to CellNumber - 4
            int rem = cellNumber % 5;

            int rtu = cellNumber;

            if (rem == 0) //No.5
                rtu = cellNumber - 4;

            if (rem == 1) //No.1
                rtu = cellNumber + 4;

            if (rem == 2) //No.2
                rtu = cellNumber + 2;

            //No.3 is equal to cell number

            if (rem == 4) //No.4
                rtu = cellNumber - 2;

            return (byte)rtu;
        }

        /// <summary>
        /// Appends one row per pass to a workbook whose name carries the date and hour, so a new
        /// file starts each hour. If the directory is missing and cannot be created, the row is
        /// skipped.
        /// </summary>
        private void LogValuesToFile()
        {
            if (Directory.Exists(Program.Cfg.Options.LogValuesDir) == false)
            {
                try
                { 
                    Directory.CreateDirectory(Program.Cfg.Options.LogValuesDir);
                }
                catch(Exception ex)
                {
                    Log.Error("Create directory [" + Program.Cfg.Options.LogValuesDir + "] failed.");
                    Log.Error("Exception: " + ex.Message + ".");
                    return;
                }
            }

            try
            {
                string logValuesPath = Program.Cfg.Options.LogValuesDir + "\\" + Program.Cfg.Options.LogValuesFile + string.Format("-{0:yyyyMMdd-HH}.xlsx", DateTime.Now);

                // Pruning runs only when a new hourly file is about to be created, not on every
                // pass.
                if (File.Exists(logValuesPath) == false)
                {
                    
                    //Remove oldest files
                    long totalSize = 0;

                    DirectoryInfo info = new DirectoryInfo(Program.Cfg.Options.LogValuesDir);
                    // Sorted newest first, so Reverse walks oldest first, and files are deleted
                    // until the total drops below the limit in GiB. With a limit of 1 and 1.2 GiB
                    // present, the oldest files go until less than 1 GiB remains. A file that
                    // cannot be deleted is skipped and still counts toward the total.
                    var files = info.GetFiles().OrderByDescending(o => o.CreationTime);
                    foreach (var f in files)
                        totalSize += f.Length;

                    foreach (var f in files.Reverse())
                    {
                        if (totalSize < Program.Cfg.Options.LogValuesMaxDiskSizeInGB * 1024L * 1024L * 1024L)
                            break;

                        try
                        {
                            File.Delete(f.FullName);
                            totalSize -= f.Length;
                        }
                        catch { }
                    }
                }

                using (ExcelPackage excelPackage = new ExcelPackage(new FileInfo(logValuesPath)))
                {
                    int rowIndex = 1;
                    int columnIndex = 1;

                    ExcelWorksheet xlSheet;
                    if (excelPackage.Workbook.Worksheets.Count > 0)
                    {
                        // For an existing workbook, the worksheet at index 1 is reused, and its
                        // first rows and columns are scanned to find where to continue.
                        xlSheet = excelPackage.Workbook.Worksheets[1];

                        // The next free row is the first whose column A holds no string.
                        // Timestamps and the header are written as strings, so filled rows stop
                        // the scan.
                        while (true)
                        {
                            if (string.IsNullOrEmpty(xlSheet.Cells[rowIndex, 1].Value as string))
                                break;

                            rowIndex++;
                        }

                        // The next free column is the first empty header cell in row 1.
                        while (true)
                        {
                            if (string.IsNullOrEmpty(xlSheet.Cells[1, columnIndex].Value as string))
                                break;

                            columnIndex++;
                        }
                    }
                    else
                    {
                        xlSheet = excelPackage.Workbook.Worksheets.Add("BMARS3 Cells Data");
                    }

                    int cellCount = CellsStatus.Count;

                    // The header holds Timestamp, the three currents and two columns a cell, so
                    // columnIndex is cellCount * 2 + 5 when it is complete.
                    if (rowIndex == 1 || cellCount * 2 + 5 > columnIndex)
                    {
                        // Only an empty header row gets the timestamp column and the three current
                        // columns.
                        if (columnIndex == 1)
                        {
                            xlSheet.Column(columnIndex).Width = 22;
                            xlSheet.Cells[1, columnIndex++].Value = "Timestamp";

                            xlSheet.Cells[1, columnIndex++].Value = "Battery Current (A)";
                            xlSheet.Cells[1, columnIndex++].Value = "Charger Current (A)";
                            xlSheet.Cells[1, columnIndex++].Value = "Load Current (A)";
                        }

                        // Continues from the first cell that has no header. A columnIndex of 11
                        // gives (11 - 5) / 2 = 3, so with 5 cells the headers M4 and M5 go in
                        // columns 11 to 14. On a new sheet the fixed headers leave columnIndex at
                        // 5, so i starts at 0.
                        for (int i = (columnIndex - 5) / 2; i < cellCount; i++)
                        {
                            xlSheet.Column(columnIndex).Width = 15;
                            xlSheet.Cells[1, columnIndex++].Value = String.Format("M{0}:Volt (V)", i + 1);

                            xlSheet.Column(columnIndex).Width = 15;
                            xlSheet.Cells[1, columnIndex++].Value = String.Format("M{0}:Temp (F)", i + 1);
                        }

                        // A fresh header sits alone in row 1, so data starts in row 2. An extended
                        // header keeps the row already found.
                        if (rowIndex == 1)
                            rowIndex++;
                    }

                    // Data columns follow the header order: timestamp, then battery, charger and
                    // load current, then voltage and temperature for each cell.
                    columnIndex = 1;
                    xlSheet.Cells[rowIndex, columnIndex++].Value = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                    double? batCurrent;
                    double? chargerCurrent;
                    double? loadCurrent;
                    // The currents are copied once under their lock, so the three values in a row
                    // come from the same post.
                    GetCurrentsValues(out batCurrent, out chargerCurrent, out loadCurrent);
                    if (batCurrent == null)
                    {
                        xlSheet.Cells[rowIndex, columnIndex].Style.Fill.PatternType = ExcelFillStyle.Solid;
                        xlSheet.Cells[rowIndex, columnIndex].Style.Fill.BackgroundColor.SetColor(Color.Salmon);
                        xlSheet.Cells[rowIndex, columnIndex++].Value = "Not Read";
                    }
                    else
                    {
                        xlSheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                        xlSheet.Cells[rowIndex, columnIndex++].Value = batCurrent.Value;
                    }

                    if (chargerCurrent == null)
                    {
                        xlSheet.Cells[rowIndex, columnIndex].Style.Fill.PatternType = ExcelFillStyle.Solid;
                        xlSheet.Cells[rowIndex, columnIndex].Style.Fill.BackgroundColor.SetColor(Color.Salmon);
                        xlSheet.Cells[rowIndex, columnIndex++].Value = "Not Read";
                    }
                    else
                    {
                        xlSheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                        xlSheet.Cells[rowIndex, columnIndex++].Value = chargerCurrent.Value;
                    }

                    if (loadCurrent == null)
                    {
                        xlSheet.Cells[rowIndex, columnIndex].Style.Fill.PatternType = ExcelFillStyle.Solid;
                        xlSheet.Cells[rowIndex, columnIndex].Style.Fill.BackgroundColor.SetColor(Color.Salmon);
                        xlSheet.Cells[rowIndex, columnIndex++].Value = "Not Read";
                    }
                    else
                    {
                        xlSheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                        xlSheet.Cells[rowIndex, columnIndex++].Value = loadCurrent.Value;
                    }

                    for (int i = 0; i < cellCount; i++)
                    {
                        // A Failed cell fills both of its columns in salmon, a Read cell gives
                        // volts and Fahrenheit, and a NotRead cell shows Not Read with no colour.
                        if (CellsStatus[i].IsFailed)
                        {
                            xlSheet.Cells[rowIndex, columnIndex].Style.Fill.PatternType = ExcelFillStyle.Solid;
                            xlSheet.Cells[rowIndex, columnIndex].Style.Fill.BackgroundColor.SetColor(Color.Salmon);
                            xlSheet.Cells[rowIndex, columnIndex++].Value = "Failed";
                            
                            xlSheet.Cells[rowIndex, columnIndex].Style.Fill.PatternType = ExcelFillStyle.Solid;
                            xlSheet.Cells[rowIndex, columnIndex].Style.Fill.BackgroundColor.SetColor(Color.Salmon);
                            xlSheet.Cells[rowIndex, columnIndex++].Value = "Failed";
                        }
                        else if (CellsStatus[i].IsRead)
                        {
                            //Prevent Excel change number to Date
                            xlSheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                            xlSheet.Cells[rowIndex, columnIndex++].Value = CellsStatus[i].VoltageAsVolt;

                            //Prevent Excel change number to Date
                            xlSheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                            xlSheet.Cells[rowIndex, columnIndex++].Value = CellsStatus[i].TemperatureAsF;
                        }
                        else
                        {
                            xlSheet.Cells[rowIndex, columnIndex++].Value = "Not Read";
                            xlSheet.Cells[rowIndex, columnIndex++].Value = "Not Read";
                        }
                    }

                    excelPackage.Save();
                }
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Only raises a flag. The counters are cleared by ReadCellValues before its next attempt,
        /// so nothing changes while no cell is being scanned.
        /// </summary>
        public void ResetStatistic()
        {
            ResetStatisticRequested = true;
        }

        /// <summary>
        /// Each try first reads four registers at 40020 and then the requested ones, recording
        /// timing and counters. A good reply stores the values, raises CellScanResult and ends the
        /// loop. A thrown error or an all-zero reply leads to another try. Only the last try's
        /// error, or an error after the port has closed, escapes to ReadCellValues.
        /// </summary>
        private List<int> ReadBatchRegistersWithRetry(int cellNumber, int reg, int count, int retry = 5)
        {
            List<int> values = null;

            int tryCount = 0;
            while (tryCount < retry)
            {
                tryCount++;
                try
                {
                    DateTime now = DateTime.Now;

                    //Start with 200ms and each try add 50 ms
                    int readTimeOut = 200 + 50 * (tryCount - 1);

                    List<int> mbValues = ReadRegistersFromMonitor(cellNumber, 40020, 4, readTimeOut); // Count needs to be a multiple of 4.
                    
                    // All zeros here are taken as a freshly rebooted cell. The requested registers
                    // are then read up to five times with a 1000 ms timeout until the voltage
                    // register is non-zero, keeping the last read either way.
                    if (mbValues.All(o => o == 0))
                    {
                        Log.Debug(String.Format("Cell: #{0} just reboot. Try to read few more times", cellNumber));

                        int rereadCount = 0;
                        while (rereadCount++ < 5)
                        {
                            values = ReadRegistersFromMonitor(cellNumber, reg, count, 1000);
                            if (values[1] != 0)
                            { 
                                break;
                            }
                        }
                    }
                    else
                    {
                        values = ReadRegistersFromMonitor(cellNumber, reg, count, readTimeOut);
                    }
                   
                    // The elapsed time covers both reads, including any reboot rereads.
                    TimeSpan diff = DateTime.Now - now;

                    CellsStatus[cellNumber].LastSuccessRequest = DateTime.Now;
                    CellsStatus[cellNumber].RequestTime.Enqueue(diff.TotalMilliseconds);

                    // Caps the history at 100000 entries by dropping one of the oldest samples per
                    // success.
                    if (CellsStatus[cellNumber].RequestTime.Count > 100000)
                    {
                        CellsStatus[cellNumber].RequestTime.TryDequeue(out _);
                    }

                    CellsStatus[cellNumber].RequestMinTime = Math.Min(CellsStatus[cellNumber].RequestMinTime, diff.TotalMilliseconds);
                    CellsStatus[cellNumber].RequestMaxTime = Math.Max(CellsStatus[cellNumber].RequestMaxTime, diff.TotalMilliseconds);

                    CellsStatus[cellNumber].PassedRequests++;

                    // A reply with zero voltage and zero temperature counts as both passed and
                    // failed, and triggers another try; after the last, the cell is not read.
                    if (values[1] == 0 && values[2] == 0)
                    {
                        Log.Debug(String.Format("Cell: #{0}, Voltage and Temperature still 0. Treat this as failure", cellNumber));
                        CellsStatus[cellNumber].FailedRequests++;
                        continue;
                    }

                    CellsStatus[cellNumber].Status = CellStatus.CommStatus.Read;
                    CellsStatus[cellNumber].HardwareInfo = values[0];
                    
                    // Voltage is stored raw, and VoltageAsVolt divides it by 1000.
                    CellsStatus[cellNumber].Voltage = values[1];

                    if (values[2] != 0)
                    {
                        // The register value is in tenths of a degree, so 253 gives 25.3.
                        CellsStatus[cellNumber].Temperature = values[2] / 10.0;
                        CellsStatus[cellNumber].WhenLastGoodTemperatureRead = DateTime.Now;
                    }
                    else
                    {
                        Log.Debug(String.Format("Cell: #{0}, Voltage looks good but Temperature is 0", cellNumber));
                        // A zero temperature with a good voltage is checked against the average of
                        // every cell that has had a good temperature read, including this cell if
                        // it has had one.
                        int validCellsCount = 0;
                        double averageTemperature = 0;

                        for (int i = 0; i < CellsStatus.Count; i++)
                        {
                            if (CellsStatus[i].WhenLastGoodTemperatureRead != DateTime.MinValue)
                            {
                                validCellsCount++;
                                averageTemperature += CellsStatus[i].Temperature;
                            }
                        }

                        // With no reference yet, the zero is stored and counted.
                        if (validCellsCount == 0)
                        {
                            CellsStatus[cellNumber].ZeroTemperatureReads++;
                            CellsStatus[cellNumber].Temperature = values[2] / 10.0;
                        }
                        else
                        {
                            // If the average is within 3 degrees of zero, a zero reading is
                            // plausible and is accepted as a good read.
                            if (Math.Abs(averageTemperature / validCellsCount) < 3)
                            {
                                CellsStatus[cellNumber].Temperature = values[2] / 10.0;
                                CellsStatus[cellNumber].WhenLastGoodTemperatureRead = DateTime.Now;
                            }
                            else
                            {
                                // Otherwise the previous temperature is kept, and zero is stored
                                // only once the last good read is more than 10 minutes old. A cell
                                // that never had a good read counts as older than that.
                                CellsStatus[cellNumber].ZeroTemperatureReads++;

                                if ((DateTime.Now - CellsStatus[cellNumber].WhenLastGoodTemperatureRead).TotalMinutes > 10)
                                {
                                    Log.Debug(String.Format("Cell: #{0}, Temperature is 0 for more than 10 minutes", cellNumber));
                                    CellsStatus[cellNumber].Temperature = values[2] / 10.0;
                                }
                            }
                        }
                    }

                    // In FiveCells mode, indexes 0, 4, 5, 9 and so on get 170 added to the stored
                    // voltage, which then flows into TotalVoltage and the log.
                    if (Program.Cfg.Options.MonitorType == Configuration.MonitorHardware.FiveCells && IsVoltageAdjustRequired(cellNumber))
                    {                     
                        CellsStatus[cellNumber].Voltage += 170;
                    }

                    CellScanResult?.Invoke(this, new CellScanResultEventArgs(cellNumber, CellsStatus[cellNumber].Voltage, CellsStatus[cellNumber].Temperature, CellsStatus[cellNumber].LastSuccessRequest, CellStatus.CommStatus.Read));
                }
                catch (Exception ex)
                {
                    CellsStatus[cellNumber].FailedRequests++;

                    // Rethrows only on the last try or once the port has been closed; otherwise
                    // the loop moves to the next try.
                    if (tryCount >= retry || ComPort == null)
                    { 
                        throw ex;
                    }

                    continue;
                }

                // Reached only after a good reply.
                break;
            }

            // Every try gave zero voltage and temperature: the cell counts as not read.
            if (values[1] == 0 && values[2] == 0)
                throw new Exception(String.Format("Cell: #{0}, Voltage and Temperature are 0", cellNumber));

            return values;
        }

        /// <summary>
        /// Works on one-based positions. Remainders 1 and 0 pick the first and fifth cell of each
        /// group of five, which MapCellNumberToRtu sends to the group's highest and lowest
        /// addresses.
        /// </summary>
        private bool IsVoltageAdjustRequired(int cellNumber)
        {
            if (cellNumber < 0 || cellNumber > byte.MaxValue)
                throw new ArgumentOutOfRangeException();

            cellNumber++;
            int rem = cellNumber % 5;

            if (rem == 1 || rem == 0) //No.1 and No.5
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stores all three currents at once under CurrentValuesLock. GetCurrentsValues reads them
        /// under the same lock, so a reader sees one complete post.
        /// </summary>
        public void PostCurrentsValues(double batCurrent, double chargerCurrent, double loadCurrent)
        {
            lock (CurrentValuesLock)
            {
                BatteryCurrent = batCurrent;
                ChargerCurrent = chargerCurrent;
                LoadCurrent = loadCurrent;
            }
        }

        public void GetCurrentsValues(out double? batCurrent, out double? chargerCurrent, out double? loadCurrent)
        {
            lock (CurrentValuesLock)
            {
                batCurrent = BatteryCurrent;
                chargerCurrent = ChargerCurrent;
                loadCurrent = LoadCurrent;
            }
        }

        public bool IsComPortOpened
        {
            get
            {
                return ComPort != null ? ComPort.IsOpen : false;
            }
        }

        /// <summary>
        /// Zero while the port is open, because DateTime.MaxValue marks it open. Otherwise this is
        /// the time since CloseComPort last ran.
        /// </summary>
        public TimeSpan TimeSinceComPortClosed
        {
            get
            {
                if (ComPortClosedAt == DateTime.MaxValue)
                    return TimeSpan.FromSeconds(0);

                return DateTime.Now - ComPortClosedAt;
            }
        }

        public bool IsAnyCellFailed
        {
            get
            {
                return CellsStatus.Find(o => o.Status == CellStatus.CommStatus.Failed) != null;
            }
        }

        /// <summary>
        /// Sums the stored voltages of cells with Read status and converts to volts, so cells at
        /// 3300 and 3350 give 6.65.
        /// </summary>
        public double TotalVoltage
        {
            get
            {
                double voltage = 0;

                foreach (CellStatus cell in CellsStatus)
                {
                    if (cell.Status == CellStatus.CommStatus.Read)
                        voltage += cell.Voltage;
                }

                return voltage / 1000;
            }
        }

        public List<CellStatus> CellsStatus
        {
            get;
            private set;
        }

        /// <summary>
        /// Earliest LastSuccessRequest over all cells. It is DateTime.MaxValue for an empty list
        /// and DateTime.MinValue while any cell has never answered.
        /// </summary>
        public DateTime OldestUpdateTime
        {
            get
            {
                DateTime updateTime = DateTime.MaxValue;

                foreach(CellStatus cell in CellsStatus)
                {
                    if (cell.LastSuccessRequest < updateTime)
                        updateTime = cell.LastSuccessRequest;
                }

                return updateTime;
            }        
        }


        /// <summary>
        /// False when no client exists, as after CloseComPort.
        /// </summary>
        public bool IsModbusClientReady
        {
            get
            {
                if (RtuClient == null)
                {
                    return false;
                }
                return RtuClient.Connected;
            }
        }

        /// <summary>
        /// Addresses the cell through MapCellNumberToRtu and reads under the request lock. A failed
        /// read retries after 1 second until failedCount exceeds retry, so the default retry of 0
        /// gives two attempts. An InvalidOperationException closes the port and client and is
        /// rethrown without a retry.
        /// </summary>
        public List<int> ReadRegistersFromMonitor(int cellNumber, int startRegister, int count, int readTimeout = 500, int retry = 0)
        {
            List<int> values = null;
            lock (LockForModbusClient)
            {
                RtuClient.Rtu = MapCellNumberToRtu(cellNumber);
                RtuClient.ReadTimeout = readTimeout;

                int failedCount = 0;
                while (true)
                {
                    try
                    {
                        values = RtuClient.ReadBatchRegisters(startRegister, count, logEnable: false);
                        break;
                    }
                    catch (InvalidOperationException)
                    {
                        CloseComPort();
                        throw;
                    }
                    catch (Exception ex)
                    {
                        if (failedCount++ > retry)
                            throw ex;

                        System.Threading.Thread.Sleep(1 * 1000);
                    }
                };
            }
            return values;
        }

        /// <summary>
        /// Same as the cell-number overload, except that the caller gives the bus address directly.
        /// </summary>
        public List<int> ReadRegistersFromMonitor(byte rtu, int startRegister, int count, int readTimeout = 500, int retry = 0)
        {
            List<int> values = null;
            lock (LockForModbusClient)
            {
                RtuClient.Rtu = rtu;
                RtuClient.ReadTimeout = readTimeout;

                int failedCount = 0;
                while (true)
                {
                    try
                    {
                        values = RtuClient.ReadBatchRegisters(startRegister, count, logEnable: false);
                        break;
                    }
                    catch (InvalidOperationException)
                    {
                        CloseComPort();
                        throw;
                    }
                    catch (Exception ex)
                    {
                        if (failedCount++ > retry)
                            throw ex;

                        System.Threading.Thread.Sleep(1 * 1000);
                    }
                };
            }

            return values;
        }

        /// <summary>
        /// Writes and then checks the echoed reply. This loop stops once failedCount reaches retry,
        /// so retry 0 gives one attempt and retry 2 gives three, with 1 second between them.
        /// </summary>
        public void WriteRegistersToMonitor(int cellNumber, int startRegister, List<int> values, int readTimeout = 500, int retry = 0)
        {
           
            lock (LockForModbusClient)
            {
                RtuClient.Rtu = MapCellNumberToRtu(cellNumber);
                RtuClient.ReadTimeout = readTimeout;

                int failedCount = 0;
                while (true)
                {
                    try
                    {
                        RtuClient.WriteBatchRegister(startRegister, values, logEnable: false);
                        CheckModbusWriteReply(RtuClient.LastRequest, RtuClient.LastReply);
                        return;
                    }
                    catch (InvalidOperationException)
                    {
                        CloseComPort();
                        throw;
                    }
                    catch (Exception ex)
                    {
                        if (failedCount++ >= retry)
                            throw ex;

                        System.Threading.Thread.Sleep(1 * 1000);
                    }
                };
            }
        }

        /// <summary>
        /// Bus-address form of the write above, with the same retry count.
        /// </summary>
        public void WriteRegistersToMonitor(byte rtu, int startRegister, List<int> values, int readTimeout = 500, int retry = 0)
        {
           
            lock (LockForModbusClient)
            {
                RtuClient.Rtu = rtu;
                RtuClient.ReadTimeout = readTimeout;

                int failedCount = 0;
                while (true)
                {
                    try
                    {
                        RtuClient.WriteBatchRegister(startRegister, values, logEnable: false);
                        CheckModbusWriteReply(RtuClient.LastRequest, RtuClient.LastReply);
                        return;
                    }
                    catch (InvalidOperationException)
                    {
                        CloseComPort();
                        throw;
                    }
                    catch (Exception ex)
                    {
                        if (failedCount++ >= retry)
                            throw ex;

                        System.Threading.Thread.Sleep(1 * 1000);
                    }
                };
            }
        }

        /// <summary>
        /// Compares the start address (bytes 2 and 3) and register count (bytes 4 and 5), both
        /// big-endian, of a Modbus write-multiple-registers request and its echoed reply. For
        /// example, bytes 0x00 0x0A give 10 registers.
        /// </summary>
        private void CheckModbusWriteReply(byte[] request, byte[] reply)
        {
            ////-- Used to compare Modbus transmit(request) and Reply data
            int WriteRegs = (request[4] << 8) | request[5];
            int ReplyWriteRegs = (reply[4] << 8) | reply[5];

            int StartAddrInRequest = (request[2] << 8) | request[3];
            int ReplyStartAddr = (reply[2] << 8) | reply[3];

            //// Write Reply message expected written registers == expected written registers
            if (ReplyWriteRegs != WriteRegs)
            {
                throw new GalroRa.Modbus.ModbusProtocolException(string.Format("Write values failed. Number of values to write: {0}, Actually wrote values: {1}", WriteRegs, ReplyWriteRegs));
            }

            ////// Write Reply message expected written start address == Sended start address
            if (ReplyStartAddr != StartAddrInRequest)
            {
                throw new GalroRa.Modbus.ModbusProtocolException(string.Format("Write values failed. Address of registers to write: {0}, Actually wrote Address: {1}", StartAddrInRequest, ReplyStartAddr));
            }
        }

        /// <summary>
        /// Disconnects and disposes the client, closes the port and sets both to null, so the next
        /// PollAndProcess opens a new port. The close time feeds TimeSinceComPortClosed.
        /// </summary>
        private void CloseComPort()
        {
            if (RtuClient != null)
                RtuClient.Disconnect();

            if (RtuClient != null)
                RtuClient.Dispose();

            RtuClient = null;

            if (ComPort != null)
                ComPort.Close();

            ComPort = null;

            ComPortClosedAt = DateTime.Now;
        }

        /// <summary>
        /// DateTime.MaxValue means the port is open or has never been closed.
        /// </summary>
        DateTime ComPortClosedAt = DateTime.MaxValue;
    }
}
