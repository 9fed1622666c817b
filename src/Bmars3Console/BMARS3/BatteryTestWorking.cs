/*
 * Runs a battery discharge test. A timer samples the cell scanner at the log interval, adds each
 * sample to the test record and saves the whole record as JSON after every sample, so a restarted
 * program can resume. Construction loads any saved record; if it holds a started test, sampling
 * resumes after the scanner's first full scan, otherwise TestStart begins it. Each sample checks
 * cell read timeouts, then the voltage and time goals, and raises progress events. When a goal or
 * timeout is hit, or TestStop is called, the timer stops, an Excel report is written from the
 * records, state is reset and the saved file is deleted before TestFinished fires.
 */
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Timers;

namespace Bmars3Console.BMARS3 {
    /// <summary>
    /// 正在进行的测试工作记录保存/加载
    /// </summary>
    public class BatteryTestWorking {
        /// <summary>
        /// 工作记录文件名称
        /// </summary>
        public static string workingFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bmars2Console", "working.000");

        /// <summary>
        /// 操作定时器
        /// </summary>
        private Timer testTimer;
        /// <summary>
        /// 工作的测试设定，运用时不用加载
        /// </summary>
        public BatteryTest testOption;

        /// <summary>
        /// 电压测试进度
        /// </summary>
        public int CurrentVoltageProgress;

        /// <summary>
        /// 时间测试进度
        /// </summary>
        public int CurrentTimeProgress;

        /// <summary>
        /// 进度更新
        /// </summary>
        public event ProgressUpdatedEventHandler VoltageProgressUpdated;

        /// <summary>
        /// 进度更新
        /// </summary>
        public event ProgressUpdatedEventHandler TimeProgressUpdated;

        /// <summary>
        /// 测试结束
        /// </summary>
        public event EventHandler TestFinished;

        /// <summary>
        /// When this program began to watch the cells: a cell that has not answered since counts
        /// from here, or from the test's start if that is later, so a resumed test is not stopped
        /// for the time the program was not running.
        /// </summary>
        private readonly DateTime watchStartTime = DateTime.Now;

        /// <summary>
        /// 加载电池测试工作记录
        /// </summary>
        /// <param name="workfile">工作保存文件</param>
        /// <returns></returns>
        private BatteryTest LoadTestWorking(string workfile) {
            // Without a saved file an empty test is used; Init reads a default StartTime on it as
            // no running test.
            if (!File.Exists(workfile))
                return new BatteryTest();

            using (StreamReader sr = new StreamReader(workfile, System.Text.Encoding.UTF8)) {
                // The whole file is read and deserialized at once; unreadable JSON throws out of
                // the constructor.
                return (BatteryTest)JsonSerializer.Deserialize(sr.ReadToEnd(), typeof(BatteryTest));
            }
        }

