using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalroRa.WinMLib
{
    /// <summary>
    /// A message box that stays above the kiosk's top-most windows.
    /// </summary>
    public class FormMessage : Form
    {
        private readonly Label lblText;
        private readonly FlowLayoutPanel panelButtons;

        public FormMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            TopMost = true;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Font = new Font(FontFamily.GenericSansSerif, 14F);

            PictureBox picIcon = new PictureBox { Size = new Size(32, 32), Location = new Point(16, 16), Image = IconOf(icon)?.ToBitmap() };
            lblText = new Label { Text = text, AutoSize = true, MaximumSize = new Size(600, 0), Location = new Point(64, 16) };
            panelButtons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, Padding = new Padding(8) };

            foreach (DialogResult result in ResultsOf(buttons))
            {
                Button button = new Button { Text = result.ToString(), DialogResult = result, AutoSize = true, MinimumSize = new Size(100, 40) };
                panelButtons.Controls.Add(button);
                if (result == DialogResult.Cancel || result == DialogResult.No || buttons == MessageBoxButtons.OK)
                {
                    CancelButton = button;
                }
            }

            Controls.Add(picIcon);
            Controls.Add(lblText);
            Controls.Add(panelButtons);
            Padding = new Padding(0, 0, 16, lblText.PreferredHeight + 32);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (FormMessage frm = new FormMessage(text, caption, buttons, icon))
            {
                return frm.ShowDialog();
            }
        }

        // Buttons are listed right to left.
        private static DialogResult[] ResultsOf(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: return new[] { DialogResult.Cancel, DialogResult.OK };
                case MessageBoxButtons.AbortRetryIgnore: return new[] { DialogResult.Ignore, DialogResult.Retry, DialogResult.Abort };
                case MessageBoxButtons.YesNoCancel: return new[] { DialogResult.Cancel, DialogResult.No, DialogResult.Yes };
                case MessageBoxButtons.YesNo: return new[] { DialogResult.No, DialogResult.Yes };
                case MessageBoxButtons.RetryCancel: return new[] { DialogResult.Cancel, DialogResult.Retry };
                default: return new[] { DialogResult.OK };
            }
        }

        private static Icon IconOf(MessageBoxIcon icon)
        {
            switch (icon)
            {
                case MessageBoxIcon.Error: return SystemIcons.Error;
                case MessageBoxIcon.Warning: return SystemIcons.Warning;
                case MessageBoxIcon.Question: return SystemIcons.Question;
                case MessageBoxIcon.Information: return SystemIcons.Information;
                default: return null;
            }
        }
    }
}
