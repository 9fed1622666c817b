/*
 * Copies the tree under SrcDirectory into DestDirectory on a BackgroundWorker started when the
 * form is shown, reporting a percentage to the progress bar. Cancel only sets a request that the
 * worker checks before each file, so the file in progress finishes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using GalroRa.WinMLib;

namespace Bmars3Console.UIForms
{
    /// <summary>
    /// Copies every file under SrcDirectory to DestDirectory, keeping the sub-folders, as soon as
    /// it is shown. Closes itself with OK once all are copied, with Cancel when cancelled or failed.
    /// </summary>
    public partial class FormLogFilesCopy : Form
    {
        public string SrcDirectory { get; set; }
        public string DestDirectory { get; set; }

        /// <summary>
        /// Source paths of the files copied so far.
        /// </summary>
        public List<string> CopiedFiles { get; } = new List<string>();

        public FormLogFilesCopy()
        {
            InitializeComponent();
        }

        private void OnShown(object sender, EventArgs e)
        {
            copyWorker.RunWorkerAsync();
        }

        private void CopyWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Every file is listed up front; an empty tree skips the loop and ends with OK without
            // any progress report.
            string[] files = Directory.GetFiles(SrcDirectory, "*", SearchOption.AllDirectories);
            for (int i = 0; i < files.Length; i++)
            {
                if (copyWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                // E.g. SrcDirectory "/logs" and file "/logs/day1/a.csv" give "day1/a.csv", copied
                // to DestDirectory/day1/a.csv over any file already there.
                string relativePath = files[i].Substring(SrcDirectory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string destFile = Path.Combine(DestDirectory, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(destFile));
                File.Copy(files[i], destFile, true);
                CopiedFiles.Add(files[i]);
                // Integer percent of files done: 3 files report 33, 66, 100.
                copyWorker.ReportProgress((i + 1) * 100 / files.Length);
            }
        }

        private void CopyWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBar.Value = e.ProgressPercentage;
        }

        private void CopyWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception thrown in DoWork arrives here as e.Error instead of escaping on the
            // worker thread.
            if (e.Error != null)
            {
                FormMessage.Show("Copying log files failed.\n" + e.Error.Message, Program.AssemblyTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Setting DialogResult closes the modally shown form.
            DialogResult = (e.Error == null && !e.Cancelled) ? DialogResult.OK : DialogResult.Cancel;
        }

        private void Cancel_Click(object sender, EventArgs e)
        {
            copyWorker.CancelAsync();
        }
    }
}