        /// <summary>
        /// 保存测试工作文件
        /// </summary>
        private void SaveTestWorking() {
            string settingsFilePath = Path.GetDirectoryName(workingFile);

            // The folder under the user's application data may not exist before the first save.
            if (!Directory.Exists(settingsFilePath)) {
                Directory.CreateDirectory(settingsFilePath);
            }
            // Every sample rewrites the full test, including all records, so each save grows with
            // the record count.
            string json = System.Text.Json.JsonSerializer.Serialize(testOption);
            using (StreamWriter sw = new StreamWriter(workingFile, false, System.Text.Encoding.UTF8)) {
                sw.Write(json);
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        private void Init() {
            VoltageProgressUpdated = null;
            TimeProgressUpdated = null;
            CurrentVoltageProgress = 0;
            CurrentTimeProgress = 0;
            // Loading here, before any timer or scan handler exists, means testOption always holds
            // the resumed test or a new empty one when sampling starts.
            testOption = LoadTestWorking(workingFile);

            // The timer is created stopped; TriggerFirstTest and DoTestOnce set its interval
            // before each start.
            testTimer = new Timer();    //不起始时间
            testTimer.Elapsed += DoTestOnce;
            // A non-default StartTime in the saved file means a test was running, so building the
            // object resumes it without a TestStart call, once the scanner has read every cell.
            if (testOption.StartTime != DateTime.MinValue)
                Program.CellsScannerDevice.AllCellsScan += ResumeAfterScan;
        }

        private void ResumeAfterScan(object sender, AllCellsScanEventArgs e) {
            // Unsubscribing first limits the resume to the first full scan, so later scans never
            // restart sampling.
            Program.CellsScannerDevice.AllCellsScan -= ResumeAfterScan;
            TriggerFirstTest();
        }
        /// <summary>
        /// 进行一次测试时的操作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void DoTestOnce(object sender, ElapsedEventArgs e) {
            // A timer sample that waited for a stop to finish is dropped.
            if (sender != null && !testTimer.Enabled)
                return;
            // After a shortened first wait this puts the timer back on the regular log interval.
            testTimer.Interval = testOption.LogInterval;

            // Ticks are stored so that TriggerFirstTest can compute the time since the last sample
            // and the report can rebuild the clock time.
            BatteryTestRecord testRec = new BatteryTestRecord() {
                TimeStamp = DateTime.Now.Ticks,
                BatteryVoltage = Program.CellsScannerDevice.TotalVoltage,
                CellVoltages = new List<double>(),
                CellTemperatures = new List<double>()
            };
            bool needStop = false;
            string stopInfo = null;

            foreach (CellStatus cellstatus in Program.CellsScannerDevice.CellsStatus) {
                testRec.CellVoltages.Add(cellstatus.VoltageAsVolt);
                testRec.CellTemperatures.Add(cellstatus.TemperatureAsF);

                //判断是否有超时
                var span = DateTime.Now - (cellstatus.LastSuccessRequest == DateTime.MinValue ? (testOption.StartTime > watchStartTime ? testOption.StartTime : watchStartTime) : cellstatus.LastSuccessRequest);
                // A cell that has never answered counts from the later of the test start and
                // watchStartTime. For example, a test started two hours ago and resumed three
                // minutes ago, with a 5-minute timeout, gives a span of 3 minutes and keeps
                // running. One late cell is enough to stop, but the loop still records every cell.
                if (span.TotalMinutes >= testOption.CellReadTimeout) {
                    needStop = true;
                    stopInfo = "Cell Read Timeout";
                }
            }
            // The record is saved even when stopping, so the sample that caused the stop appears
            // in the report.
            testOption.Records.Add(testRec);
            SaveTestWorking();
            //判断进度是否完成
            if (!needStop && testOption.VoltageBasedTest) {
                // Reaching the end voltage forces progress to 100 and ends the test.
                if (testRec.BatteryVoltage <= testOption.BatteryEndVoltage) {
                    CurrentVoltageProgress = 100;
                    VoltageProgressUpdated?.Invoke(this, new Helpers.ProgressUpdatedEventArgs(CurrentVoltageProgress));
                    needStop = true;
                    stopInfo = "Battery reach End Voltage";
                } else {
                    // For example, start 54 V, end 42 V, now 48 V gives 100 × 6 / 12 = 50. The
                    // clamp below keeps a voltage above the start value from giving a negative
                    // percentage.
                    int p = (int)(100d * (testOption.StartVoltage - testRec.BatteryVoltage) / (testOption.StartVoltage - testOption.BatteryEndVoltage));
                    CurrentVoltageProgress = p < 0 ? 0 : p > 100 ? 100 : p;
                    VoltageProgressUpdated?.Invoke(this, new Helpers.ProgressUpdatedEventArgs(CurrentVoltageProgress));
                }
            }
            // The time goal is checked only when no earlier check stopped the test, so one sample
            // can report both kinds of progress.
            if (!needStop && testOption.TimeBasedTest) {
                var overTime = DateTime.Now - testOption.StartTime;
                if (overTime.TotalHours >= testOption.ExpectedBatteryLoadPeriod) {
                    CurrentTimeProgress = 100;
                    TimeProgressUpdated?.Invoke(this, new Helpers.ProgressUpdatedEventArgs(CurrentTimeProgress));
                    needStop = true;
                    stopInfo = "Expected Battery Load Period over";
                } else {
                    // One second is 1E7 ticks, so the period in hours times 3600 × 1E7 is the full
                    // period in ticks. For example, 30 minutes into a 2-hour period gives 100 ×
                    // 1.8E10 / 7.2E10 = 25.
                    int p = (int)(100L * (testRec.TimeStamp - testOption.StartTime.Ticks) / (testOption.ExpectedBatteryLoadPeriod * 3600f * 1E7f));
                    CurrentTimeProgress = p < 0 ? 0 : p > 100 ? 100 : p;
                    TimeProgressUpdated?.Invoke(this, new Helpers.ProgressUpdatedEventArgs(CurrentTimeProgress));
                }
            }

            if (needStop) {
                // TestStop is also synchronized on this instance, and the lock is re-entrant, so
                // calling it from inside this method does not block.
                TestStop(stopInfo);
            } else {
                // The direct first call from TriggerFirstTest starts the timer here. Later ticks
                // find it already running.
                if (!testTimer.Enabled)
                    testTimer.Start();
            }
        }

        /// <summary>
        /// 开始第一次测试
        /// </summary>
        private void TriggerFirstTest() {
            int waitMilSecond = 0;
            var lastRec = testOption.Records.LastOrDefault();
            // With no records the wait stays 0 and the first sample is taken at once.
            if (lastRec != default) {
                // The time since the last saved record is in milliseconds. For
                // example, with LogInterval 60000 and the last record 45000 ms ago, the wait is
                // 15000 ms, which keeps the original cadence after a restart.
                long elapsedMilliseconds = (DateTime.Now.Ticks - lastRec.TimeStamp) / TimeSpan.TicksPerMillisecond;
                // If a full interval or more has passed, the wait stays 0 and a sample is taken
                // immediately.
                if (elapsedMilliseconds < testOption.LogInterval)
                    waitMilSecond = (int)(testOption.LogInterval - elapsedMilliseconds);
            }
            if (waitMilSecond <= 0) {
                // A null sender gets past the stopped-timer check in DoTestOnce, because the timer
                // has not started yet.
                DoTestOnce(null, null);
            } else {
                testTimer.Interval = waitMilSecond;
                testTimer.Start();
            }
        }

        /// <summary>
        /// 生成报告
        /// </summary>
        private string DumpTestReport() {
            // The name comes from the test start time down to the second, so two reports for the
            // same start collide.
            string reportFileName = string.Format("{0}\\Battery_Test_{1:yyyyMMddHHmmss}.xlsx", Program.Cfg.Options.LogValuesDir, testOption.StartTime);
            string reportPath = Path.GetDirectoryName(reportFileName);
            if (!Directory.Exists(reportPath))
                Directory.CreateDirectory(reportPath);

            var modelFile = string.Format("{0}\\TestLog_Model.xlsx", Program.Cfg.Options.LogValuesDir);
            // Without overwrite, File.Copy throws if a report with this name already exists.
            if (File.Exists(modelFile)) {
                System.IO.File.Copy(modelFile, reportFileName);
            }

            using (var package = new ExcelPackage(new FileInfo(reportFileName))) {
                ExcelWorksheet ws;
                // With no template the new workbook gets a single "Log Data" sheet.
                if (package.Workbook.Worksheets.Count == 0) {
                    ws = package.Workbook.Worksheets.Add("Log Data");
                } else {
                    ws = package.Workbook.Worksheets[1];//0是图表所在，所以数据是第2个页
                }
                // Rows 1–10 hold the test details, row 11 the column titles, and records start at
                // row 12.
                ws.Cells[1, 1].Value = "Date: " + testOption.TestDate;
                ws.Cells[2, 1].Value = "Company Name: " + testOption.CompanyName;
                ws.Cells[3, 1].Value = "Site Name: " + testOption.SiteName;
                ws.Cells[4, 1].Value = "Company Representative: " + testOption.CompanyRepresentative;
                ws.Cells[5, 1].Value = "SEI Technician: " + testOption.ALVARIATechnician;
                ws.Cells[6, 1].Value = "Battery Name: " + testOption.BatteryName;
                ws.Cells[7, 1].Value = "Battery Type: " + testOption.BatteryType;
                ws.Cells[8, 1].Value = "Battery Model #: " + testOption.BatteryModel;
                ws.Cells[9, 1].Value = "Battery History: Age " + testOption.BatteryHistoryAge;
                ws.Cells[10, 1].Value = "P.O.Date and #, if available " + testOption.PODate;

                ws.Cells[11, 1].Value = "Timestamp";
                ws.Cells[11, 2].Value = "Battery Voltage(V)";
                // Each cell takes two columns, voltage at 3 + 2i and temperature at 4 + 2i. Cell 1
                // uses columns 3 and 4, cell 2 uses 5 and 6. The count comes from the scanner now,
                // not from the saved records.
                for (int i = 0; i < Program.CellsScannerDevice.CellsStatus.Count; i++) {
                    ws.Cells[11, 3 + i * 2].Value = string.Format("Cell {0} Voltage(V)", i + 1);
                    ws.Cells[11, 4 + i * 2].Value = string.Format("Cell {0} Temperature(F)", i + 1);
                }

                var rowIndex = 12;
                foreach (var rec in testOption.Records) {
                    // The seconds are written as a literal 00. Values are stored as text with two
                    // decimals.
                    ws.Cells[rowIndex, 1].Value = new DateTime(rec.TimeStamp).ToString("HH:mm:00");
                    ws.Cells[rowIndex, 2].Value = rec.BatteryVoltage.ToString("F2");
                    for (int i = 0; i < Program.CellsScannerDevice.CellsStatus.Count; i++) {
                        ws.Cells[rowIndex, 3 + i * 2].Value = rec.CellVoltages[i].ToString("F2");
                        ws.Cells[rowIndex, 4 + i * 2].Value = rec.CellTemperatures[i].ToString("F2");
                    }
                    rowIndex++;
                }
                package.Save();
            }

            // The reset happens only after the workbook is saved. Event subscribers stay attached
            // for the next test.
            this.testOption = new BatteryTest();
            CurrentVoltageProgress = 0;
            CurrentTimeProgress = 0;

            // Deleting the saved file stops a restart from resuming this finished test.
            File.Delete(workingFile);
            return reportFileName;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public BatteryTestWorking() {
            // If the saved test was running, Init subscribes to Program.CellsScannerDevice, so the
            // scanner must exist before construction.
            Init();
        }

        /// <summary>
        /// 开始测试
        /// </summary>
        public void TestStart() {
            // StartTime is not set here; it is read from testOption as the caller filled it in.
            TriggerFirstTest();
        }
        /// <summary>
        /// 终止测试
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void TestStop(string stopInfo = "") {
            // The timer is stopped before the report is written. A tick already waiting on the
            // lock then sees the timer disabled and returns without adding a record.
            testTimer.Stop();
            var reportfilename = DumpTestReport();//生成测试报告
            // The message string is passed as the event sender, with null event args.
            TestFinished?.Invoke("Test finished - " + stopInfo + " \nSee report file:\n" + reportfilename, null);
        }
    }
}
