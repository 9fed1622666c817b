/*
 * Shows a live table of each cell's status, voltage, temperature and request timing from the cells
 * scanner, plus the hall sensor averages from the main window. OnLoad fills the table once and
 * starts a one-second timer whose ticks refresh it, and closing stops the timer. Buttons reset the
 * scanner's statistics or hide the console through the main window.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Bmars3Console.BMARS3;

namespace Bmars3Console.UIForms
{
    public partial class FormDiagnosticInfo : Form
    {
        public FormDiagnosticInfo()
        {
            InitializeComponent();
        }

        void OnLoad(object sender, EventArgs e)
        {
            // Filled at once so the table is not blank until the first tick.
            UpdateInfo();
            _ctrlUpdateTimer.Start();
        }

        private void OnClosed(object sender, FormClosedEventArgs e)
        {
            // A closed modal form is hidden, not disposed, so the timer would keep ticking.
            _ctrlUpdateTimer.Stop();
        }

        private void UpdateTimer_Tick(object sender, EventArgs e)
        {
            UpdateInfo();
        }

        private void UpdateInfo()
        {
            // The scanner thread may resize the list meanwhile, so a copy is shown.
            CellStatus[] cells = Program.CellsScannerDevice.CellsStatus.ToArray();

            lvCells.BeginUpdate();
            // Rows are added or removed at the end so their count follows the scanner; e.g. 24
            // rows and 20 cells removes the last 4. New rows get one empty text per column so
            // every SubItems index used below exists.
            while (lvCells.Items.Count > cells.Length)
                lvCells.Items.RemoveAt(lvCells.Items.Count - 1);
            while (lvCells.Items.Count < cells.Length)
                lvCells.Items.Add(new ListViewItem(Enumerable.Repeat("", lvCells.Columns.Count).ToArray()));

            for (int i = 0; i < cells.Length; i++)
            {
                CellStatus cell = cells[i];
                double[] times = cell.RequestTime.ToArray();
                // The min/max sentinels and MinValue mean no successful request yet.
                string[] texts =
                {
                    cell.CellNumber.ToString(),
                    cell.Status.ToString(),
                    cell.VoltageAsVolt.ToString("0.000"),
                    cell.TemperatureAsF.ToString("0.0"),
                    cell.PassedRequests.ToString(),
                    cell.FailedRequests.ToString(),
                    cell.RequestMinTime == int.MaxValue ? "" : cell.RequestMinTime.ToString("0"),
                    times.Length == 0 ? "" : times.Average().ToString("0"),
                    cell.RequestMaxTime == int.MinValue ? "" : cell.RequestMaxTime.ToString("0"),
                    cell.ReachedFailures.ToString(),
                    cell.LastSuccessRequest == DateTime.MinValue ? "" : cell.LastSuccessRequest.ToString("yyyy-MM-dd HH:mm:ss")
                };
                // The texts follow the designer's column order, one per column; only texts that
                // differ are assigned, so unchanged cells are not rewritten every second.
                for (int j = 0; j < texts.Length; j++)
                {
                    if (lvCells.Items[i].SubItems[j].Text != texts[j])
                        lvCells.Items[i].SubItems[j].Text = texts[j];
                }
            }
            lvCells.EndUpdate();

            // Program.MainForm is null until Main creates it.
            if (Program.MainForm != null && Program.MainForm.IsAvgValueOfHallSensorsReady)
            {
                int ai1Value, ai2Value;
                // Read only after the ready flag is set, so the label stays empty until the main
                // window has averages.
                Program.MainForm.GetLatestAvgValueOfHallSensors(out ai1Value, out ai2Value);
                lblHallSensors.Text = string.Format("Hall sensors (raw average): AI1 = {0}, AI2 = {1}", ai1Value, ai2Value);
            }
            else
            {
                lblHallSensors.Text = "";
            }
        }

        private void ResetStatistics_Click(object sender, EventArgs e)
        {
            Program.CellsScannerDevice.ResetStatistic();
        }

        private void HideConsole_Click(object sender, EventArgs e)
        {
            // Safe to call before the main window exists, since the null-conditional call does
            // nothing then and the form still closes.
            Program.MainForm?.GotoHideStatus();
            Close();
        }
    }
}
