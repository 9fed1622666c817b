/*
 * Shows the program's options in a property grid through a private copy, so edits reach the live
 * settings only when OK is pressed. The constructor fills the copy and binds it to the grid, OK
 * writes it back, and Exit and Cancel close through their designer-set dialog results.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace Bmars3Console.UIForms
{
    /// <summary>
    /// Edits a copy of Program.Cfg.Options; OK copies it back and saves, Cancel drops it.
    /// </summary>
    public partial class FormSetting : Form
    {
        private readonly Options EditedOptions = new Options();

        public FormSetting()
        {
            InitializeComponent();
            CopyOptions(Program.Cfg.Options, EditedOptions);
            gridOptions.SelectedObject = EditedOptions;
        }

        public bool OpenFirmwareUpgradeWindow { get; private set; }

        private void Ok_OnClick(object sender, EventArgs e)
        {
            CopyOptions(EditedOptions, Program.Cfg.Options);
            Program.Cfg.Save();
            DialogResult = DialogResult.OK;
        }

        private void FirmwareUpgrade_OnClick(object sender, EventArgs e)
        {
            // Closes with OK but skips copying and saving, so grid edits are dropped; the caller
            // tells this case apart by reading the flag.
            OpenFirmwareUpgradeWindow = true;
            DialogResult = DialogResult.OK;
        }

        private static void CopyOptions(Options from, Options to)
        {
            // Each public property is copied with a get and set, so reference-type values end up
            // shared between the two objects.
            foreach (PropertyInfo property in typeof(Options).GetProperties())
            {
                property.SetValue(to, property.GetValue(from));
            }
        }
    }
}
