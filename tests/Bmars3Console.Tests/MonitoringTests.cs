/*
 * Each test starts the whole console through RunningConsole with the simulator's values and reads
 * the forms' private controls and fields by name. It then waits for what the screen, the alarm
 * output or the log files show. Rewriting the values file or stopping the devices changes what the
 * console sees while it runs. Board lines give battery and charger current counts, and cell lines
 * give a voltage in mV and a temperature in tenths of a degree C. Several file checks run after
 * the console has been disposed.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Bmars3Console.BMARS3;
using Bmars3Console.Helpers;
using Bmars3Console.UIForms;
using OfficeOpenXml;
using Xunit;

namespace Bmars3Console.Tests
{
    /// <summary>
    /// The monitoring jobs on the running console, with the devices reporting the values given.
    /// A silent cell is failed after one batch of requests in diagnostics mode (about 8 s).
    /// </summary>
    public class MonitoringTests
    {
        /// <summary>
        /// Main board at 2000 battery and 2100 charger counts; two cells at 2.10 V and 25.0 C (77
        /// F), 4.2 V in all.
        /// </summary>
        private const string TwoCells = "board 2000 2100\ncell 1 2100 250\ncell 2 2100 250\n";

        [Theory]
        [InlineData(Configuration.HostHardware.IndustrialPC)]
        [InlineData(Configuration.HostHardware.PiPc)]
        public void CurrentsFromTheMainBoard(Configuration.HostHardware host)
        {
            // ReversePolariryAI1 flips only the battery current's sign, so the load, which is the
            // sum of both currents, is -1.3 + 5.1 = 3.8 A.
            using (RunningConsole console = new RunningConsole(TwoCells, o => { o.HostComputer = host; o.ReversePolariryAI1 = true; }))
            {
                List<string> issues = new List<string>();
                Label issue = console.Get<Label>("lblMainBoardConnectionIssue");
                // Every text the connection-issue label takes is kept, the empty one included, so
                // the order of the messages can be checked.
                issue.TextChanged += (s, e) => issues.Add(issue.Text);

                // E089_308B: 2000 counts give 1.3 A (reversed here), 2100 give 5.1 A.
                RunningConsole.WaitFor(() => console.Text("lblLoadCurrent") == "3.8 A");
                Assert.Equal("-1.3 A", console.Text("lblBatteryCurrent"));
                Assert.Equal("5.1 A", console.Text("lblChargerCurrent"));

                // 500 battery counts read as a sensor fault, so the load, the sum of both
                // currents, cannot be given and shows UNKNOWN.
                console.Devices.WriteValues("board 500 2100\n");
                RunningConsole.WaitFor(() => console.Text("lblBatteryCurrent") == "Sensor Fault");
                Assert.Equal("5.1 A", console.Text("lblChargerCurrent"));
                Assert.Equal("UNKNOWN", console.Text("lblLoadCurrent"));

                console.StopDevices();
                // With the simulator gone, the label first reports the line as not readable and
                // later as not connected, and the currents then show ---.
                RunningConsole.WaitFor(() => issues.Contains("Internal Communications Error. Not connected."));
                Assert.Equal("Internal Communications Error. Not readable.", issues.First(t => t != ""));
                Assert.True(issue.Visible);
                Assert.Equal("---", console.Text("lblBatteryCurrent"));
            }
        }

        [Fact]
        public void CellsGridShowsEachCellsStateAndTheTotalVoltage()
        {
            // Cell 1 normal, 2 in the high-voltage warning band, 3 under the low voltage limit and
            // in the high-temperature warning band (38.1 C = 100.6 F), 4 silent, 5 answering zero
            // voltage and temperature.
            string values = "cell 1 2100 250\ncell 2 2390 250\ncell 3 1950 381\n";
            using (RunningConsole console = new RunningConsole(values + "cell 4 none\ncell 5 0 0\n", o => { o.CellsCount = 5; o.DiagnosticsMode = true; }))
            {
                PictureBox[,] pics = console.Get<PictureBox[,]>("StatusPic");
                Label[,] labels = console.Get<Label[,]>("StatusLabel");
                Dictionary<int, Image> icons = console.Get<Dictionary<int, Image>>("StatusIcons");
                // Waits for the failed-cell message and for cell 5's label to hold a scan result,
                // so all five cells have been scanned.
                RunningConsole.WaitFor(() => console.Text("lblMessageInfo") == "UNKNOWN BATTERY VOLTAGE" && labels[4, 0].Tag != null);

                // Cells 1 to 3 must show the images stored under keys 0, 300 and 103.
                Assert.Equal(new[] { 0, 300, 103 }, Enumerable.Range(0, 3).Select(i => icons.Single(k => k.Value == pics[i, 0].Image).Key));
                // A cell that does not answer and one answering zero voltage and temperature are
                // both marked failed.
                Assert.True(labels[3, 0].Tag is CellScanResultEventArgs failed && failed.IsFailed);
                Assert.True(labels[4, 0].Tag is CellScanResultEventArgs zero && zero.IsFailed);
                // A failed cell shows an image that is not among the status icons and changes
                // within a second. Any failed cell keeps the total voltage at --.
                Image shown = pics[3, 0].Image;
                Assert.DoesNotContain(shown, icons.Values);
                RunningConsole.WaitFor(() => pics[3, 0].Image != shown, 1000);
                Assert.Equal("--", console.Text("lblBatteryVoltage"));

                console.Devices.WriteValues(values + "cell 4 2100 250\ncell 5 2100 250\n");
                // With all cells answering, the total is 2.10 + 2.39 + 1.95 + 2.10 + 2.10 = 10.64
                // V, shown as 10.6 V, and cell 4 gets the icon under key 0.
                RunningConsole.WaitFor(() => console.Text("lblBatteryVoltage") == "10.6 V" && pics[3, 0].Image == icons[0]);
                Assert.Equal("", console.Text("lblMessageInfo"));
            }
        }

        [Fact]
        public void LostCellsLineIsReportedOnceClosedForAMinute()
        {
            using (RunningConsole console = new RunningConsole(TwoCells))
            {
                CellsScanner scanner = Program.CellsScannerDevice;
                // 4.2 V shows that the cells line works before the simulator stops.
                RunningConsole.WaitFor(() => console.Text("lblBatteryVoltage") == "4.2 V");

                console.StopDevices();
                RunningConsole.WaitFor(() => !scanner.IsComPortOpened);
                // 1.5 s after the port closed there is still no message. Moving ComPortClosedAt
                // back 61 s makes the next check see it closed for over a minute.
                RunningConsole.Run(1500);
                Assert.Equal("", console.Text("lblMessageInfo"));
                RunningConsole.Set(scanner, "ComPortClosedAt", DateTime.Now.AddSeconds(-61));
                RunningConsole.WaitFor(() => console.Text("lblMessageInfo") == "SERIAL PORT IS MISSING (OR FAILED)");
            }
        }

        [Fact]
        public void CellClickShowsItsValuesOrThatItCannotBeRead()
        {
            using (RunningConsole console = new RunningConsole("cell 1 2100 250\ncell 2 none\n", o => o.DiagnosticsMode = true))
            {
                Label[,] labels = console.Get<Label[,]>("StatusLabel");
                // Waits until both cells have a scan result, cell 2's being its failure.
                RunningConsole.WaitFor(() => labels[1, 0].Tag != null && labels[0, 0].Tag != null);

                // 2100 mV and 250 give 2.10 V and 77.0 °F; clicking the failed cell gives the
                // communication message instead.
                Assert.Equal("Voltage: 2.10 V\n\nTemperature: 77.0 ° F", RunningConsole.ClickForMessage(labels[0, 0]));
                Assert.Equal("Cannot read cell's status.\nCommunication issue.", RunningConsole.ClickForMessage(labels[1, 0]));
            }
        }

        [Fact]
        public void EveryScanAddsARowToTheHourlySpreadsheet()
        {
            List<object[]> rows = new List<object[]>();
            int scans = 0;
            using (RunningConsole console = new RunningConsole("board 2000 2100\ncell 1 2100 250\ncell 2 none\n", o => o.DiagnosticsMode = true))
            {
                Program.CellsScannerDevice.AllCellsScan += (s, e) => scans++;
                // Cell 2 is silent for the first scan only, so the first row logs it as Failed.
                // The values then change, and the wait runs until cell 2 has been read and at
                // least three scans are done.
                RunningConsole.WaitFor(() => scans == 1);
                console.Devices.WriteValues(TwoCells);
                RunningConsole.WaitFor(() => Program.CellsScannerDevice.CellsStatus[1].IsRead && scans >= 3);
            }

            // Each hour has its own file: <LogValuesFile>-yyyyMMdd-HH.xlsx.
            string dir = Program.Cfg.Options.LogValuesDir;
            // The names carry the date and hour, so sorting them puts the rows of any hours
            // crossed during the test in time order.
            foreach (string file in Directory.GetFiles(dir).Where(f => Regex.IsMatch(Path.GetFileName(f), @"^BMARS3-\d{8}-\d{2}\.xlsx$")).OrderBy(f => f))
            {
                using (ExcelPackage package = new ExcelPackage(new FileInfo(file)))
                {
                    ExcelWorksheet ws = package.Workbook.Worksheets[1];
                    Assert.Equal(new object[] { "Timestamp", "Battery Current (A)", "Charger Current (A)", "Load Current (A)", "M1:Volt (V)", "M1:Temp (F)", "M2:Volt (V)", "M2:Temp (F)" },
                        Enumerable.Range(1, 8).Select(c => ws.Cells[1, c].Value));
                    Assert.Null(ws.Cells[1, 9].Value);
                    for (int r = 2; ws.Cells[r, 1].Value != null; r++)
                        rows.Add(Enumerable.Range(1, 8).Select(c => ws.Cells[r, c].Value).ToArray());
                }
            }
            // One row per AllCellsScan event, counted across all hourly files.
            Assert.Equal(scans, rows.Count);
            Assert.Equal(new object[] { 2.1, 77.0, "Failed", "Failed" }, rows[0].Skip(4));
            Assert.Equal(new object[] { 2.1, 77.0, 2.1, 77.0 }, rows.Last().Skip(4));
            // Currents of 1.3 A battery, 5.1 A charger and 6.4 A load, rounded to one place.
            Assert.Equal(new[] { 1.3, 5.1, 6.4 }, rows.Last().Skip(1).Take(3).Select(v => Math.Round((double)v, 1)));
        }

        [Fact]
        public void VoltageHistoryChartShowsEachPeriod()
        {
            TestProgram.Setup();
            string db = Path.Combine(Program.Cfg.Options.LogValuesDir, Program.Cfg.Options.VoltageDbFile);
            Directory.CreateDirectory(Program.Cfg.Options.LogValuesDir);
            Assert.True(SQLiteHelpers.CreateVoltageDb(db, out _));
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + db))
            {
                connection.Open();
                // Three rows of 40.5 V logged 3, 20 and 60 days ago, with LoggedAt stored in
                // ticks.
                foreach (int days in new[] { 3, 20, 60 })
                {
                    SQLiteCommand insert = new SQLiteCommand("INSERT INTO BatteryVoltage (LoggedAt, Voltage) VALUES (@at, 40.5)", connection);
                    insert.Parameters.AddWithValue("@at", DateTime.Now.AddDays(-days).Ticks);
                    insert.ExecuteNonQuery();
                }
            }
            // Periods: last day, week, month, three months.
            Assert.Equal(new[] { 0, 1, 2, 3 }, ChartPoints(out bool noDataShown).Select(p => p.Length));
            Assert.True(noDataShown);

            using (RunningConsole console = new RunningConsole(TwoCells))
            {
                // The path is read again from the configuration the running console uses before
                // waiting for three logged samples.
                db = Path.Combine(Program.Cfg.Options.LogValuesDir, Program.Cfg.Options.VoltageDbFile);
                RunningConsole.WaitFor(() => File.Exists(db) && SQLiteHelpers.GetVoltageRecordSet(db, 0, DateTime.Now.Ticks, out _).Count >= 3);
            }
            int scans = SQLiteHelpers.GetVoltageRecordSet(db, 0, DateTime.Now.Ticks, out _).Count;

            double[][] periods = ChartPoints(out noDataShown);
            Assert.False(noDataShown);
            // Every period then shows only the console's samples, 4.2 V each (2 × 2.1 V), and none
            // of the 40.5 V rows.
            Assert.All(periods, p => Assert.Equal(Enumerable.Repeat(4.2, scans), p));
        }

        /// <summary>
        /// Opens the chart window and returns its points for each period, and whether the
        /// "No Data" message (the only red on the chart) was drawn for the first.
        /// </summary>
        private static double[][] ChartPoints(out bool noDataShown)
        {
            // The chart is drawn to a bitmap while the first period is selected, and every pixel
            // is compared with pure red. Then each period index is selected in turn and series 0's
            // Y values are read right after.
            using (FormVoltageChart form = new FormVoltageChart())
            {
                form.Show();
                Chart chart = RunningConsole.Get<Chart>(form, "_ctrlVoltageChart");
                ComboBox period = RunningConsole.Get<ComboBox>(form, "_ctrlPeriod");
                using (Bitmap bitmap = new Bitmap(chart.Width, chart.Height))
                {
                    chart.DrawToBitmap(bitmap, new Rectangle(Point.Empty, chart.Size));
                    noDataShown = Enumerable.Range(0, bitmap.Width).Any(x => Enumerable.Range(0, bitmap.Height).Any(y => bitmap.GetPixel(x, y).ToArgb() == Color.Red.ToArgb()));
                }
                return Enumerable.Range(0, 4).Select(i =>
                {
                    period.SelectedIndex = i;
                    return chart.Series[0].Points.Select(p => p.YValue).ToArray();
                }).ToArray();
            }
        }

        [Fact]
        public void DailyReportAfterMidnightHoldsTheDaysMinimaAndMaxima()
        {
            using (RunningConsole console = new RunningConsole(TwoCells))
            {
                // A 6.4 A load (1.3 + 5.1) confirms the first values are in before they change.
                RunningConsole.WaitFor(() => console.Text("lblLoadCurrent") == "6.4 A");
                // Swapping the board counts gives battery 5.1 A and charger 1.3 A, still a 6.4 A
                // load; cell 1 rises to 2.2 V and 30.0 C (86 F).
                console.Devices.WriteValues("board 2100 2000\ncell 1 2200 300\ncell 2 2100 250\n");
                RunningConsole.WaitFor(() => console.Text("lblBatteryCurrent") == "5.1 A" && console.Text("lblChargerCurrent") == "1.3 A"
                    && console.Get<Label[,]>("StatusLabel")[0, 0].Tag is CellScanResultEventArgs cell && cell.Voltage == 2200);

                // The report is written on the first timer tick of another day.
                RunningConsole.Set(console.Get<DailyReport>("DailyReport"), "LastTimeReportWritten", DateTime.Now.AddDays(-1));
                RunningConsole.WaitFor(() => Directory.GetFiles(Program.Cfg.Options.LogValuesDir, "BMARS3-Daily-*.xlsx").Length == 1);
            }

            string file = Directory.GetFiles(Program.Cfg.Options.LogValuesDir, "BMARS3-Daily-*.xlsx").Single();
            Assert.Matches(@"BMARS3-Daily-\d{8}\.xlsx$", file);
            using (ExcelPackage package = new ExcelPackage(new FileInfo(file)))
            {
                ExcelWorksheet ws = package.Workbook.Worksheets[1];
                Func<int, object[]> row = r => Enumerable.Range(1, 5).Select(c => ws.Cells[r, c].Value is double d ? Math.Round(d, 1) : ws.Cells[r, c].Value).ToArray();
                // Rows 2 to 4 hold each current's minimum and maximum for the day: battery and
                // charger both saw 1.3 and 5.1 A, the load only 6.4 A.
                Assert.Equal(new object[] { "Battery Current", 1.3, 5.1, null, null }, row(2));
                Assert.Equal(new object[] { "Charge Current", 1.3, 5.1, null, null }, row(3));
                Assert.Equal(new object[] { "Load Current", 6.4, 6.4, null, null }, row(4));
                Assert.Equal(new object[] { "Cell #", "Min Voltage (V)", "Max Voltage (V)", "Min Temperature (F)", "Max Temperature (F)" }, row(6));
                // Row 6 heads the cell rows. Cell 1 ranged from 2.1 to 2.2 V and 77 to 86 F, cell
                // 2 stayed at 2.1 V and 77 F, and row 9 is empty since there are two cells.
                Assert.Equal(new object[] { 1.0, 2.1, 2.2, 77.0, 86.0 }, row(7));
                Assert.Equal(new object[] { 2.0, 2.1, 2.1, 77.0, 77.0 }, row(8));
                Assert.Null(ws.Cells[9, 1].Value);
            }
        }

        [Fact]
        public void AlarmButtonAndBoardOutput()
        {
            // Cell 1 at 2450 mV starts the alarm.
            using (RunningConsole console = new RunningConsole("board 2000 2100\ncell 1 2450 250\ncell 2 2100 250\n"))
            {
                PictureBox button = console.Get<PictureBox>("picAlarmButton");
                // Counts the simulator's log lines for writes of the given state to coil 3 on TCP
                // unit 1: a 0 is written when the alarm comes on, a 1 when the button clears it.
                Func<string, int> outputs = state => Regex.Matches(console.Devices.Log, "alarm output \\(coil 3, TCP unit 1\\) -> " + state).Count;
                RunningConsole.WaitFor(() => button.Visible && outputs("0") == 1);

                // The alarm stays until the button is pressed, even with the cell back in range.
                console.Devices.WriteValues(TwoCells);
                RunningConsole.WaitFor(() => Program.CellsScannerDevice.CellsStatus[0].Voltage == 2100);
                RunningConsole.Run(1500);
                Assert.True(button.Visible);
                int resets = outputs("1");
                // The button is a PictureBox, so the click is made by calling its protected
                // OnClick.
                RunningConsole.Call(button, "OnClick", EventArgs.Empty);
                RunningConsole.WaitFor(() => !button.Visible && outputs("1") == resets + 1);

                // Cell 2's temperature reading of 410 (41.0 C) brings the alarm back, and a second
                // 0 is written.
                console.Devices.WriteValues("board 2000 2100\ncell 1 2100 250\ncell 2 2100 410\n");
                RunningConsole.WaitFor(() => button.Visible && outputs("0") == 2);
            }
        }
    }
}
