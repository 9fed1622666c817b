/*
 * Tests the settings dialog and the console's start-up rules. The dialog is driven by pressing its
 * buttons from its Shown event or from a WinForms timer while the modal loops run. OK must persist
 * the edited Options so that a fresh Configuration loads them back, while the other buttons keep
 * the in-memory defaults and write no file. On a running console, choices made in Settings must
 * reach the live pollers. Other tests cover a damaged settings file, the password check, the
 * single-instance lock held by another process, and the DoNotRecovery flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Bmars3Console.BMARS3;
using Bmars3Console.UIForms;
using Xunit;

namespace Bmars3Console.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The Options shown in the dialog's single PropertyGrid are edited before the dialog
        /// opens. Then, once it is shown, the single button with the given text is clicked. Returns
        /// the dialog result together with whether the dialog asked for the firmware upgrade
        /// window.
        /// </summary>
        private static (DialogResult, bool) ShowSettingsAndPress(string button, Action<Options> edit)
        {
            using (FormSetting form = new FormSetting())
            {
                edit((Options)form.Controls.OfType<PropertyGrid>().Single().SelectedObject);
                form.Shown += (s, e) => form.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
                return (form.ShowDialog(), form.OpenFirmwareUpgradeWindow);
            }
        }

        [Fact]
        public void SettingsDialogOkSavesWhatLoadReadsBack()
        {
            // Setup without changes leaves CellsCount at its default of 24 and, as the other tests
            // rely on, writes no file.
            Configuration cfg = TestProgram.Setup();

            (DialogResult result, bool openUpgrade) = ShowSettingsAndPress("OK", o =>
            {
                o.CellsCount = 40;
                o.HostComputer = Configuration.HostHardware.PiPc;
                o.MonitorType = Configuration.MonitorHardware.OneEighty;
                o.TransducerType = Configuration.TransType.Other;
                o.CellVoltageHigh = 2.45;
            });

            Assert.Equal(DialogResult.OK, result);
            Assert.False(openUpgrade);
            Assert.Equal(40, cfg.Options.CellsCount);
            // A separate Configuration on the same file, so the values are read from disk rather
            // than shared in memory.
            Configuration loaded = new Configuration { FileName = cfg.FileName };
            loaded.Load();
            Assert.Equal(40, loaded.Options.CellsCount);
            Assert.Equal(Configuration.HostHardware.PiPc, loaded.Options.HostComputer);
            Assert.Equal(Configuration.MonitorHardware.OneEighty, loaded.Options.MonitorType);
            Assert.Equal(Configuration.TransType.Other, loaded.Options.TransducerType);
            Assert.Equal(2.45, loaded.Options.CellVoltageHigh);
        }

        /// <summary>
        /// Opens Settings on the running console and answers its dialogs as a user would: the
        /// password, then the given press in the settings window; a firmware upgrade window is
        /// closed as soon as it shows.
        /// </summary>
        private static void UseSettings(RunningConsole console, Action<FormSetting> press)
        {
            // A WinForms timer ticks on the UI thread inside the modal loops, so it can answer the
            // dialogs while Settings_OnClick is still blocked in them.
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // Copied with ToList because pressing OK closes the form and changes OpenForms
                    // during the loop.
                    foreach (FormPassword password in Application.OpenForms.OfType<FormPassword>().ToList())
                    {
                        RunningConsole.Get<TextBox>(password, "txtPassword").Text = "ADMIN_PASSWORD_PLACEHOLDER";
                        RunningConsole.Get<Button>(password, "btnOk").PerformClick();
                    }
                    // The press runs on every tick while a settings window is open, so it must
                    // close that window or be harmless to repeat.
                    Application.OpenForms.OfType<FormSetting>().ToList().ForEach(press);
                    Application.OpenForms.OfType<FormUpgrade>().ToList().ForEach(upgrade => upgrade.Close());
                };
                timer.Start();
                // Returns only after every dialog opened by Settings has closed; the timer is
                // disposed when the using block ends.
                RunningConsole.Call(console.Form, "Settings_OnClick", null, EventArgs.Empty);
            }
        }

        [Fact]
        public void CellsGridIsUpdatedAgainAfterTheFirmwareUpgradeWindow()
        {
            using (RunningConsole console = new RunningConsole("cell 1 2100 250\ncell 2 2100 250\n"))
            {
                Label[,] labels = console.Get<Label[,]>("StatusLabel");
                // A Tag is set once the first scan result has reached the grid.
                RunningConsole.WaitFor(() => labels[0, 0].Tag != null);

                UseSettings(console, setting => RunningConsole.Get<Button>(setting, "btnFirmwareUpgrade").PerformClick());
                // New values after the upgrade window has closed; the wait below only ends if
                // scanning has resumed and the grid is updated again.
                console.Devices.WriteValues("cell 1 2390 250\ncell 2 2100 250\n");

                RunningConsole.WaitFor(() => labels[0, 0].Tag is CellScanResultEventArgs read && read.Voltage == 2390);
            }
        }

        [Fact]
        public void SettingsSwitchToPiPcMovesTheMainBoardToModbusTcp()
        {
            using (RunningConsole console = new RunningConsole("board 2300 1900\n", o => o.HostComputer = Configuration.HostHardware.IndustrialPC))
            {
                // The main board is polled under IndustrialPC before the switch.
                RunningConsole.WaitFor(() => console.Text("lblBatteryCurrent") == "12.7 A");

                UseSettings(console, setting =>
                {
                    ((Options)RunningConsole.Get<PropertyGrid>(setting, "gridOptions").SelectedObject).HostComputer = Configuration.HostHardware.PiPc;
                    RunningConsole.Get<Button>(setting, "btnOk").PerformClick();
                });
                // New values, so the wait can tell readings taken after the switch from earlier
                // ones.
                console.Devices.WriteValues("board 2500 1700\n");

                RunningConsole.WaitFor(() => console.Text("lblBatteryCurrent") == "20.4 A" && console.Text("lblChargerCurrent") == "-10.2 A");
                Assert.Contains("main board: TCP client", console.Devices.Log);
            }
        }

        [Theory]
        [InlineData("Cancel", DialogResult.Cancel)]
        [InlineData("Exit Console", DialogResult.Abort)]
        [InlineData("Firmware Upgrade", DialogResult.OK)]
        public void SettingsDialogOtherButtonsDropTheEdits(string button, DialogResult expected)
        {
            Configuration cfg = TestProgram.Setup();

            (DialogResult result, bool openUpgrade) = ShowSettingsAndPress(button, o => o.CellsCount = 40);

            Assert.Equal(expected, result);
            Assert.Equal(button == "Firmware Upgrade", openUpgrade);
            // 24 is the default, so none of these buttons applied the edit to the configuration.
            Assert.Equal(24, cfg.Options.CellsCount);
            Assert.False(File.Exists(cfg.FileName));
        }

        [Theory]
        [InlineData("{ \"CellsCount\": ")]
        [InlineData("null")]
        public void DamagedSettingsFileThrowsSoDefaultsAreUsed(string content)
        {
            Configuration cfg = TestProgram.Setup(o => o.CellsCount = 40);
            File.WriteAllText(cfg.FileName, content);

            // ThrowsAny accepts any exception type, both for the truncated JSON and for the
            // literal null.
            Assert.ThrowsAny<Exception>(() => cfg.Load());
            // Restores 24 even though Setup had set 40.
            cfg.SetDefaults();

            Assert.Equal(24, cfg.Options.CellsCount);
        }

        [Theory]
        [InlineData("", false)]
        [InlineData("admin", false)]
        [InlineData("ADMIN_PASSWORD_PLACEHOLDER", true)]
        public void PasswordRule(string password, bool accepted)
        {
            // FormMain built directly, without Build; the password check needs none of Program's
            // parts.
            FormMain form = new FormMain();

            object result = typeof(FormMain).GetMethod("IsPasswordCorrect", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(form, new object[] { password });

            // Invoke returns the boxed bool, which Equal compares with the expected value.
            Assert.Equal(accepted, result);
        }

        [Fact]
        public void SecondConsoleDoesNotStartWhileAnotherProcessHoldsTheLock()
        {
            // Locks taken in one process do not exclude each other, so another process holds it:
            // python's lockf takes the same fcntl byte-range lock as Mono's FileStream.Lock.
            AppSingleInstance.LockFile = Path.Combine(Path.GetTempPath(), "bmars3-tests-" + Guid.NewGuid().ToString("N") + ".lock");
            // The child takes an exclusive lock on byte 0 of the file and prints a line once it
            // holds the lock. It then blocks reading stdin, so the lock lasts until its input is
            // closed.
            ProcessStartInfo info = new ProcessStartInfo("python3", "-c \"import fcntl,sys; f=open(sys.argv[1],'a'); fcntl.lockf(f,fcntl.LOCK_EX,1,0); print(1,flush=True); sys.stdin.read()\" " + AppSingleInstance.LockFile)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            Form form = new Form();
            form.Shown += (s, e) => form.Close();

            using (Process holder = Process.Start(info))
            {
                // Waits until the child's lock is in place before trying to start.
                holder.StandardOutput.ReadLine();
                Assert.False(AppSingleInstance.Run(form));
                // The form never got a handle, so it was never shown.
                Assert.False(form.IsHandleCreated);
                // Closing stdin ends the child, which releases the lock.
                holder.StandardInput.Close();
                holder.WaitForExit();
            }

            // Now the lock is free, so Run shows the form, which closes itself on Shown, and
            // returns true.
            Assert.True(AppSingleInstance.Run(form));
        }

        [Fact]
        public void NoNewCopyIsStartedOnceDoNotRecoveryIsSet()
        {
            // The test host has no entry assembly, so an attempt to start a copy would throw.
            MethodInfo recover = typeof(Program).GetMethod("Recover", BindingFlags.Static | BindingFlags.NonPublic);
            try
            {
                Program.DoNotRecovery = true;
                // Passes as long as no exception escapes, which shows no copy was started.
                recover.Invoke(null, null);
            }
            finally
            {
                // DoNotRecovery is static, so it is reset for the tests that follow.
                Program.DoNotRecovery = false;
            }
        }
    }
}
