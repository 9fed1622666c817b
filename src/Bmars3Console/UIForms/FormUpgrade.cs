/*
 * Lists the configured cells as checkable monitors and shows the upgrade status that
 * Program.FirmwareUpgradeTask shares with its worker. While the window is open it subscribes to
 * the task's step events; these arrive on the worker thread and are passed to the UI thread before
 * ShowStatus redraws the list and switches Start and Cancel. Start fills the shared status object,
 * and the worker picks the job up from it. Cancel signals the token, then polls until the worker
 * leaves the running state.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bmars3Console.BMARS3;

namespace Bmars3Console.UIForms
{
    /// <summary>
    /// Hands a firmware file and the chosen monitors to Program.FirmwareUpgradeTask and shows its
    /// steps. Closing the window leaves a running upgrade going.
    /// </summary>
    public partial class FormUpgrade : Form
    {
        public FormUpgrade()
        {
            InitializeComponent();
        }

        private void OnLoad(object sender, EventArgs e)
        {
            // One item per configured cell, in cell order, so an item's index is its cell index
            // and Start_Click can map checked indexes back through the same MapCellNumberToRtu.
            for (int i = 0; i < Program.Cfg.Options.CellsCount; i++)
            {
                clbMonitors.Items.Add(string.Format("Cell {0} (RTU {1})", i + 1, CellsScanner.MapCellNumberToRtu(i)));
            }

            txtFile.Text = Program.FirmwareUpgradeTask.UpgradeProcessStatus.FirmwareFile;
            // Shows the current state at once, before any step event arrives, whether or not an
            // upgrade is already running.
            ShowStatus(Program.FirmwareUpgradeTask.UpgradeProcessStatus.Clone());
            Program.FirmwareUpgradeTask.FirmwareUpgradeStep += OnFirmwareUpgradeStep;
        }

        private void OnClosed(object sender, FormClosedEventArgs e)
        {
            // Without this the task would keep calling back into a closed form, and BeginInvoke
            // throws once the window handle is gone.
            Program.FirmwareUpgradeTask.FirmwareUpgradeStep -= OnFirmwareUpgradeStep;
        }

        /// <summary>
        /// Raised on the upgrade worker thread.
        /// </summary>
        private void OnFirmwareUpgradeStep(object sender, FirmwareUpgradeStepEventArgs e)
        {
            // Controls may only be touched on the UI thread; BeginInvoke queues the redraw there
            // without making the worker wait for it.
            BeginInvoke((MethodInvoker)(() => ShowStatus(e.Status)));
        }

        private void ShowStatus(FirmwareUpgradeStatus status)
        {
            lvStatus.BeginUpdate();
            lvStatus.Items.Clear();
            foreach (FirmwareUpgradeStatus.MonitorStatus monitor in status.Monitors)
            {
                // One row per monitor: RTU, stage name, progress with a percent sign, and the
                // error on a single line; a null error leaves the last column empty.
                lvStatus.Items.Add(new ListViewItem(new[] { monitor.Rtu.ToString(), monitor.Stage.ToString(), monitor.Progress + " %", monitor.ErrorMessage?.Replace('\n', ' ') }));
            }
            lvStatus.EndUpdate();

            // Start comes back as soon as every monitor is done, even while IsInProgress is still
            // true.
            bool running = status.IsInProgress && !status.IsAllDone;
            btnStart.Enabled = !running;
            btnCancel.Enabled = running;
        }

        private void Browse_Click(object sender, EventArgs e)
        {
            if (openFileDialog.ShowDialog(this) == DialogResult.OK)
            {
                txtFile.Text = openFileDialog.FileName;
            }
        }

        private void Start_Click(object sender, EventArgs e)
        {
            List<int> rtus = new List<int>();
            // Checked indexes are cell indexes from OnLoad. With nothing checked, Reset receives
            // an empty array.
            foreach (int cellIndex in clbMonitors.CheckedIndices)
            {
                rtus.Add(CellsScanner.MapCellNumberToRtu(cellIndex));
            }

            // IsInProgress goes last: the worker starts on it and reads the file and token.
            FirmwareUpgradeStatus status = Program.FirmwareUpgradeTask.UpgradeProcessStatus;
            status.Reset(rtus.ToArray());
            status.FirmwareFile = txtFile.Text;
            status.CancellationTokenSource = new CancellationTokenSource();
            status.IsInProgress = true;
            // Redraws right away, because the worker may not have raised a step yet.
            ShowStatus(status.Clone());
        }

        /// <summary>
        /// The worker resets the status once it sees the cancellation, without an event, so the
        /// window waits for that before offering Start again.
        /// </summary>
        private async void Cancel_Click(object sender, EventArgs e)
        {
            FirmwareUpgradeStatus status = Program.FirmwareUpgradeTask.UpgradeProcessStatus;
            btnCancel.Enabled = false;
            status.CancellationTokenSource?.Cancel();

            // Polls every 100 ms. The await keeps the window responsive while the worker notices
            // the cancellation and resets the status.
            while (status.IsInProgress && !status.IsAllDone)
            {
                await Task.Delay(100);
            }

            foreach (ListViewItem item in lvStatus.Items)
            {
                // Compares the text ShowStatus wrote with Stage.ToString(), so it only matches
                // while the stage names equal these enum member names. Rows in any other stage
                // become Cancelled.
                if (item.SubItems[1].Text != nameof(FirmwareUpgradeStatus.UpgradeStage.Completed) && item.SubItems[1].Text != nameof(FirmwareUpgradeStatus.UpgradeStage.Failed))
                {
                    item.SubItems[1].Text = "Cancelled";
                }
            }
            btnStart.Enabled = true;
            btnCancel.Enabled = false;
        }
    }
}
