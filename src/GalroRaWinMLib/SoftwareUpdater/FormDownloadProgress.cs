using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalroRa.WinMLib.SoftwareUpdater
{
    /// <summary>
    /// Shows the download's progress. Cancel closes it with DialogResult.Cancel; ProgressClose
    /// closes it with DialogResult.OK. Both members may be called from a worker thread.
    /// </summary>
    public class FormDownloadProgress : Form
    {
        private readonly ProgressBar progressBar;
        private readonly Button btnCancel;
        private bool closeRequested;

        public FormDownloadProgress()
        {
            Text = "Downloading update";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(400, 90);
            ControlBox = false;
            TopMost = true;

            progressBar = new ProgressBar { Location = new Point(12, 12), Size = new Size(376, 23), Minimum = 0, Maximum = 100 };
            btnCancel = new Button { Text = "Cancel", Location = new Point(313, 50), Size = new Size(75, 28), DialogResult = DialogResult.Cancel };
            Controls.Add(progressBar);
            Controls.Add(btnCancel);
            CancelButton = btnCancel;

            // A close asked for before the window was shown takes effect once it is.
            Shown += (s, e) => { if (closeRequested) ProgressClose(); };
        }

        public void PerformStep(int percent)
        {
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)(() => PerformStep(percent)));
                return;
            }
            progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, percent));
        }

        public void ProgressClose()
        {
            closeRequested = true;
            if (!IsHandleCreated || IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)ProgressClose);
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
