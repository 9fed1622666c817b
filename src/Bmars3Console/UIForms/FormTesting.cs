/*
 * Builds a two-column grid of labels and editors for sixteen BatteryTest properties, then uses
 * reflection to move values between those editors and Program.TestWork.testOption. Start writes
 * the editors into the test, stamps its start time and starting voltage, and starts it. Stop ends
 * it, and both redraw the form. While the form is open it listens to the shared TestWork's
 * progress and finish events and forwards them to the UI thread. The editors and Start are enabled
 * only while no test runs.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Bmars3Console.BMARS3;
using Bmars3Console.Helpers;
using GalroRa.WinMLib;

namespace Bmars3Console.UIForms
{
    /// <summary>
    /// Edits Program.TestWork.testOption while no test runs, starts and stops the test and shows
    /// its progress.
    /// </summary>
    public partial class FormTesting : Form
    {
        /// <summary>
        /// Parallel to FieldLabels and FieldBoxes by index, so all three arrays must keep the same
        /// order and length.
        /// </summary>
        private static readonly string[] FieldNames =
        {
            nameof(BatteryTest.TestDate), nameof(BatteryTest.CompanyName), nameof(BatteryTest.SiteName),
            nameof(BatteryTest.CompanyRepresentative), nameof(BatteryTest.ALVARIATechnician), nameof(BatteryTest.BatteryName),
            nameof(BatteryTest.BatteryType), nameof(BatteryTest.BatteryModel), nameof(BatteryTest.BatteryHistoryAge),
            nameof(BatteryTest.PODate), nameof(BatteryTest.VoltageBasedTest), nameof(BatteryTest.TimeBasedTest),
            nameof(BatteryTest.BatteryEndVoltage), nameof(BatteryTest.ExpectedBatteryLoadPeriod), nameof(BatteryTest.CellReadTimeout),
            nameof(BatteryTest.LogInterval)
        };

        private static readonly string[] FieldLabels =
        {
            "Test Date", "Company Name", "Site Name",
            "Company Rep.", "Technician", "Battery Name",
            "Battery Type", "Battery Model #", "Battery Age",
            "P.O. Date", "Voltage Based Test", "Time Based Test",
            "End Voltage (V)", "Load Period (h)", "Cell Timeout (min)",
            "Log Interval (ms)"
        };

        private readonly Control[] FieldBoxes = new Control[FieldNames.Length];

        public FormTesting()
        {
            InitializeComponent();

            // Two columns of eight label and field pairs.
            for (int i = 0; i < FieldNames.Length; i++)
            {
                Label label = new Label { Text = FieldLabels[i], AutoSize = true, Anchor = AnchorStyles.Left, Font = new Font("Microsoft Sans Serif", 16F, FontStyle.Bold) };
                // Bool properties get a check box and all others get a text box; ShowTest and
                // Start_Click rely on this by testing for CheckBox.
                if (typeof(BatteryTest).GetProperty(FieldNames[i]).PropertyType == typeof(bool))
                {
                    FieldBoxes[i] = new CheckBox { AutoSize = true, Anchor = AnchorStyles.Left };
                }
                else
                {
                    FieldBoxes[i] = new TextBox { Anchor = AnchorStyles.Left | AnchorStyles.Right, Font = new Font("Microsoft Sans Serif", 16F) };
                }
                // Fields 0 to 7 take columns 0 and 1, and fields 8 to 15 take columns 2 and 3; for
                // example, i = 10 gives a label in column 2 and a box in column 3 on row 2.
                tblFields.Controls.Add(label, i / 8 * 2, i % 8);
                tblFields.Controls.Add(FieldBoxes[i], i / 8 * 2 + 1, i % 8);
            }
        }

        private void OnLoad(object sender, EventArgs e)
        {
            ShowTest();
            // Fill the editors before subscribing, so any event that follows updates a form that
            // already shows the current state.
            Program.TestWork.VoltageProgressUpdated += OnVoltageProgressUpdated;
            Program.TestWork.TimeProgressUpdated += OnTimeProgressUpdated;
            Program.TestWork.TestFinished += OnTestFinished;
        }

        private void OnClosed(object sender, FormClosedEventArgs e)
        {
            // Unsubscribe so the shared TestWork stops posting updates to a form that is closed.
            Program.TestWork.VoltageProgressUpdated -= OnVoltageProgressUpdated;
            Program.TestWork.TimeProgressUpdated -= OnTimeProgressUpdated;
            Program.TestWork.TestFinished -= OnTestFinished;
        }

        /// <summary>
        /// Reads testOption afresh: TestStop replaces it with a new one.
        /// </summary>
        private void ShowTest()
        {
            BatteryTest test = Program.TestWork.testOption;
            for (int i = 0; i < FieldNames.Length; i++)
            {
                object value = typeof(BatteryTest).GetProperty(FieldNames[i]).GetValue(test);
                if (FieldBoxes[i] is CheckBox check)
                {
                    check.Checked = (bool)value;
                }
                else
                {
                    FieldBoxes[i].Text = Convert.ToString(value);
                }
            }

            // A test counts as running once StartTime differs from DateTime.MinValue, which
            // Start_Click sets.
            bool running = test.StartTime != DateTime.MinValue;
            tblFields.Enabled = !running;
            btnStart.Enabled = !running;
            btnStop.Enabled = running;
            // The progress bars keep the default range of 0 to 100, so TestWork's progress values
            // must stay in it or setting Value throws.
            pbVoltage.Value = Program.TestWork.CurrentVoltageProgress;
            pbTime.Value = Program.TestWork.CurrentTimeProgress;
        }

        private void Start_Click(object sender, EventArgs e)
        {
            BatteryTest test = Program.TestWork.testOption;
            for (int i = 0; i < FieldNames.Length; i++)
            {
                PropertyInfo property = typeof(BatteryTest).GetProperty(FieldNames[i]);
                try
                {
                    // Text is parsed with Convert.ChangeType into the property's type, under the
                    // current culture for dates and numbers.
                    property.SetValue(test, FieldBoxes[i] is CheckBox check ? check.Checked : Convert.ChangeType(FieldBoxes[i].Text, property.PropertyType));
                }
                catch (Exception)
                {
                    FormMessage.Show("Wrong value: " + FieldLabels[i], Program.AssemblyTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Fields before the bad one are already written into testOption, but StartTime
                    // stays unset, so the test does not count as running.
                    return;
                }
            }

            // StartTime is set before TestStart, and ShowTest runs after it, so the redraw sees a
            // running test and locks the editors.
            test.StartTime = DateTime.Now;
            test.StartVoltage = Program.CellsScannerDevice.TotalVoltage;
            Program.TestWork.TestStart();
            ShowTest();
        }

        private void Stop_Click(object sender, EventArgs e)
        {
            Program.TestWork.TestStop();
            ShowTest();
        }

        // The test's events come from its timer thread.
        private void OnVoltageProgressUpdated(object sender, ProgressUpdatedEventArgs e)
        {
            // BeginInvoke queues the update on the UI thread and returns at once, so the timer
            // thread does not wait for the form.
            BeginInvoke((MethodInvoker)(() => pbVoltage.Value = e.Progress));
        }

        private void OnTimeProgressUpdated(object sender, ProgressUpdatedEventArgs e)
        {
            BeginInvoke((MethodInvoker)(() => pbTime.Value = e.Progress));
        }

        private void OnTestFinished(object sender, EventArgs e)
        {
            BeginInvoke((MethodInvoker)ShowTest);
        }
    }
}
