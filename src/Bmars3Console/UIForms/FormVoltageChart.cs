/*
 * Shows a borderless, topmost, maximized window that charts total battery voltage read from a
 * SQLite file over a period chosen in a combo box. OnLoad gets the logger, starts a five-minute
 * self-close timer, builds the chart and then sets the period index to 0, which raises
 * SelectedIndexChanged and so runs the first UpdateChart. UpdateChart reads records under
 * Program.DbLock, refills the one series and sets _IsDataPresent, which the post-paint handler
 * checks to decide whether to draw a no-data message over the chart.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Bmars3Console.Helpers;
using System.IO;
using NLog;
using System.Drawing;

namespace Bmars3Console.UIForms
{
    public partial class FormVoltageChart : Form
    {
        Logger Log;

        public FormVoltageChart()
        {
            InitializeComponent();
        }

        void OnLoad(object sender, EventArgs e)
        {
            Log = LogManager.GetLogger("CHART");
            // 300000 ms is five minutes; nothing restarts the timer, so the form closes five
            // minutes after loading even while it is in use.
            _ctrlCloseTimer.Interval = 300000;
            _ctrlCloseTimer.Tick += CloseTimerTick;
            _ctrlCloseTimer.Start();
            // SetupChart must run before the index is set, because the index change calls
            // UpdateChart, which relies on Series[0] and ChartAreas[0] created there.
            SetupChart();
            _ctrlPeriod.SelectedIndex = 0;
        }

        private void CloseTimerTick(object sender, EventArgs e)
        {
            // Stopping first keeps the timer from ticking again while the form is closing.
            _ctrlCloseTimer.Stop();
            Close();
        }

        private void SetupChart()
        {
            // The designer's area, series and title are removed so that index 0 always means the
            // area and series added below.
            _ctrlVoltageChart.ChartAreas.Clear();
            _ctrlVoltageChart.Series.Clear();
            _ctrlVoltageChart.Titles.Clear();
            _ctrlVoltageChart.Titles.Add("Total Battery Voltage");
            _ctrlVoltageChart.Titles[0].Font = new Font("Microsoft Sans Serif", 16F, FontStyle.Bold);
            _ctrlVoltageChart.ChartAreas.Add(new ChartArea { Name = "ca1" });
            _ctrlVoltageChart.ChartAreas[0].AxisX.MajorGrid.Enabled = false;
            _ctrlVoltageChart.ChartAreas[0].AxisY.MajorGrid.Enabled = false;
            _ctrlVoltageChart.ChartAreas[0].AxisX.MajorGrid.LineDashStyle = ChartDashStyle.Dash;
            _ctrlVoltageChart.ChartAreas[0].AxisX.MajorGrid.LineColor = Color.Gray;
            _ctrlVoltageChart.ChartAreas[0].AxisX.MajorTickMark.Enabled = false;
            _ctrlVoltageChart.ChartAreas[0].AxisY.MajorTickMark.Enabled = false;
            _ctrlVoltageChart.ChartAreas[0].AxisY.IsInterlaced = true;
            _ctrlVoltageChart.ChartAreas[0].AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dash;
            _ctrlVoltageChart.ChartAreas[0].AxisY.MajorGrid.LineColor = Color.Gray;
            _ctrlVoltageChart.ChartAreas[0].AxisY.MajorGrid.LineWidth = 1;
            _ctrlVoltageChart.Series.Add(new Series());
            // Each point added in UpdateChart gets its own tooltip string as well.
            _ctrlVoltageChart.Series[0].ToolTip = "#AXISLABEL\rVoltage: #VAL";
            _ctrlVoltageChart.Series[0].ChartArea = _ctrlVoltageChart.ChartAreas[0].Name;
            _ctrlVoltageChart.Series[0].ChartType = SeriesChartType.Line;
            _ctrlVoltageChart.Series[0].Color = Color.Green;
            _ctrlVoltageChart.Series[0].BorderWidth = 2;
            _ctrlVoltageChart.Series[0].MarkerBorderColor = Color.Green;
            _ctrlVoltageChart.Series[0].MarkerBorderWidth = 2;
            _ctrlVoltageChart.Series[0].MarkerColor = Color.Green;
            _ctrlVoltageChart.Series[0].MarkerSize = 3;
            _ctrlVoltageChart.Series[0].MarkerStyle = MarkerStyle.Circle;
            _ctrlVoltageChart.Series[0].LegendText = "Voltage (V)";
            // SetupChart runs once, from OnLoad, so this handler is attached only once.
            _ctrlVoltageChart.PostPaint += OnChartPostPaint;
        }

        private void OnChartPostPaint(object sender, ChartPaintEventArgs e)
        {
            // PostPaint is raised for several chart elements; drawing only for the chart area
            // paints the message once per paint.
            if (e.ChartElement is ChartArea == false)
                return;

            // The flag starts false, so the message shows until a read returns at least one
            // record.
            if (_IsDataPresent == true)
                return;

            Graphics dg = e.ChartGraphics.Graphics;

            int width = _ctrlVoltageChart.Size.Width;
            int height = _ctrlVoltageChart.Size.Height;

            string strMsg = "No Data for Select period";
            Font msgFnt = new Font(FontFamily.GenericSansSerif, 24, FontStyle.Bold);
            Brush msgBrush = new SolidBrush(Color.Red);

            SizeF msgsz = dg.MeasureString(strMsg, msgFnt);
            // Centres on the whole control, not the plot area: with width 860 and a 300-pixel-wide
            // message, x = 430 - 150 = 280.
            Point po = new Point((int)(width / 2 - msgsz.Width / 2), (int)(height / 2 - msgsz.Height / 2));

            dg.DrawString(strMsg, msgFnt, msgBrush, po);
            msgFnt.Dispose();
            msgBrush.Dispose();
        }

        bool _IsDataPresent = false;

        private void OnClosed(object sender, FormClosedEventArgs e)
        {
        }

        private void UpdateChart()
        {
            // When the file is missing, the method returns early, leaving existing points and
            // _IsDataPresent unchanged.
            string dbFName = Program.Cfg.Options.LogValuesDir + "\\" + Program.Cfg.Options.VoltageDbFile;
            if (File.Exists(dbFName) == false)
                return;
            DateTime t = DateTime.Now;
            Int64 endTicks = t.Ticks;
            Int64 startTicks = 0;
            int ind = _ctrlPeriod.SelectedIndex;
            // Index -1 or any value outside 0 to 3 falls to the one-day default. AddMonths moves
            // by calendar months and clamps the day to the month's length.
            switch (ind)
            {
                case 0:
                default:
                    t = DateTime.Now;
                    t = t.AddDays(-1.0);
                    startTicks = t.Ticks;
                    break;
                case 1:
                    t = DateTime.Now;
                    t = t.AddDays(-7.0);
                    startTicks = t.Ticks;
                    break;
                case 2:
                    t = DateTime.Now;
                    t = t.AddMonths(-1);
                    startTicks = t.Ticks;
                    break;
                case 3:
                    t = DateTime.Now;
                    t = t.AddMonths(-3);
                    startTicks = t.Ticks;
                    break;
            }

            List<VoltageRecord> vl = null;
            // Reads are serialised with any other code that locks Program.DbLock on the same
            // database.
            lock (Program.DbLock)
            {
                string strErr = null;
                vl = SQLiteHelpers.GetVoltageRecordSet(dbFName, startTicks, endTicks, out strErr);
                // An error is only logged; vl is still used below if it is not null.
                if (strErr != null)
                {
                    Log.Error("GetVoltageRecordSet from [" + dbFName + "] failed.");
                    Log.Error("Exception: " + strErr + ".");
                }
            }
            // A null result keeps the previous points and flag.
            if (vl != null)
            {
                if (vl.Count > 0)
                    _IsDataPresent = true;
                else
                    _IsDataPresent = false;
                _ctrlVoltageChart.Series[0].Points.Clear();
                _ctrlVoltageChart.ChartAreas[0].AxisY.LabelStyle.Format = "0.00V";
                foreach (VoltageRecord v in vl)
                {
                    int ndx = _ctrlVoltageChart.Series[0].Points.AddY(v.Voltage);
                    // The axis label holds only the time of day, with no date.
                    _ctrlVoltageChart.Series[0].Points[ndx].AxisLabel = v.LogAt.ToShortTimeString();
                    _ctrlVoltageChart.Series[0].Points[ndx].ToolTip = string.Format("{0}\rVoltage: {1}V", v.LogAt.ToShortTimeString(), v.Voltage);
                }
            }
        }

        /// <summary>
        /// Runs both on user selection and on the assignment in OnLoad.
        /// </summary>
        private void _ctrlPeriod_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateChart();
        }
    }
}
