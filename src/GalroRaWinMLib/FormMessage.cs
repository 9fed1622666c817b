/*
 * Builds a fixed dialog in code: an icon, a label that word-wraps at up to 600 px, and a row of
 * buttons aligned to the right edge. Every size is worked out from the measured text. Show creates
 * the dialog, runs it modally and disposes it.
 */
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
        public FormMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            TopMost = true;
            // Must be set before MeasureText, which measures with this font.
            Font = new Font(FontFamily.GenericSansSerif, 14F);

            // A width of 600 with a height of 0 wraps the text at 600 px and lets the height grow
            // as needed.
            Size textSize = TextRenderer.MeasureText(text, Font, new Size(600, 0), TextFormatFlags.WordBreak);
            Controls.Add(new PictureBox { Size = new Size(32, 32), Location = new Point(16, 16), Image = IconOf(icon)?.ToBitmap() });
            Controls.Add(new Label { Text = text, Location = new Point(64, 16), Size = textSize });

            DialogResult[] results = ResultsOf(buttons);
            // The buttons sit below the taller of the text and the 32 px icon, with 16 px margins.
            // For example, a text 50 px high gives 32 + 50 = 82.
            int buttonsY = 32 + Math.Max(textSize.Height, 32);
            // Wide enough for the label (64 px from the left plus a 16 px margin) or for the
            // buttons at a 126 px stride. For example, three buttons give 16 + 378 = 394.
            int width = Math.Max(80 + textSize.Width, 16 + results.Length * 126);
            for (int i = 0; i < results.Length; i++)
            {
                // i = 0 is placed at width - 126, so the first result is the rightmost button. Its
                // text is the enum name, for example "Cancel".
                Button button = new Button { Text = results[i].ToString(), DialogResult = results[i], Size = new Size(110, 40), Location = new Point(width - 126 * (i + 1), buttonsY) };
                Controls.Add(button);
                // Esc gives Cancel or No, or OK when OK is the only button. For YesNoCancel,
                // Cancel is set first and No last, so No ends up as the Esc button.
                if (results[i] == DialogResult.Cancel || results[i] == DialogResult.No || buttons == MessageBoxButtons.OK)
                {
                    CancelButton = button;
                }
            }
            // 56 leaves room below the top of the buttons for the 40 px button and a 16 px margin.
            ClientSize = new Size(width, buttonsY + 56);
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
                // For example, OKCancel puts Cancel at the right edge and OK to its left.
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
                // None, and any value without a case, gives null, so the picture box stays empty.
                // Aliases such as Hand share Error's value and take its case.
                default: return null;
            }
        }
    }
}
