/*
 * Runs the main console window of a battery monitor. It subscribes to events from
 * Program.MainBoardDevice (analog current readings and alarm-state confirmations) and from
 * Program.CellsScannerDevice (per-cell scan progress, results and whole-string voltage records),
 * and turns them into current labels, a grid of cell status boxes and a battery gauge. Device
 * events may arrive off the UI thread, so the handlers that touch controls re-post themselves with
 * BeginInvoke or Invoke first. A 10 ms timer drives the periodic work: USB detection, the
 * total-voltage display, blinking of failed cells, daily report saving, alarm evaluation and
 * restoring a hidden window. The grid's shape depends on the configured cell count and on the
 * window orientation, so resizing and the settings dialog rebuild the grid arrays before
 * ProcessLayout sizes them. The grid arrays, CellAlarmStatus and the label tags are the per-cell
 * state that all these handlers share.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bmars3Console.BMARS3;
using Bmars3Console.Helpers;
using Bmars3Console.Properties;
using Bmars3Console.UIForms;
using Microsoft.Win32;
using NLog;
using GalroRa.WinMLib;

namespace Bmars3Console
{
   /// <summary>
   /// Reads and writes the devices, configuration and test worker through Program's members by type
   /// name rather than receiving them as parameters.
   /// </summary>
   public class FormMain : Form
   {
      /// <summary>
      /// Created in OnLoad, so the handlers that log must not run before OnLoad has assigned it;
      /// OnLoad creates it before attaching any of them.
      /// </summary>
      private Logger Log;
      /// <summary>
      /// Cleared only when the settings dialog returns Abort, so that close skips the confirmation
      /// prompt in OnClosing.
      /// </summary>
      private bool WarnUserBeforeExit = true;

      /// <summary>
      /// Temperature codes form the units digit of a status key.
      /// </summary>
      private readonly int STATUS_LOW_TEMPERATURE_ALARM   = 1;
      private readonly int STATUS_LOW_TEMPERATURE_WARNING = 2;
      private readonly int STATUS_HIGH_TEMPERATURE_WARNING = 3;
      private readonly int STATUS_HIGH_TEMPERATURE_ALARM   = 4;

      /// <summary>
      /// Loop bounds for LoadStatusIcons. Code 0 means the temperature is inside the normal band,
      /// so a key whose units digit is 0 has no temperature condition.
      /// </summary>
      private readonly int STATUS_TEMPERATURE_FIRST = 0;
      private readonly int STATUS_TEMPERATURE_LAST  = 4;

      /// <summary>
      /// Voltage codes form the hundreds of a status key.
      /// </summary>
      private readonly int STATUS_LOW_VOLTAGE_ALARM   = 100;
      private readonly int STATUS_LOW_VOLTAGE_WARNING = 200;
      private readonly int STATUS_HIGH_VOLTAGE_WARNING = 300;
      private readonly int STATUS_HIGH_VOLTAGE_ALARM   = 400;

      /// <summary>
      /// Stepped by 100 in LoadStatusIcons, giving the five voltage codes 0, 100, 200, 300 and 400,
      /// where 0 is the normal band.
      /// </summary>
      private readonly int STATUS_VOLTAGE_FIRST = 0;
      private readonly int STATUS_VOLTAGE_LAST  = 400;

      /// <summary>
      /// Index into AvgFilter: slot 0 averages the first analog input (battery current) and slot 1
      /// the second (charger current). SAF_COUNT sizes the array.
      /// </summary>
      private readonly int SAF_SENSOR_1 = 0;
      private readonly int SAF_SENSOR_2 = 1;
      private readonly int SAF_COUNT    = 2;
      /// <summary>
      /// Built in the constructor with one time-windowed filter per slot; OnAIRead adds a sample to
      /// each on every successful read.
      /// </summary>
      private readonly SimpleAverageFilter[] AvgFilter;


      /// <summary>
      /// Grid size in boxes. The defaults are replaced by InitStatusArray before any array is
      /// built, and every loop over the grid arrays reads these fields, so they must always match
      /// the current array sizes.
      /// </summary>
      private int STATUS_BOX_ARRAY_WIDTH  = 10;
      private int STATUS_BOX_ARRAY_HEIGHT = 4;

      /// <summary>
      /// Indexed [column, row]. Each StatusLabel is parented to its StatusPic and each
      /// ScanStatusPic to its label, so disposing a StatusPic takes the whole stack with it.
      /// </summary>
      private PictureBox[,] StatusPic;
      /// <summary>
      /// Each label's Text is its one-based cell number, which ProcessLayout parses to hide extra
      /// boxes. Its Tag holds the cell's last CellScanResultEventArgs, read by the blink, click and
      /// scan-marker code.
      /// </summary>
      private Label[,] StatusLabel;
      private PictureBox[,] ScanStatusPic;
      /// <summary>
      /// Last status key per box; 0 means no status or not yet read.
      /// </summary>
      private int[,] CellAlarmStatus;

      /// <summary>
      /// Combined status keys (see the key sum in OnCellScanResult) whose cells get a blue scan
      /// marker instead of a white one in OnCellScanCurrentCell.
      /// </summary>
      private readonly int[] StatusWithYellowBackground = new int[] { 3, 200, 202, 203, 300, 302, 303 };

      /// <summary>
      /// The drive filter in DetectUsbDrive, the copy target and the free-space check in
      /// UsbDrive_Click all use this fixed letter.
      /// </summary>
      private readonly string UsbDriveLetter = "D:";

      /// <summary>
      /// Averages without zero offset, also returned by GetLatestAvgValueOfHallSensors.
      /// </summary>
      private double AI1RawFilterValue = 0;
      private double AI2RawFilterValue = 0;

      // Filter values with bias.
      private double AI1FilterValue = 0;
      /// <summary>
      /// Set together with the raw values whenever a filter window completes. These are the values
      /// converted to amperes, checked for sensor faults and shown in the tooltip.
      /// </summary>
      private double AI2FilterValue = 0;

      /// <summary>
      /// True after the first completed averaging window, false again after a failed read; exposed
      /// through IsAvgValueOfHallSensorsReady.
      /// </summary>
      private bool IsAIValuesRead = false;
      /// <summary>
      /// Refreshed by DetectUsbDrive every 2 s from OnTimer, and again right after an eject.
      /// </summary>
      private bool IsUsbDetected  = false;
      /// <summary>
      /// Set while the settings dialog is open. Both cell scan handlers drop their events while it
      /// is true, and dropped events are not replayed.
      /// </summary>
      private bool DisableCellStatusUpdate = false;

      /// <summary>
      /// -1 means no scan marker is shown yet.
      /// </summary>
      private int LabelPrevX = -1;
      private int LabelPrevY = -1;

      /// <summary>
      /// Filled by LoadStatusIcons with one image per combined status key; OnCellScanResult looks
      /// the key up here.
      /// </summary>
      private Dictionary<int, Image> StatusIcons;

      // Amperes
      private double BatteryCurrent = 0;

      /// <summary>
      /// Copied from the last completed window in OnAIRead. BatteryStatus_OnPaint reads these flags
      /// to decide whether the charging icon may be drawn.
      /// </summary>
      private bool IsSensor1Disconnected = false;
      private bool IsSensor1Fault        = false;
      private bool IsSensor2Disconnected = false;
      private bool IsSensor2Fault        = false;

      /// <summary>
      /// Set by TestAlarmState and cleared by OnAlarmStateSet. ProcessLayout reads it to show the
      /// alarm button and shrink the cell panel.
      /// </summary>
      private bool IsInAlarmState = false;

      /// <summary>
      /// Receives currents from OnAIRead and cell values from OnCellScanResult. OnTimer saves and
      /// resets it when it reports IsTimeToSave.
      /// </summary>
      private readonly DailyReport DailyReport;

      /// <summary>
      /// Each is set to DateTime.Now after its task runs, so a period is measured from the end of
      /// the last run, not from the previous deadline.
      /// </summary>
      private DateTime _UsbDetectStartTime = DateTime.MinValue;
      private DateTime _BatteryVoltageStartTime = DateTime.MinValue;
      private DateTime _BlinkStartTime = DateTime.MinValue;
      private DateTime _TestAlarmStateTime = DateTime.MinValue;
      /// <summary>
      /// Holds the time of the last GotoHideStatus call until OnTimer restores the window, then
      /// goes back to MaxValue.
      /// </summary>
      private DateTime _HideStartTime = DateTime.MaxValue;
      /// <summary>
      /// Holds only the Base64 HMAC of the admin password, which IsPasswordCorrect decodes and
      /// compares.
      /// </summary>
      private readonly string AdminPassword = System.Convert.ToBase64String(GetStringHash("ADMIN_PASSWORD_PLACEHOLDER", ""));
      /// <summary>
      /// Separate from the designer's ctrlTooltip and used only for the battery test button, whose
      /// text ResetTestButton sets or clears.
      /// </summary>
      private readonly ToolTip toolTip;
      /// <summary>
      /// Toggled at the end of each BlinkFailedMonitorStatus call and chooses which of the two
      /// images failed cells show on that call.
      /// </summary>
      private bool BlinkLabelOff;

      /// <summary>
      /// Builds the designer controls and the averaging filters only. Device wiring, grid creation
      /// and the timer start wait for OnLoad.
      /// </summary>
      public FormMain()
      {
         // Must run first, because the rest of the form code refers to the controls it creates.
         InitializeComponent();
         this.toolTip = new ToolTip();

         DailyReport = new DailyReport();
         AvgFilter   = new SimpleAverageFilter[SAF_COUNT];

         for (var i = 0; i < SAF_COUNT; i++)
         {
            // Each filter averages over a 3-second window, so the current readouts refresh about
            // that often.
            AvgFilter[i] = new SimpleAverageFilter {StopMode = SimpleAverageFilter.AvgStopMode.Time, TimeLimitSeconds = 3};
         }

         // Starts at the working-area size in Normal state; OnLoad maximizes later.
         int width  = Screen.PrimaryScreen.WorkingArea.Width;
         int height = Screen.PrimaryScreen.WorkingArea.Height;
         WindowState = FormWindowState.Normal;
         Size = new Size(width, height);
      }

      #region Window Events

      /// <summary>
      /// The order matters. The logger exists before any handler that logs is attached, device
      /// events are wired before polling starts, and the grid is built before ProcessLayout sizes
      /// it and before TimerMain starts, because the timer's blink task walks the grid arrays.
      /// </summary>
      private async void OnLoad(object sender, EventArgs e)
      {
         Log = LogManager.GetLogger("MAIN");
         Log.Info(Program.AssemblyTitle + " " + Program.AssemblyVersion + " " + Program.AssemblyCopyright + " Started");
         System.Windows.Automation.AutomationElement.FromHandle(this.Handle);
         RegisterForSystemEvents();

         // Both message labels start empty; lblMessageInfo is then rewritten every second by
         // UpdateBatteryVoltage.
         lblMainBoardConnectionIssue.Text = "";
         lblMessageInfo.Text = "";

         // Attached before polling starts below, so OnAIRead and OnAlarmStateSet are in place for
         // the first poll.
         Program.MainBoardDevice.AIRead += OnAIRead;
         Program.MainBoardDevice.AlarmStateSet += OnAlarmStateSet;
         // The board's connection settings are copied from configuration here and again after the
         // settings dialog closes with OK.
         Program.MainBoardDevice.IPAddress = Program.Cfg.Options.DevicIPAddress;
         Program.MainBoardDevice.SerialPortName = Program.Cfg.Options.DeviceSerialPort;

         // Stays true on other hosts, so there the main board polls without a port probe.
         bool isTransducerPortOk = true;

         // The transducer port is probed only on the industrial PC. The wireless port below is
         // always probed, and polling starts only if the probe succeeds.
         if (Program.Cfg.Options.HostComputer == Configuration.HostHardware.IndustrialPC)
         {
            isTransducerPortOk = TestCOMStatus(Program.Cfg.Options.DeviceSerialPort);
         }

         if (isTransducerPortOk)
         {
            Program.MainBoardDevice.StartPolling();
         }
         else
         {
            // Polling is not started in this case; the form keeps loading and the current labels
            // keep their red dashes.
            FormMessage.Show("Transducer Serial Port " + Program.Cfg.Options.DeviceSerialPort + " Access Denied.", Program.AssemblyTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
         }

         // CellsCount is copied to the scanner below; Settings_OnClick later compares the
         // scanner's value with configuration to detect a change.
         Program.CellsScannerDevice.CellScanCurrentCell += OnCellScanCurrentCell;
         Program.CellsScannerDevice.CellScanResult += OnCellScanResult;
         Program.CellsScannerDevice.AllCellsScan += OnAllCellsScan;
         Program.CellsScannerDevice.CellsCount = Program.Cfg.Options.CellsCount;

         if (TestCOMStatus(Program.Cfg.Options.SerialPortName))
         {
            Program.CellsScannerDevice.StartPolling();
         }
         else
         {
            FormMessage.Show("Wireless Serial Port " + Program.Cfg.Options.SerialPortName + " Access Denied.", Program.AssemblyTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
         }

         // Started whatever the result of either port probe.
         Program.FirmwareUpgradeTask.StartTask();

         // Moves the alarm button from panelStatus onto the form so it can sit above the grid. Its
         // label is parented to the button so the transparent background shows the button image.
         picAlarmButton.Parent = this;
         lblAlarmMessage.Parent = picAlarmButton;
         lblAlarmMessage.ForeColor = Color.White;
         lblAlarmMessage.Location = new Point(130, 10);

         // Loaded before the grid exists; OnCellScanResult reads both StatusIcons and the grid
         // arrays.
         LoadStatusIcons();
         // InitStatusArray reads ClientSize to choose the orientation. It runs before the maximize
         // below, and the Resize that the maximize causes rebuilds the grid for the final size.
         InitStatusArray();
         ProcessLayout();
         // Sets IsUsbDetected and the drive icon before the timer starts.
         DetectUsbDrive();

         // The three current labels show red dashes until OnAIRead completes its first averaging
         // window.
         lblBatteryCurrent.Text = "---";
         lblBatteryCurrent.ForeColor = Color.Red;

         lblChargerCurrent.Text = "---";
         lblChargerCurrent.ForeColor = Color.Red;

         lblLoadCurrent.Text = "---";
         lblLoadCurrent.ForeColor = Color.Red;

         lblBatteryVoltage.Text = "";
         IsAIValuesRead = false;

         // Starts the 10 ms tick that drives OnTimer; the grid arrays it walks exist by now.
         TimerMain.Start();

         lblSoftwareRevision.Text = "Rev. " + Program.AssemblyVersion;

         // Shows a battery test that may already be running; OnTestFinished and Test_Click refresh
         // the button later.
         ResetTestButton();
         Program.TestWork.TestFinished += OnTestFinished;

         // Maximizing is delayed until after load, once the form has first shown at working-area
         // size.
         await Task.Delay(500);
         WindowState = FormWindowState.Maximized;
      }
      #region added functions
      /// <summary>
      /// A StartTime of MinValue means no battery test is running.
      /// </summary>
      private void ResetTestButton()
      {
         if (Program.TestWork.testOption.StartTime == DateTime.MinValue)
         {
            // The designer's InitialImage serves as the idle picture and ErrorImage as the running
            // picture.
            picTest.Image = picTest.InitialImage;
            toolTip.SetToolTip(picTest, null);
         }
         else
         {
            picTest.Image = picTest.ErrorImage;
            toolTip.SetToolTip(picTest, "Battery test in progress now...");
         }
      }

      /// <summary>
      /// Every key is added to the dictionary, so OnCellScanResult's ContainsKey test fails only
      /// for sums outside these 25 keys.
      /// </summary>
      private void LoadStatusIcons()
      {
         StatusIcons = new Dictionary<int, Image>();

         for (int i = STATUS_TEMPERATURE_FIRST; i <= STATUS_TEMPERATURE_LAST; i++)
         {
            for (int j = STATUS_VOLTAGE_FIRST; j <= STATUS_VOLTAGE_LAST; j += 100)
            {
               // Builds all 25 keys from 0 to 404, one per temperature and voltage code pair.
               int key = j + i;
               // Resources are looked up by name with the invariant culture; for example, key 203
               // loads Status_203.
               StatusIcons[key] = (Image)Resources.ResourceManager.GetObject($"Status_{key}", System.Globalization.CultureInfo.InvariantCulture);
            }
         }
      }

      /// <summary>
      /// Chooses the grid shape from the cell count and the window orientation. Example: 24 cells
      /// on a landscape screen give a grid 20 wide and ceil(24/20) = 2 high. Boxes 25..40 are later
      /// hidden by ProcessLayout.
      /// </summary>
      private void InitStatusArray()
      {
         // Landscape means the client area is wider than it is tall; a square or portrait window
         // uses the narrower grid.
         var isHorizontal = this.ClientSize.Width > this.ClientSize.Height;

         // Up to five cells sit in one row whatever the orientation; for example, 3 cells give a
         // 3x1 grid.
         if (Program.Cfg.Options.CellsCount <= 5)
         {
            STATUS_BOX_ARRAY_WIDTH = Program.Cfg.Options.CellsCount;
            STATUS_BOX_ARRAY_HEIGHT = 1;
         }
         else if (Program.Cfg.Options.CellsCount <= 20)
         {
            // Example: 12 cells in portrait give width 5 and height ceil(12 / 5) = 3, so three of
            // the 15 boxes are left for ProcessLayout to hide.
            STATUS_BOX_ARRAY_WIDTH = isHorizontal ? 10 : 5;
            STATUS_BOX_ARRAY_HEIGHT = (int)Math.Ceiling(Program.Cfg.Options.CellsCount * 1.0 / STATUS_BOX_ARRAY_WIDTH);
         }
         else
         {
            STATUS_BOX_ARRAY_WIDTH = isHorizontal ? 20 : 10;
            STATUS_BOX_ARRAY_HEIGHT = (int)Math.Ceiling(Program.Cfg.Options.CellsCount * 1.0 / STATUS_BOX_ARRAY_WIDTH);
         }


         // All four arrays share one shape, so any [i, j] that is valid for one is valid for the
         // others.
         StatusPic = new PictureBox[STATUS_BOX_ARRAY_WIDTH, STATUS_BOX_ARRAY_HEIGHT];
         StatusLabel = new Label[STATUS_BOX_ARRAY_WIDTH, STATUS_BOX_ARRAY_HEIGHT];
         ScanStatusPic = new PictureBox[STATUS_BOX_ARRAY_WIDTH, STATUS_BOX_ARRAY_HEIGHT];
         CellAlarmStatus = new int[STATUS_BOX_ARRAY_WIDTH, STATUS_BOX_ARRAY_HEIGHT];

         for (int i = 0; i < STATUS_BOX_ARRAY_WIDTH; i++)
         {
            for (int j = 0; j < STATUS_BOX_ARRAY_HEIGHT; j++)
            {
               CellAlarmStatus[i, j] = 0;

               // Starts at 1x1 at the origin; ProcessLayout sets the real size and position.
               StatusPic[i, j] = new PictureBox
               {
                 SizeMode = PictureBoxSizeMode.StretchImage,
                 Size = new Size(1, 1),
                 Location = new Point(0, 0),
                 Image = Resources.Status_Button_Gray
               };

               // Boxes are numbered row by row: box (i, j) shows j * width + i + 1, so column 2,
               // row 1 of a 10-wide grid shows 13.
               StatusLabel[i, j] = new Label
               {
                 Text = (j * STATUS_BOX_ARRAY_WIDTH + i + 1).ToString(),
                 TextAlign = ContentAlignment.MiddleCenter,
                 Font = lblChargerCurrent.Font,
                 ForeColor = Color.White,
                 AutoSize = false,
                 BackColor = Color.Transparent,
                 Parent = StatusPic[i, j],
                 Location = new Point(0, 0)
               };

               // The click is attached to the label, which covers its box, so CellStatus_OnClick
               // receives the label and reads its Tag.
               StatusLabel[i, j].Click += new EventHandler(CellStatus_OnClick);

               // The scan marker sits inside the label and starts with no image;
               // OnCellScanCurrentCell assigns and clears it.
               ScanStatusPic[i, j] = new PictureBox() { SizeMode = PictureBoxSizeMode.StretchImage, Size = new Size(1, 1), Location = new Point(0, 0), Image = null, Parent = StatusLabel[i, j] };

               // Only the picture is added to the panel; the label and the marker follow as its
               // children.
               panelStatus.Controls.Add(StatusPic[i, j]);
            }
         }
      }

      /// <summary>
      /// Rebuilding the grid drops every box's stored scan result and alarm status. All boxes show
      /// gray until the next scan results arrive.
      /// </summary>
      private void ReInitStatusArray()
      {
         // The constructor's Size assignment raises Resize before OnLoad has built the grid, so
         // there is nothing to rebuild yet.
         if (StatusPic == null)
         {
            return;
         }

         foreach (var pic in StatusPic)
         {
            pic.Click -= new EventHandler(CellStatus_OnClick);
            panelStatus.Controls.Remove(pic);
            // Disposes its label and scan marker with it.
            pic.Dispose();
         }

         // Reads ClientSize again, so the new grid's width follows the current orientation.
         InitStatusArray();
      }

      /// <summary>
      /// Every reason listed can show the prompt; a close for any other reason goes ahead without
      /// asking.
      /// </summary>
      private void OnClosing(object sender, FormClosingEventArgs e)
      {
         if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing ||
             e.CloseReason == CloseReason.UserClosing || e.CloseReason == CloseReason.FormOwnerClosing ||
             e.CloseReason == CloseReason.ApplicationExitCall)
         {
            // Yes by default, so skipping the prompt lets the close go ahead.
            DialogResult result = DialogResult.Yes;

            if (WarnUserBeforeExit)
            {
               result = FormMessage.Show("You will no longer log data.\nAre you sure?", Program.AssemblyTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            }

            // Answering No cancels the close for every reason listed, including Windows shutdown.
            if (result == DialogResult.No)
            {
               e.Cancel = true;
            }
        }
      }

      /// <summary>
      /// Only logs; the session and power handlers change no form state.
      /// </summary>
      private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
      {
         switch (e.Reason)
         {
            case SessionSwitchReason.ConsoleConnect:
               Log.Info("OnSessionSwitch: Session connected from the console");
               break;
            case SessionSwitchReason.ConsoleDisconnect:
               Log.Info("OnSessionSwitch: Session disconnected from the console");
               break;
            case SessionSwitchReason.RemoteConnect:
               Log.Info("OnSessionSwitch: Remote session connected");
               break;
            case SessionSwitchReason.RemoteDisconnect:
               Log.Info("OnSessionSwitch: Remote session disconnected");
               break;
            case SessionSwitchReason.SessionLock:
               Log.Info("OnSessionSwitch: Session has been locked");
               break;
            case SessionSwitchReason.SessionLogoff:
               Log.Info("OnSessionSwitch: User was logged off from a session");
               break;
            case SessionSwitchReason.SessionLogon:
               Log.Info("OnSessionSwitch: User has logged on to a session");
               break;
            case SessionSwitchReason.SessionRemoteControl:
               Log.Info("OnSessionSwitch: Session changed to or from remote status");
               break;
            case SessionSwitchReason.SessionUnlock:
               Log.Info("OnSessionSwitch: Session has been unlocked");
               break;
         }
      }

      private void OnSessionEnding(object sender, SessionEndingEventArgs e)
      {
         // Never blocks logoff or shutdown.
         e.Cancel = false;

         switch (e.Reason)
         {
            case SessionEndReasons.Logoff:
               Log.Info("OnSessionEnding: Session ending as the user is logging off");
               break;
            case SessionEndReasons.SystemShutdown:
               Log.Info("OnSessionEnding: Session ending as the OS is shutting down");
               break;
         }
      }

      private void OnSessionEnded(object sender, SessionEndedEventArgs e)
      {
         switch (e.Reason)
         {
            case SessionEndReasons.Logoff:
               Log.Info("OnSessionEnded: Session ended as the user is logging off");
               break;
            case SessionEndReasons.SystemShutdown:
               Log.Info("OnSessionEnded: Session ended as the OS is shutting down");
               break;
         }
      }

      private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
      {
         switch (e.Mode)
         {
            case PowerModes.Resume:
               Log.Info("OnPowerModeChanged: OS is resuming from suspended state");
               break;
            case PowerModes.StatusChange:
               Log.Info("OnPowerModeChanged: There was a change relating to the power supply (weak battery, unplug, etc..)");
               break;
            case PowerModes.Suspend:
               Log.Info("OnPowerModeChanged: OS is about to be suspended");
               break;
         }
      }

      private void OnEventsThreadShutdown(object sender, EventArgs e)
      {
         Log.Info("OnEventsThreadShutdown: System event thread is shutting down, no more notifications.");
         // No further events will arrive on this thread, so the static handlers are detached.
         UnregisterFromSystemEvents();
      }
      #endregion

      /// <summary>
      /// Can arrive off the UI thread; ProcessLayout marshals itself. The local alarm ends only
      /// after the board confirms a successful clear.
      /// </summary>
      private void OnAlarmStateSet(object sender, AlarmStateSetEventArgs e)
      {
        // A failed clear keeps the alarm button showing. After a confirmed clear, TestAlarmState
        // can raise the alarm again on its next 1 s check if a cell still exceeds a limit.
        if (e.State == false && e.IsSetSuccessful == true && this.IsInAlarmState == true)
         {
            this.IsInAlarmState = false;
            this.ProcessLayout();
         }
      }

      /// <summary>
      /// Raised by the main board's polling; re-posted to the UI thread with BeginInvoke. An empty
      /// value list means the read failed. It blanks the current labels and leaves the averaging
      /// filters untouched.
      /// </summary>
      private void OnAIRead(object sender, AIReadEventArgs e)
      {
        if (this.InvokeRequired)
        {
          this.BeginInvoke((MethodInvoker)(() => this.OnAIRead(sender, e)));
          return;
        }

        if (e.Values.Count == 0)
        {
          // Error in reading DAC
          lblBatteryCurrent.Text = "---";
          lblBatteryCurrent.ForeColor = Color.Red;

          lblChargerCurrent.Text = "---";
          lblChargerCurrent.ForeColor = Color.Red;

          lblLoadCurrent.Text = "---";
          lblLoadCurrent.ForeColor = Color.Red;

          lblBatteryVoltage.Text = "";
          // Marks the averages as stale for IsAvgValueOfHallSensorsReady, while AI1RawFilterValue
          // and AI2RawFilterValue keep their last values.
          this.IsAIValuesRead = false;

          // The warning text depends on whether the board was reachable at all.
          this.ShowConnectionIssueWarning(e);
        }
        else
        {
          // Everything is OK
          if (e.IsMainBoardConnected && e.IsMainBoardReadable)
          {
            // The warning is hidden only when the board reports both connected and readable; a
            // non-empty read without both flags leaves it as it was.
            this.HideConnectionIssueWarning();
          }

          // Battery
          AvgFilter[SAF_SENSOR_1].Add(e.Values[0]);

          // Primary
          AvgFilter[SAF_SENSOR_2].Add(e.Values[1]);

          // Continues as soon as either filter has finished its window. Both averages are then
          // taken and reset together, so the two sensors always report from the same window.
          if (!AvgFilter[SAF_SENSOR_1].IsReady && !AvgFilter[SAF_SENSOR_2].IsReady)
          {
            // Most reads end here, so the labels change only once per filter window.
            return;
          }

          // Colors go back to black on each window; the sensor checks below turn them red again
          // when needed.
          this.lblBatteryCurrent.ForeColor = Color.Black;
          this.lblChargerCurrent.ForeColor = Color.Black;
          this.lblLoadCurrent.ForeColor    = Color.Black;

          this.AI1RawFilterValue = this.AvgFilter[SAF_SENSOR_1].GetAvgValueAndReset();        // Battery
          this.AI2RawFilterValue = this.AvgFilter[SAF_SENSOR_2].GetAvgValueAndReset();        // Primary

          // Zero offsets are added in raw ADC counts, before conversion to amperes. AI1 gets the
          // battery offset and AI2 gets the load offset.
          this.AI1FilterValue = this.AI1RawFilterValue + Program.Cfg.Options.BatteryCurrentZeroOffset;
          this.AI2FilterValue = this.AI2RawFilterValue + Program.Cfg.Options.LoadCurrentZeroOffset;
          this.IsAIValuesRead = true;

          // The invariant culture keeps a dot as the decimal separator in the labels and tooltip,
          // whatever the system locale.
          var nfi = System.Globalization.CultureInfo.InvariantCulture.NumberFormat;
          
          // These stay 0 on the other host, where only the raw count window is checked.
          double milliamps1 = 0;
          double milliamps2 = 0;
          double batteryCurrent;
          double chargerCurrent;

         // Here the counts are scaled by the MainBoard coefficients twice: once to milliamperes
         // for the sensor checks below, and once to amperes with 300 A subtracted.
         if (Program.Cfg.Options.HostComputer == Configuration.HostHardware.EmbededLinux)
         {
            milliamps1 = this.AI1FilterValue * MainBoard.ADC_RAW_TO_MILLIAMPERES_COEFFICIENT;
            milliamps2 = this.AI2FilterValue * MainBoard.ADC_RAW_TO_MILLIAMPERES_COEFFICIENT;

            batteryCurrent = this.AI1FilterValue * MainBoard.ADC_RAW_TO_AMPERES_COEFFICIENT - 300.0;
            chargerCurrent = this.AI2FilterValue * MainBoard.ADC_RAW_TO_AMPERES_COEFFICIENT - 300.0;
         }
         else
         {
            if (Program.Cfg.Options.TransducerType == Configuration.TransType.E089_308B)
            {
              // Counts times 3/4096 give volts; 1.44 V is taken as zero current and the divisor is
              // volts per ampere. Example: 2048 counts is 1.5 V, which gives (1.5 - 1.44) / 0.0192
              // = 3.125 A here, or 12.5 A with the 0.0048 divisor below.
              batteryCurrent = (AI1FilterValue * 3 / 4096 - 1.44) / 0.0192;
              chargerCurrent = (AI2FilterValue * 3 / 4096 - 1.44) / 0.0192;
            }
            else
            {
              batteryCurrent = (AI1FilterValue * 3 / 4096 - 1.44) / 0.0048;
              chargerCurrent = (AI2FilterValue * 3 / 4096 - 1.44) / 0.0048;
            }
         }

          // battery current
          if (Program.Cfg.Options.ReversePolariryAI1)
         {
            // The reversal is applied after conversion, so it flips the sign of the amperes, not
            // of the counts.
            batteryCurrent *= -1;
         }

          // charger current
         if (Program.Cfg.Options.ReversePolariryAI2)
         {
            chargerCurrent *= -1;
         }

         // Default to healthy; each host branch below sets only the flags it can judge.
         bool isSensor1Disconnected = false;
         bool isSensor1Fault        = false;
         bool isSensor2Disconnected = false;
         bool isSensor2Fault        = false;

         if (Program.Cfg.Options.HostComputer == Configuration.HostHardware.EmbededLinux)
         {
            // Below 1.0 counts as disconnected, and from 1.0 up to 3.0 as a fault. Both values
            // come from the same offset-applied raw average.
            isSensor1Disconnected = milliamps1 < 1.0;
            isSensor1Fault        = milliamps1 >= 1.0 && milliamps1 < 3.0;

            isSensor2Disconnected = milliamps2 < 1.0;
            isSensor2Fault        = milliamps2 >= 1.0 && milliamps2 < 3.0;
         }
         else
         {
             // On this host only the fault flag can be set, from the raw count window 656..3276
             // (about 0.48 V to 2.40 V after the scaling above). The disconnected flags stay
             // false.
             isSensor1Fault        = AI1FilterValue < 656 || AI1FilterValue > 3276;
             isSensor2Fault        = AI2FilterValue < 656 || AI2FilterValue > 3276;
         }

        // The gauge picks these up on its next repaint, which UpdateBatteryVoltage requests every
        // second.
        this.IsSensor1Disconnected = isSensor1Disconnected;
        this.IsSensor1Fault        = isSensor1Fault;
        this.BatteryCurrent        = batteryCurrent;

        var tempFont = this.lblBatteryCurrent.Font;

        if (isSensor1Disconnected || isSensor1Fault)
        {
          this.lblBatteryCurrent.ForeColor = Color.Red;

          // The font size is checked first so a new Font is created only on a change. The 12 pt
          // size is for the longer sensor error texts.
          if (tempFont.Size != 12.0)
          {
            this.lblBatteryCurrent.Font = new Font(tempFont.FontFamily, 12, tempFont.Style);
          }
        }
        else
        {
          this.lblBatteryCurrent.ForeColor = Color.Black;

          if (tempFont.Size != 16.0)
          {
            this.lblBatteryCurrent.Font = new Font(tempFont.FontFamily, 16, tempFont.Style);
          }
        }

        // Disconnected takes precedence over fault in the text; otherwise the value gets one
        // decimal, so -5.04 shows as "-5.0 A".
        this.lblBatteryCurrent.Text = isSensor1Disconnected ? "Sensor Disconnected" : (isSensor1Fault ? "Sensor Fault" : batteryCurrent.ToString("0.0", nfi) + " A");
        this.IsSensor2Disconnected  = isSensor2Disconnected;
        this.IsSensor2Fault         = isSensor2Fault;

        // The charger label follows the same red color, 12 pt font and text rules as the battery
        // label above.
        tempFont = this.lblChargerCurrent.Font;

        if (isSensor2Disconnected || isSensor2Fault)
        {
          this.lblChargerCurrent.ForeColor = Color.Red;

          if (tempFont.Size != 12.0)
          {
            this.lblChargerCurrent.Font = new Font(tempFont.FontFamily, 12, tempFont.Style);
          }
        }
        else
        {
          this.lblChargerCurrent.ForeColor = Color.Black;

          if (tempFont.Size != 16.0)
          {
            this.lblChargerCurrent.Font = new Font(tempFont.FontFamily, 16, tempFont.Style);
          }
        }

        this.lblChargerCurrent.Text = isSensor2Disconnected ? "Sensor Disconnected" : (isSensor2Fault ? "Sensor Fault" : chargerCurrent.ToString("0.0", nfi) + " A" );

        // Any one of the four flags marks the load as unknown, because the load is derived from
        // both sensors.
        bool isMainboardError = isSensor1Disconnected || isSensor1Fault || isSensor2Disconnected || isSensor2Fault;

        // Load is the sum after any polarity reversal. Example: battery -5 A and charger 20 A give
        // a 15 A load. A negative battery current also draws the charging icon on the battery
        // gauge.
        double loadCurrent = batteryCurrent + chargerCurrent;

          // Keeps the black color set above; only the error case turns the label red.
          if (isMainboardError == false)
          {
            lblLoadCurrent.Text = loadCurrent.ToString("0.0", nfi) + " A";
          }
          else
          {
            lblLoadCurrent.Text = "UNKNOWN";
            lblLoadCurrent.ForeColor = Color.Red;
          }

          // The load light is off whenever any sensor is faulty, regardless of the computed load.
          if (loadCurrent < Program.Cfg.Options.LoadThreshold || isMainboardError)
          {
            picLoadCurrent.Image = Resources.light_off;
          }
          else
          {
            picLoadCurrent.Image = Resources.light;
          }

          // The RAW lines show the averages with the zero offset applied.
          var toolTipText = "AN1 RAW    : " + this.AI1FilterValue.ToString("0.00", nfi) +
                              "\nAN1 Current: " + batteryCurrent.ToString("0.00", nfi) + " A" +
                              "\nAN2 RAW    : " + this.AI2FilterValue.ToString("0.00", nfi) +
                              "\nAN2 Current: " + chargerCurrent.ToString("0.00", nfi) + " A\n";

          // One tooltip text is shared by all three current labels.
          ctrlTooltip.SetToolTip(lblBatteryCurrent, toolTipText);
          ctrlTooltip.SetToolTip(lblChargerCurrent, toolTipText);
          ctrlTooltip.SetToolTip(lblLoadCurrent, toolTipText);

          // Runs once per completed window, after the labels, so the scanner receives the same
          // values that are displayed.
          this.LogValuesToFile(batteryCurrent, chargerCurrent, loadCurrent);

          // Daily reports
           DailyReport.UpdateMainBoardValues(batteryCurrent, chargerCurrent, loadCurrent);
        }
      }

      private void HideConnectionIssueWarning()
      {
         lblMainBoardConnectionIssue.Visible = false;
      }

      private void ShowConnectionIssueWarning(AIReadEventArgs e)
      {
         lblMainBoardConnectionIssue.Visible = true;

         // Not connected takes priority; a board that is connected but unreadable gets the second
         // text.
         if (e.IsMainBoardConnected == false)
         {
            lblMainBoardConnectionIssue.Text = "Internal Communications Error. Not connected.";
         }
         else
         {
            lblMainBoardConnectionIssue.Text = "Internal Communications Error. Not readable.";
         }
      }

      /// <summary>
      /// Forwards the three currents to Program.CellsScannerDevice.PostCurrentsValues; this method
      /// writes no file itself.
      /// </summary>
      private void LogValuesToFile(double batCurrent, double chargerCurrent, double loadCurrent)
      {
          Program.CellsScannerDevice.PostCurrentsValues(batCurrent, chargerCurrent, loadCurrent);
      }

      /// <summary>
      /// Moves the single scan marker to the cell being polled. Only one marker shows at a time,
      /// because the previous position is cleared first.
      /// </summary>
      private void OnCellScanCurrentCell(object sender, CellScanCurrentCellEventArgs e)
      {
         if (this.InvokeRequired)
         {
            this.BeginInvoke((MethodInvoker)(() => this.OnCellScanCurrentCell(sender, e)));
            return;
         }

         // Until the settings dialog closes, the marker stays where it was.
         if (DisableCellStatusUpdate)
         {
            return;
         }

         // CellNumber is a zero-based grid position, while the label shows it plus one. Example:
         // with a width of 10, cell 13 lands at column 3, row 1, labelled "14". Cells past the
         // current grid are dropped by the checks below.
         int xPos = e.CellNumber % STATUS_BOX_ARRAY_WIDTH;
         int yPos = e.CellNumber / STATUS_BOX_ARRAY_WIDTH;

         if (xPos < 0 || xPos >= StatusPic.GetLength(0))
         {
            return;
         }

         if (yPos < 0 || yPos >= StatusPic.GetLength(1))
         {
            return;
         }

         // hide previous current cell icon
         if (LabelPrevX != -1 && LabelPrevX < ScanStatusPic.GetLength(0) && LabelPrevY < ScanStatusPic.GetLength(1))
         {
            // The previous marker is cleared only while its coordinates still fit the grid,
            // because a resize or settings change can shrink the grid.
            ScanStatusPic[LabelPrevX, LabelPrevY].Image = null;
         }

         // update background & label color
         Image icon = Resources.White_Circle;

         // A blue marker is used when the cell's last result failed, its status is still 0 (none
         // or not yet read), or its status is in the yellow-background list. Every other cell gets
         // a white marker.
         if (StatusLabel[xPos, yPos].Tag is CellScanResultEventArgs args && args.IsFailed)
         {
            icon = Resources.Blue_Circle;
         }
         else if (StatusWithYellowBackground.Contains(CellAlarmStatus[xPos, yPos]) || CellAlarmStatus[xPos, yPos] == 0)
         {
            icon = Resources.Blue_Circle;
         }


         ScanStatusPic[xPos, yPos].Image = icon;

         // Remembered so the next call can clear this marker.
         LabelPrevX = xPos;
         LabelPrevY = yPos;
      }

      /// <summary>
      /// Stores the full result in the label tag even for a failed read, so blinking, the blue
      /// marker and the click details all see it. Only a successful read changes the box image, the
      /// status key and the daily report.
      /// </summary>
      private void OnCellScanResult(object sender, CellScanResultEventArgs e)
      {
         if (this.InvokeRequired)
         {
            this.BeginInvoke((MethodInvoker)(() => this.OnCellScanResult(sender, e)));
            return;
         }

         if (DisableCellStatusUpdate)
         {
            return;
         }

         int xPos = e.CellNumber % STATUS_BOX_ARRAY_WIDTH;
         int yPos = e.CellNumber / STATUS_BOX_ARRAY_WIDTH;

         if (xPos < 0 || xPos >= StatusPic.GetLength(0))
         {
            return;
         }

         if (yPos < 0 || yPos >= StatusPic.GetLength(1))
         {
            return;
         }

         // update events state for this cell
         StatusLabel[xPos, yPos].Tag = e;

         // A failed read leaves the box image and CellAlarmStatus at their last values, and
         // BlinkFailedMonitorStatus alternates the image while the tag says failed.
         if (e.IsRead)
         {
            // Warning bands are 5% of each configured range, measured inward from its limits.
            // Example: Low 2.00 V and High 2.40 V give a 0.02 V guard, so 2.39 V is a high warning
            // and 2.01 V a low warning.
            double voltageGuard     = (Program.Cfg.Options.CellVoltageHigh - Program.Cfg.Options.CellVoltageLow) * 0.05;
            double temperatureGuard = (Program.Cfg.Options.TemperatureHigh - Program.Cfg.Options.TemperatureLow) * 0.05;

            // 0 in either part means the value is inside the normal band.
            int tempStatus    = 0;
            int voltageStatus = 0;

            // Alarm limits are tested before warning bands, so a value past a limit is always an
            // alarm and never a warning.
            if (e.VoltageAsVolt > Program.Cfg.Options.CellVoltageHigh)
            {
               voltageStatus = STATUS_HIGH_VOLTAGE_ALARM;
            }
            else if (e.VoltageAsVolt < Program.Cfg.Options.CellVoltageLow)
            {
               voltageStatus = STATUS_LOW_VOLTAGE_ALARM;
            }
            else if (e.VoltageAsVolt + voltageGuard > Program.Cfg.Options.CellVoltageHigh)
            {
               voltageStatus = STATUS_HIGH_VOLTAGE_WARNING;
            }
            else if (e.VoltageAsVolt - voltageGuard < Program.Cfg.Options.CellVoltageLow)
            {
               voltageStatus = STATUS_LOW_VOLTAGE_WARNING;
            }

            // Temperature uses the same order and the same 5% guard. Example: Low 32 and High 122
            // give a 4.5 degree guard, so 118 is a high warning and 123 a high alarm.
            if (e.TemperatureAsF > Program.Cfg.Options.TemperatureHigh)
            {
               tempStatus = STATUS_HIGH_TEMPERATURE_ALARM;
            }
            else if (e.TemperatureAsF < Program.Cfg.Options.TemperatureLow)
            {
               tempStatus = STATUS_LOW_TEMPERATURE_ALARM;
            }
            else if (e.TemperatureAsF + temperatureGuard > Program.Cfg.Options.TemperatureHigh)
            {
               tempStatus = STATUS_HIGH_TEMPERATURE_WARNING;
            }
            else if (e.TemperatureAsF - temperatureGuard < Program.Cfg.Options.TemperatureLow)
            {
               tempStatus = STATUS_LOW_TEMPERATURE_WARNING;
            }

            // Temperature codes occupy the units (0..4) and voltage codes the hundreds (0..400),
            // so their sum is unique. Example: a high-voltage warning (300) with a
            // high-temperature alarm (4) gives key 304, loaded from resource Status_304.
            int key     = tempStatus + voltageStatus;
            Image image = Resources.Status_0;

            // CellAlarmStatus changes only when the key has an entry. Otherwise the Status_0 image
            // is shown and the previous status is kept.
            if (StatusIcons.ContainsKey(key))
            {
               image = StatusIcons[key];
               CellAlarmStatus[xPos, yPos] = key;
            }


            StatusPic[xPos, yPos].Image = image;

            // Daily reports
            DailyReport.UpdateCellValues(e.CellNumber, e.VoltageAsVolt, e.TemperatureAsF);
         }
      }

      /// <summary>
      /// Runs on the caller's thread with no UI access. Program.DbLock serialises database use, and
      /// the file is created on first use.
      /// </summary>
      private void OnAllCellsScan(object sender, AllCellsScanEventArgs e)
      {
         // save to db
         lock (Program.DbLock)
         {
            // The path is built from configuration on every scan, so a changed directory or file
            // name takes effect on the next scan.
            string dbFile = Program.Cfg.Options.LogValuesDir + "\\" + Program.Cfg.Options.VoltageDbFile;

            if (!File.Exists(dbFile))
            {
               if (!SQLiteHelpers.CreateVoltageDb(dbFile, out string createError))
               {
                  Log.Error($"Create database [{dbFile}] failed.");
                  Log.Error($"Exception: {createError}.");
                  // If the database cannot be created, this scan's voltages are not recorded.
                  return;
               }
            }

            // An append failure is only logged; the next scan tries again with its own record.
            if (!SQLiteHelpers.AppendVoltageRecord(dbFile, e.Voltage, out string appendError))
            {
               Log.Error($"Record Voltage to [{dbFile}] failed.");
               Log.Error($"Exception: {appendError}.");
            }
         }
      }

      /// <summary>
      /// Orientation decides the grid width, so a resize rebuilds the grid before it is laid out
      /// again.
      /// </summary>
      private void OnResize(object sender, EventArgs e)
      {
         ReInitStatusArray();
         ProcessLayout();
      }

      /// <summary>
      /// Marshals to the UI thread with Invoke, so threads that change the alarm state can call it
      /// directly.
      /// </summary>
      private void ProcessLayout()
      {
         if (this.InvokeRequired)
         {
            this.Invoke((MethodInvoker)ProcessLayout);
            return;
         }

         // panelTopMiddleLeft:  Battery Status
         // panelTopMiddleRight: Charger Current

         int panelWidth = ClientSize.Width / 3;

         // calc top middle left section
         int panelX = 0;

         panelTopMiddleLeft.Width = panelWidth;
         panelTopMiddleLeft.Location = new Point(panelX, 0);
         panelX += panelWidth;

         // calc top middle right section
         panelTopMiddleRight.Width = panelWidth;
         panelTopMiddleRight.Location = new Point(panelX, 0);
         panelX += panelWidth;

         // calc top right section
         panelTopRight.Width = panelWidth;
         panelTopRight.Location = new Point(panelX, 0);

         // calc bottom section
         int PADDING_X = 64;
         // The bottom buttons sit in four equal slots between 64 px side margins, each a third of
         // its slot's spare width from the slot's left edge. Example: a 1024 px width gives 224 px
         // slots, so Settings sits at 64 + (224 - 123) / 3 = 97.
         int slotWidth = (ClientSize.Width - PADDING_X * 2) / 4;

         picSettings.Location    = new Point(PADDING_X + (int)((slotWidth - picSettings.Width) / 3.0), picSettings.Location.Y);
         picChart.Location       = new Point(PADDING_X + slotWidth + (int)((slotWidth - picChart.Width) / 3.0), picChart.Location.Y);
         picUsbDrive.Location    = new Point(PADDING_X + slotWidth * 2 + (int)((slotWidth - picUsbDrive.Width) / 3.0), picUsbDrive.Location.Y);
         picTest.Location        = new Point(PADDING_X + slotWidth * 3 + (int)((slotWidth - picTest.Width) / 3.0), picTest.Location.Y);
         picAmpereMeter.Location = new Point(panelWidth / 2 - picAmpereMeter.Size.Width / 2, picAmpereMeter.Location.Y);

         // By default the cells panel fills the band between the bottom of lblMessageInfo and the
         // top of the bottom buttons.
         int panelBaseY = lblMessageInfo.Location.Y + lblMessageInfo.Size.Height;
         int panelH     = picUsbDrive.Location.Y - lblMessageInfo.Location.Y - lblMessageInfo.Size.Height;

         // calc alarm panels
         if (IsInAlarmState)
         {
            int totalWidth = ClientSize.Width;

            // Centred across the whole form; for example, a 1024 px form and a 390 px button give
            // x = 317.
            panelX = (totalWidth - picAlarmButton.Width) / 2;
            picAlarmButton.Location = new Point(panelX, panelBaseY);
            picAlarmButton.Visible = true;

            // While the alarm button shows, the cells panel starts 10 px below it and loses that
            // height.
            panelBaseY = lblMessageInfo.Location.Y + lblMessageInfo.Size.Height + picAlarmButton.Height + 10;
            panelH = picUsbDrive.Location.Y - picAlarmButton.Location.Y - picAlarmButton.Size.Height - 10;
         }
         else
         {
            picAlarmButton.Visible = false;
         }

         // calc main cells panel
         panelStatus.Location = new Point(0, panelBaseY);
         panelStatus.Size     = new Size(ClientSize.Width, panelH);


         // Layout also runs from the constructor's Resize before the grid exists. The panels are
         // still placed then, and only the box sizing is skipped.
         if (StatusPic == null)
         {
            return;
         }

         // calc cells grid and margins
         double boxWidth  = panelStatus.Size.Width / (STATUS_BOX_ARRAY_WIDTH * 1.0);
         double boxHeight = panelStatus.Size.Height / (STATUS_BOX_ARRAY_HEIGHT * 1.0);
         // Boxes are square with side equal to the smaller of the two cell sizes. Example: a
         // 1000x400 panel with a 20x2 grid gives boxes of 50 px with a 150 px top margin (m_y
         // below).
         double wh        = Math.Min(boxWidth, boxHeight);

         Font font = null;
         int maxW  = (int)(wh * 0.8);

         // Picks the largest bold font, from 100 down to 6, in which "100" is narrower than 80% of
         // a box. If none fits, size 6 is used. Example: a 50 px box allows text under 40 px.
         for (int i = 100; i >= 6; i--)
         {
            // A size that did not fit is released before the next is tried.
            font?.Dispose();
            font = new Font(FontFamily.GenericSansSerif, i, FontStyle.Bold);

            if (TextRenderer.MeasureText("100", font).Width < maxW)
            {
               break;
            }
         }

         // The margins centre the grid, and the axis with spare room gets it; the 1000x400 panel
         // with 50 px boxes gives m_x = 0.
         double m_x = (panelStatus.Size.Width - wh * STATUS_BOX_ARRAY_WIDTH) / 2.0;
         double m_y = (panelStatus.Size.Height - wh * STATUS_BOX_ARRAY_HEIGHT) / 2.0;

         // update status icons
         for (int i = 0; i < STATUS_BOX_ARRAY_WIDTH; i++)
         {
            for (int j = 0; j < STATUS_BOX_ARRAY_HEIGHT; j++)
            {
               int x = (int)(wh * i + m_x);
               int y = (int)(wh * j + m_y);

               StatusPic[i, j].Size = new Size((int)wh, (int)wh);
               StatusPic[i, j].Location = new Point(x, y);

               // The marker is a fifth of the box and is inset by an eighth; 50 px boxes give a 10
               // px marker at (6, 6).
               int labelW  = (int)(wh / 5.0);
               int margin  = (int)(wh / 8.0);

               ScanStatusPic[i, j].Size = new Size(labelW, labelW);
               ScanStatusPic[i, j].Location = new Point(margin, margin);
               StatusLabel[i, j].Font = font;
               // The label covers the whole box, so the number is centred and the whole box is the
               // click target.
               StatusLabel[i, j].Size = new Size((int)wh, (int)wh);

               // Boxes numbered past the configured cell count are hidden. The grid is
               // rectangular, so the last row may be partly empty.
               if (int.Parse(StatusLabel[i, j].Text) > Program.Cfg.Options.CellsCount)
               {
                  StatusPic[i, j].Visible = false;
               }
            }
         }
      }

      /// <summary>
      /// The timer ticks every 10 ms and each task runs on its own elapsed-time gate. MinValue
      /// start times make every task run on the first tick.
      /// </summary>
      private void OnTimer(object sender, EventArgs e)
      {
         // One timestamp serves every gate check in a tick, while each gate's restart time is read
         // fresh after its task.
         var curTime = DateTime.Now;
         if ((curTime - this._UsbDetectStartTime).TotalMilliseconds > 2000.0)
         {
            this.DetectUsbDrive();
            this._UsbDetectStartTime = DateTime.Now;
         }

         if ((curTime - this._BatteryVoltageStartTime).TotalMilliseconds > 1000.0)
         {
            this.UpdateBatteryVoltage();
            this._BatteryVoltageStartTime = DateTime.Now;
         }

         if ((curTime - this._BlinkStartTime).TotalMilliseconds > 250.0)
         {
            this.BlinkFailedMonitorStatus();
            this._BlinkStartTime = DateTime.Now;
         }

         // Checked on every tick with no time gate; saving and resetting happen in the same tick.
         if (DailyReport.IsTimeToSave)
         {
            DailyReport.SaveToDisk();
            DailyReport.Reset();
         }

         if ((curTime - this._TestAlarmStateTime).TotalMilliseconds > 1000.0)
         {
            TestAlarmState();
            this._TestAlarmStateTime = DateTime.Now;
         }

         // MaxValue makes this difference negative, so the window is only restored in the 5
         // minutes after GotoHideStatus.
         if ((curTime - this._HideStartTime).TotalMinutes > 5.0)
         {
            WindowState = FormWindowState.Maximized;
            this._HideStartTime = DateTime.MaxValue;
         }
      }

    /// <summary>
    /// Only Read cells count. High voltage, high temperature or no successful read for an hour
    /// raises the alarm; low limits do not.
    /// </summary>
    private void TestAlarmState()
      {
        bool state = false;
        // CellsStatus is indexed by position, and the loop stops at the first cell that triggers,
        // since one is enough.
        int count = Program.CellsScannerDevice.CellsStatus.Count;

        for (int i = 0; i < count; i++)
        {
          CellStatus cell = Program.CellsScannerDevice.CellsStatus[i];

          if (cell.Status == CellStatus.CommStatus.Read)
          {
            if (cell.VoltageAsVolt > Program.Cfg.Options.CellVoltageHigh)
            {
              state = true;
              break;
            }

            if (cell.TemperatureAsF > Program.Cfg.Options.TemperatureHigh)
            {
              state = true;
              break;
            }

            // Example: a Read cell whose last success was 61 minutes ago raises the alarm even if
            // its stored values are in range.
            if ((DateTime.Now - cell.LastSuccessRequest).TotalHours >= 1.0)
            {
              state = true;
              break;
            }
          }
        }

        // This only ever sets the alarm. It is cleared in OnAlarmStateSet after the main board
        // confirms the reset that the alarm button requests.
        if (state)
        {
          this.IsInAlarmState = state;
          // The same flag is set on the main board object, whose confirmation of a later clear
          // arrives in OnAlarmStateSet.
          Program.MainBoardDevice.IsInAlarmState = state;
          this.ProcessLayout();
        }
      }

      /// <summary>
      /// Only a removable drive whose name starts with D: counts.
      /// </summary>
      private void DetectUsbDrive()
      {
         // update UI
         DriveInfo drive = DriveInfo.GetDrives().Where(o => o.DriveType == DriveType.Removable && o.Name.ToUpper().StartsWith(UsbDriveLetter)).FirstOrDefault();

         // Name is a root path such as "D:\", so after ToUpper the StartsWith test also matches a
         // lower-case letter.
         if (drive != null)
         {
            picUsbDrive.Image = Resources.UsbMemoryStick;
            IsUsbDetected = true;
         }
         else
         {
            picUsbDrive.Image = Resources.UsbMemoryStick_Grey;
            IsUsbDetected = false;
         }
      }

      /// <summary>
      /// Runs every second from OnTimer and picks one of three states: a cell failed, the scanner
      /// port has been closed for over a minute, or a normal total colored by how fresh it is.
      /// </summary>
      private void UpdateBatteryVoltage()
      {
         if (Program.CellsScannerDevice.IsAnyCellFailed)
         {
            lblMessageInfo.Text = "UNKNOWN BATTERY VOLTAGE";
            lblBatteryVoltage.Text = "--";
            lblBatteryVoltage.ForeColor = SystemColors.ControlText;
         }
         else
         {
            bool isPortFailed = !Program.CellsScannerDevice.IsComPortOpened;
            // A closed port is reported only after it has stayed closed for more than 60 s.
            bool isTimeout    = Program.CellsScannerDevice.TimeSinceComPortClosed > TimeSpan.FromSeconds(60.0);

            if (isPortFailed && isTimeout)
            {
               lblMessageInfo.Text = "SERIAL PORT IS MISSING (OR FAILED)";
               // Marks every box as failed, so the whole grid blinks until new scan results
               // replace the tags.
               SetCommErrorState();
            }
            else
            {
               lblMessageInfo.Text = "";
               // Formatted with the current culture, unlike the current labels; 52.37 shows as
               // 52.4 V with a dot-decimal culture.
               lblBatteryVoltage.Text = string.Format("{0:0.0} V", Program.CellsScannerDevice.TotalVoltage);
               TimeSpan delta = DateTime.Now - Program.CellsScannerDevice.OldestUpdateTime;

               // MinValue and MaxValue mean there is no update time yet, and count as fresh.
               // Otherwise the voltage turns red when the oldest cell reading is 180 s or older.
               if (Program.CellsScannerDevice.OldestUpdateTime == DateTime.MinValue || Program.CellsScannerDevice.OldestUpdateTime == DateTime.MaxValue || delta.TotalSeconds < 180.0)
               {
                  lblBatteryVoltage.ForeColor = SystemColors.ControlText;
               }
               else
               {
                  lblBatteryVoltage.ForeColor = Color.Red;
               }
            }
         }

         // Makes BatteryStatus_OnPaint redraw the gauge with the latest total and sensor flags.
         picBatteryStatus.Invalidate();
      }

      /// <summary>
      /// Called every 250 ms, so a failed cell alternates gray and no-connection images with a 500
      /// ms period.
      /// </summary>
      private void BlinkFailedMonitorStatus()
      {
         for (int i = 0; i < STATUS_BOX_ARRAY_WIDTH; i++)
         {
            for (int j = 0; j < STATUS_BOX_ARRAY_HEIGHT; j++)
            {
               // Only boxes with a stored result whose last read failed blink; boxes never scanned
               // keep their gray image.
               if (StatusLabel[i, j].Tag is CellScanResultEventArgs args)
               {
                  if (args.IsFailed)
                  {
                     if (BlinkLabelOff)
                     {
                        StatusPic[i, j].Image = Resources.Status_Button_Gray;
                     }
                     else
                     {
                        StatusPic[i, j].Image = Resources.Status_No_Connection;
                     }
                  }
               }
            }
         }

         BlinkLabelOff = !BlinkLabelOff;
      }

      #endregion

      #region UI Events

      /// <summary>
      /// An empty entry is rejected outright. Otherwise the HMAC of the entry is compared byte for
      /// byte with the stored hash.
      /// </summary>
      private bool IsPasswordCorrect(string password)
      {
         if (password.Length == 0)
         {
            return false;
         }

         // Hashed with the empty salt, which GetStringHash replaces with its built-in key, the
         // same way AdminPassword was produced.
         var enterPassword = GetStringHash(password, "");
         var admPassword   = Convert.FromBase64String(AdminPassword);
         return CompareHash(enterPassword, admPassword);
      }

      /// <summary>
      /// Arrays of different length never match; otherwise stops at the first differing byte.
      /// </summary>
      public static bool CompareHash(byte[] buffer1, byte[] buffer2)
      {
         if (buffer1.Length != buffer2.Length)
         {
            return false;
         }

         for (int i = 0; i < buffer1.Length; i++)
         {
            if (buffer1[i] != buffer2[i])
            {
               return false;
            }
         }

         return true;
      }

      /// <summary>
      /// HMAC-SHA1 keyed with the salt over the ASCII bytes of the text. An empty salt is replaced
      /// by the built-in key, so hashes made with "" and with that key are equal.
      /// </summary>
      public static byte[] GetStringHash(string s, string salt = "")
      {
         if (salt.Length == 0)
         {
            salt = "SALT_PLACEHOLDER";
         }

         var hmac = new System.Security.Cryptography.HMACSHA1(Encoding.ASCII.GetBytes(salt));
         return hmac.ComputeHash(Encoding.ASCII.GetBytes(s));
      }

      /// <summary>
      /// Copies the log directory to the USB drive, ejects it, then optionally deletes the copied
      /// source files. Each step asks first and stops if the user declines.
      /// </summary>
      private void UsbDrive_Click(object sender, EventArgs e)
      {
         // IsUsbDetected can be up to 2 s old, since DetectUsbDrive runs on the timer.
         if (!IsUsbDetected)
         {
            FormMessage.Show("Removable disk D: is not found.", Program.AssemblyTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
         }

         // are you sure?
         if (FormMessage.Show("Copy logs to USB drive ?", Program.AssemblyTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
         {
            return;
         }

         // Create target directory
         string writeDir = UsbDriveLetter + "\\bmars3data\\";

         if (!Directory.Exists(writeDir))
         {
            try
            {
               Directory.CreateDirectory(writeDir);
            }
            catch (Exception exc)
            {
               FormMessage.Show("Cannot create target directory on removable disk [D:].\nLog file copying operation is cancelled.", Program.AssemblyTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
               Log.Error("Cannot create target directory on removable disk[D:].");
               Log.Error("Exception: " + exc.Message + ".");
               return;
            }
         }

         // check free space on USB drive
         long requiredSpace  = FileHelpers.DirectorySize(Program.Cfg.Options.LogValuesDir);
         long availableSpace = FileHelpers.AvailableDiskSpace(UsbDriveLetter);

         // Too little space only warns, and the user may still copy.
         if (availableSpace < requiredSpace)
         {
            string req   = FileHelpers.FormatSize(requiredSpace);
            string avail = FileHelpers.FormatSize(availableSpace);

            if (FormMessage.Show("Removable disk D: does not have enough free space.\nRequesred space: " + req + "\nAvailable space: " + avail + "\nDo you want to continue?.", Program.AssemblyTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
               return;
            }
         }

         // copy files
         lblUsbMessage.Text = "Copying files ...";
         lblUsbMessage.Visible = true;

         FormLogFilesCopy formCopy = new FormLogFilesCopy { SrcDirectory = Program.Cfg.Options.LogValuesDir, DestDirectory = UsbDriveLetter + "\\bmars3data\\" };

         // Blocks until the copy dialog closes. Any result but OK ends here, with nothing ejected
         // or deleted.
         DialogResult copyResult = formCopy.ShowDialog();
         lblUsbMessage.Visible = false;

         if (copyResult != DialogResult.OK)
         {
            return;
         }

         // eject USB drive
         lblUsbMessage.Text    = "Ejecting USB drive ...";
         lblUsbMessage.Visible = true;
         // Lets the label paint before the blocking eject call.
         Application.DoEvents();

         // Ejects by drive letter, then re-reads the drive list at once instead of waiting for the
         // timer.
         RemoveDriveByLetter.DiskVolumeControl.RemoveDrive(UsbDriveLetter);
         DetectUsbDrive();

         lblUsbMessage.Visible = false;
         Application.DoEvents();

         // The drive still being found after the eject means the eject did not take effect.
         if (IsUsbDetected)
         {
            FormMessage.Show("Cannot eject disk D:.\nPossibly it is open for exclusive control by anotehr application..", Program.AssemblyTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
         }
         else
         {
            FormMessage.Show("USB Drive ejected.Please remove it.", Program.AssemblyTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
         }

         // remove log files
         if (FormMessage.Show("Do you want to delete all copied log files from the disk?.", Program.AssemblyTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
         {
            return;
         }

         lblUsbMessage.Text = "Deleting log files ...";
         lblUsbMessage.Visible = true;
         Application.DoEvents();

         // Deletes only files the copy dialog reports as copied. A failed delete is logged and the
         // rest still run.
         foreach (var copiedFile in formCopy.CopiedFiles)
         {
            try
            {
               File.Delete(copiedFile);
            }
            catch (Exception exc)
            {
               Log.Error($"Cannot delete file [{copiedFile}].");
               Log.Error($"Exception: {exc.Message}.");
            }
         }

         lblUsbMessage.Visible = false;
         Application.DoEvents();

         // Shown even when some deletes failed; those failures appear only in the log.
         FormMessage.Show("All copied files removed.", Program.AssemblyTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
      }

      /// <summary>
      /// Requires the password before opening settings. Cell updates and alarm processing are
      /// paused while the dialog is open.
      /// </summary>
      private void Settings_OnClick(object sender, EventArgs e)
      {
         // Cancelling the password dialog returns silently; only a wrong entry gets a message.
         FormPassword frm = new FormPassword();
         if (frm.ShowDialog() != DialogResult.OK)
         {
           return;
         }

         if (!IsPasswordCorrect(frm.EnteredWord))
         {
           FormMessage.Show("Entered password is not correct.", Program.AssemblyTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
           return;
         }

         // Snapshots of the connection settings taken before the dialog. A poller is restarted
         // only if its own settings changed.
         string configLog = $"{Program.Cfg.Options.HostComputer}|{Program.Cfg.Options.DeviceSerialPort}|{Program.Cfg.Options.DevicIPAddress}";
         string serialLog = Program.Cfg.Options.SerialPortName ?? "";

         // Set only after the password passes, and cleared on every path that follows, including
         // the firmware upgrade return.
         DisableCellStatusUpdate = true;
         Program.MainBoardDevice.DisableAlarmProcessing();

         FormSetting mainFormSetting = new FormSetting();
         DialogResult dlgResult      = mainFormSetting.ShowDialog();

         // Alarm processing resumes as soon as the dialog closes, before any new settings are
         // applied.
         Program.MainBoardDevice.EnableAlarmProcessing();

         // Abort closes the console without the exit prompt and sets DoNotRecovery.
         if (dlgResult == DialogResult.Abort)
         {
            Program.DoNotRecovery = true;
            WarnUserBeforeExit = false;
            // Close does not end this method; it goes on and clears DisableCellStatusUpdate at the
            // end.
            Close();
         }

         if (dlgResult == DialogResult.OK)
         {
            if (mainFormSetting.OpenFirmwareUpgradeWindow)
            {
               FormUpgrade upgradeWindow = new FormUpgrade();

               // Cell polling is paused around the upgrade dialog, and the method then returns
               // without applying any other settings changes.
               Program.CellsScannerDevice.PausePolling();
               upgradeWindow.ShowDialog();
               Program.CellsScannerDevice.ResumePolling();
               DisableCellStatusUpdate = false;
               return;
            }

            // Compared before the scanner's CellsCount is updated below, so this order decides
            // whether the grid is rebuilt. The previous marker position is reset because it may
            // not exist in the new grid.
            if (Program.CellsScannerDevice.CellsCount != Program.Cfg.Options.CellsCount)
            {
               LabelPrevX = LabelPrevY = -1;

               ReInitStatusArray();
               ProcessLayout();
            }

            // Copied whenever OK is pressed, even when nothing changed.
            Program.CellsScannerDevice.CellsCount = Program.Cfg.Options.CellsCount;
            Program.MainBoardDevice.SerialPortName = Program.Cfg.Options.DeviceSerialPort;
            Program.MainBoardDevice.IPAddress = Program.Cfg.Options.DevicIPAddress;

            string configLogNew = $"{Program.Cfg.Options.HostComputer}|{Program.Cfg.Options.DeviceSerialPort}|{Program.Cfg.Options.DevicIPAddress}";
            string serialLogNew = Program.Cfg.Options.SerialPortName ?? "";

            // Changing DeviceSerialPort, the IP address or the host type restarts only the main
            // board poller; changing SerialPortName restarts only the scanner.
            if (configLogNew != configLog)
            {
               Program.MainBoardDevice.StopPolling();
               Program.MainBoardDevice.StartPolling();
            }

            if (serialLogNew != serialLog)
            {
               Program.CellsScannerDevice.StopPolling();
               Program.CellsScannerDevice.StartPolling();
            }
         }

         DisableCellStatusUpdate = false;
      }

      /// <summary>
      /// Paints the gauge directly on each repaint: the chosen battery image fills the control, and
      /// a question mark or a charging icon is drawn centred at 40% by 60% of its size.
      /// </summary>
      private void BatteryStatus_OnPaint(object sender, PaintEventArgs e)
      {
         Image bIcon = Resources.Battery_0;

         // With any failed cell the total cannot be trusted, so the empty gauge with a question
         // mark is shown instead of a level.
         if (Program.CellsScannerDevice.IsAnyCellFailed)
         {
            e.Graphics.DrawImage(bIcon, new Rectangle(0, 0, picBatteryStatus.Width, picBatteryStatus.Height));

            Image mIcon = Resources.Question_Mark;

            int width  = (int)(picBatteryStatus.Width * 0.4);
            int height = (int)(picBatteryStatus.Height * 0.6);

            Rectangle rec = new Rectangle((picBatteryStatus.Width - width) / 2, (picBatteryStatus.Height - height) / 2, width, height);
            e.Graphics.DrawImage(mIcon, rec);
         }
         else
         {
            double lowV  = Program.Cfg.Options.BatteryLowVoltage;
            double highV = Program.Cfg.Options.BatteryHighVoltage;
            // Position of the total voltage within the configured low..high range. Example: 52 V
            // in a 48..56 V range gives 0.5, which shows Battery_50. Values of 0.01 or below show
            // Battery_0, and anything above 0.9 shows Battery_100.
            double volt  = (Program.CellsScannerDevice.TotalVoltage - lowV) / (highV - lowV);

            // The bands do not overlap, so at most one of these tests applies; a ratio of 0.01 or
            // below, including a total under the low limit, keeps Battery_0.
            if (volt > 0.01 && volt <= 0.1)
            {
               bIcon = Resources.Battery_10;
            }

            if (volt > 0.1 && volt <= 0.2)
            {
               bIcon = Resources.Battery_20;
            }

            if (volt > 0.2 && volt <= 0.3)
            {
               bIcon = Resources.Battery_30;
            }

            if (volt > 0.3 && volt <= 0.4)
            {
               bIcon = Resources.Battery_40;
            }

            if (volt > 0.4 && volt <= 0.5)
            {
               bIcon = Resources.Battery_50;
            }

            if (volt > 0.5 && volt <= 0.6)
            {
               bIcon = Resources.Battery_60;
            }

            if (volt > 0.6 && volt <= 0.7)
            {
               bIcon = Resources.Battery_70;
            }

            if (volt > 0.7 && volt <= 0.8)
            {
               bIcon = Resources.Battery_80;
            }

            if (volt > 0.8 && volt <= 0.9)
            {
               bIcon = Resources.Battery_90;
            }

            if (volt > 0.9)
            {
               bIcon = Resources.Battery_100;
            }

            e.Graphics.DrawImage(bIcon, new Rectangle(0, 0, picBatteryStatus.Width, picBatteryStatus.Height));
         }

         // The charging icon can appear over either gauge, but only when no sensor flag is set;
         // for example, a BatteryCurrent of -2.5 A with no flags draws it.
         bool isMainboardError = this.IsSensor1Disconnected || this.IsSensor1Fault || this.IsSensor2Disconnected || this.IsSensor2Fault;
         if (isMainboardError == false && this.BatteryCurrent < 0.0)
         {
            Image mIcon = Resources.charge;

            int width = (int)(picBatteryStatus.Width * 0.4);
            int height = (int)(picBatteryStatus.Height * 0.6);

            Rectangle rec = new Rectangle((picBatteryStatus.Width - width) / 2, (picBatteryStatus.Height - height) / 2, width, height);
            e.Graphics.DrawImage(mIcon, rec);
         }
      }

      private void CellStatus_OnClick(object sender, EventArgs e)
      {
         // Only labels with a stored result respond; clicks on boxes never scanned do nothing.
         if (sender is Label lbl)
         {
            if (lbl.Tag is CellScanResultEventArgs args)
            {
               string msg         = "Cannot read cell's status.\nCommunication issue.";
               MessageBoxIcon ico = MessageBoxIcon.Error;

               if (args.IsRead)
               {
                  ico = MessageBoxIcon.Information;
                  msg = $"Voltage: {args.VoltageAsVolt:0.00} V\n\nTemperature: {args.TemperatureAsF:0.0} ° F";

                  // LastUpdateTime comes from the stored result itself, so the age is measured
                  // from that cell's last result.
                  TimeSpan delta = DateTime.Now - args.LastUpdateTime;

                  if (delta.TotalSeconds > 180.0)
                  {
                     string lastUpdate = GetFormattedUpdateTime(delta);
                     msg += $"\n\nLast Updated {lastUpdate} ago.";
                  }
               }

               FormMessage.Show(msg, Program.AssemblyTitle, MessageBoxButtons.OK, ico);
            }
         }
      }

      /// <summary>
      /// Example: 600 s gives "10 mins" and 3725 s gives "1 hr(s) 2 mins".
      /// </summary>
      private string GetFormattedUpdateTime(TimeSpan ts)
      {
         string lastUpdate;

         // Truncated to whole seconds, and minutes are whole as well, so 239 s gives "3 mins".
         long delta = (long)ts.TotalSeconds;

         if (delta < 180)
         {
            lastUpdate = $"{delta} sec";
         }
         else if (delta < 3600)
         {
            lastUpdate = $"{delta / 60} mins";
         }
         else
         {
            lastUpdate = $"{delta / 3600} hr(s) {delta % 3600 / 60} mins";
         }

         return lastUpdate;
      }

      private void DiagnosticInfo_OnClick(object sender, LinkLabelLinkClickedEventArgs e)
      {
         FormDiagnosticInfo frm = new FormDiagnosticInfo();
         frm.ShowDialog();
      }

      /// <summary>
      /// The label over the button is wired to this handler too, so a click anywhere on the button
      /// asks the board to clear the alarm.
      /// </summary>
      private void AlarmButton_OnClick(object sender, EventArgs e)
      {
         Program.MainBoardDevice.IsInAlarmState = false;
      }

      private void Chart_OnClick(object sender, EventArgs e)
      {
         FormVoltageChart frm = new FormVoltageChart();
         frm.ShowDialog();
      }

      private void BatteryVoltage_OnClick(object sender, EventArgs e)
      {
         // update outdated time
         TimeSpan delta = DateTime.Now - Program.CellsScannerDevice.OldestUpdateTime;
         
         // Warns only for data older than 180 s; MinValue means no update yet.
         if (Program.CellsScannerDevice.OldestUpdateTime != DateTime.MinValue && delta.TotalSeconds > 180.0)
         {
            string lastUpdate = this.GetFormattedUpdateTime(delta);
            FormMessage.Show("Battery Voltage is outdated!\n" + "Last Updated " + lastUpdate + " ago.", Program.AssemblyTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
         }
      }

      /// <summary>
      /// The button state is read again from Program.TestWork after the test dialog closes.
      /// </summary>
      private void Test_Click(object sender, EventArgs e)
      {
        FormTesting frm = new FormTesting();
        frm.ShowDialog();
        ResetTestButton();
      }

      /// <summary>
      /// May arrive off the UI thread. When the sender is a string, it is shown to the user as the
      /// message.
      /// </summary>
      private void OnTestFinished(object sender, EventArgs e)
      {
         if (this.InvokeRequired)
         {
            this.BeginInvoke((MethodInvoker)(() => OnTestFinished(sender, e)));
            return;
         }

         ResetTestButton();

         if (sender is string str)
         {
            FormMessage.Show(str, Program.AssemblyTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
         }
      }

      /// <summary>
      /// True only while the latest completed window is current; OnAIRead clears it after a failed
      /// read.
      /// </summary>
      public bool IsAvgValueOfHallSensorsReady
      {
         get
         {
            return IsAIValuesRead;
         }
      }

      /// <summary>
      /// Returns the averages before zero offset, truncated to whole counts.
      /// </summary>
      public void GetLatestAvgValueOfHallSensors(out int ai1Value, out int ai2Value)
      {
         // Example: an average of 2047.8 returns 2047.
         ai1Value = (int)AI1RawFilterValue;
         ai2Value = (int)AI2RawFilterValue;
      }

      // hide window
      public void GotoHideStatus()
      {
         // Minimizes now; OnTimer maximizes again after 5 minutes.
         _HideStartTime = DateTime.Now;
         WindowState = FormWindowState.Minimized;
      }

      /// <summary>
      /// Replaces every tag, including boxes past the cell count, which ProcessLayout has hidden.
      /// </summary>
      private void SetCommErrorState()
      {
         for (int i = 0; i < STATUS_BOX_ARRAY_WIDTH; i++)
         {
            for (int j = 0; j < STATUS_BOX_ARRAY_HEIGHT; j++)
            {
               // Ids follow the same zero-based numbering as CellNumber. Marking every box failed
               // makes them all blink.
               int id = i + j * STATUS_BOX_ARRAY_WIDTH;
               StatusLabel[i, j].Tag = new CellScanResultEventArgs(id, DateTime.Now, CellStatus.CommStatus.Failed);
            }
         }

         // Invalidates the form; the box images change on the next blink tick rather than here.
         this.Invalidate();
      }

      /// <summary>
      /// Opens and closes the port once to test access. Any exception, such as a busy or missing
      /// port, counts as unavailable.
      /// </summary>
      private bool TestCOMStatus(string Comport)
      {
         // The baud rate and framing matter only for this single test open.
         try
         {
            SerialPort serial = new SerialPort(Comport, 9600, Parity.None, 8, StopBits.One);
            serial.Open();
            serial.Close();
            return true;
         }
         catch (Exception)
         {
            return false;
         }
      }

      #endregion

      #region UnregisterFromSystemEvents

      /// <summary>
      /// Detaches the same five static handlers that RegisterForSystemEvents attached.
      /// </summary>
      private void UnregisterFromSystemEvents()
      {
         SystemEvents.EventsThreadShutdown -= OnEventsThreadShutdown;
         SystemEvents.PowerModeChanged -= OnPowerModeChanged;
         SystemEvents.SessionSwitch -= OnSessionSwitch;
         SystemEvents.SessionEnding -= OnSessionEnding;
         SystemEvents.SessionEnded -= OnSessionEnded;
      }

      /// <summary>
      /// Each call adds another subscription, so each handler would run once per registration;
      /// OnLoad calls it once.
      /// </summary>
      public void RegisterForSystemEvents()
      {
         SystemEvents.EventsThreadShutdown += OnEventsThreadShutdown;
         SystemEvents.PowerModeChanged += OnPowerModeChanged;
         SystemEvents.SessionSwitch += OnSessionSwitch;
         SystemEvents.SessionEnding += OnSessionEnding;
         SystemEvents.SessionEnded += OnSessionEnded;
      }
      #endregion

      /// <summary>
      /// Only the designer container is disposed here. The grid controls are children of
      /// panelStatus, so base.Dispose releases them with the form's control tree.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

      /// <summary>
      /// Lays the form out at a fixed 895x970 client size, borderless and topmost, and OnLoad and
      /// ProcessLayout later move and size most controls for the real screen. It also wires the
      /// Load, Resize, FormClosing, timer and click handlers used above.
      /// </summary>
      private void InitializeComponent()
      {
        this.components = new System.ComponentModel.Container();
        var resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
        this.ilBattery = new System.Windows.Forms.ImageList(this.components);
        this.lblChargerCurrent = new System.Windows.Forms.Label();
        this.panelTopMiddleLeft = new System.Windows.Forms.Panel();
        this.label3 = new System.Windows.Forms.Label();
        this.picBatteryStatus = new System.Windows.Forms.PictureBox();
        this.lblBatteryCurrent = new System.Windows.Forms.Label();
        this.lblBatteryVoltage = new System.Windows.Forms.Label();
        this.panelTopMiddleRight = new System.Windows.Forms.Panel();
        this.picAmpereMeter = new System.Windows.Forms.PictureBox();
        this.label6 = new System.Windows.Forms.Label();
        this.panelStatus = new System.Windows.Forms.Panel();
        this.lblAlarmMessage = new System.Windows.Forms.Label();
        this.picAlarmButton = new System.Windows.Forms.PictureBox();
        this.TimerMain = new System.Windows.Forms.Timer(this.components);
        this.panelTopRight = new System.Windows.Forms.Panel();
        this.picLoadCurrent = new System.Windows.Forms.PictureBox();
        this.label1 = new System.Windows.Forms.Label();
        this.lblLoadCurrent = new System.Windows.Forms.Label();
        this.ctrlTooltip = new System.Windows.Forms.ToolTip(this.components);
        this.lblMessageInfo = new System.Windows.Forms.Label();
        this.linkLabel1 = new System.Windows.Forms.LinkLabel();
        this.lblUsbMessage = new System.Windows.Forms.Label();
        this.picUsbDrive = new System.Windows.Forms.PictureBox();
        this.picSettings = new System.Windows.Forms.PictureBox();
        this.lblMainBoardConnectionIssue = new System.Windows.Forms.Label();
        this.lblSoftwareRevision = new System.Windows.Forms.Label();
        this.picChart = new System.Windows.Forms.PictureBox();
        this.picTest = new System.Windows.Forms.PictureBox();
        this.panelTopMiddleLeft.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.picBatteryStatus)).BeginInit();
        this.panelTopMiddleRight.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.picAmpereMeter)).BeginInit();
        this.panelStatus.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.picAlarmButton)).BeginInit();
        this.panelTopRight.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.picLoadCurrent)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.picUsbDrive)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.picSettings)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.picChart)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.picTest)).BeginInit();
        this.SuspendLayout();
        // 
        // ilBattery
        // 
        this.ilBattery.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilBattery.ImageStream")));
        this.ilBattery.TransparentColor = System.Drawing.Color.Transparent;
        this.ilBattery.Images.SetKeyName(0, "Battery.png");
        // 
        // lblChargerCurrent
        // 
        this.lblChargerCurrent.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.lblChargerCurrent.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point,
        ((byte)(0)));
        this.lblChargerCurrent.Location = new System.Drawing.Point(0, 222);
        this.lblChargerCurrent.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        this.lblChargerCurrent.Name = "lblChargerCurrent";
        this.lblChargerCurrent.Size = new System.Drawing.Size(267, 41);
        this.lblChargerCurrent.TabIndex = 1;
        this.lblChargerCurrent.Text = "--";
        this.lblChargerCurrent.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // panelTopMiddleLeft
        // 
        this.panelTopMiddleLeft.Controls.Add(this.label3);
        this.panelTopMiddleLeft.Controls.Add(this.picBatteryStatus);
        this.panelTopMiddleLeft.Controls.Add(this.lblBatteryCurrent);
        this.panelTopMiddleLeft.Controls.Add(this.lblBatteryVoltage);
        this.panelTopMiddleLeft.Location = new System.Drawing.Point(79, 2);
        this.panelTopMiddleLeft.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.panelTopMiddleLeft.Name = "panelTopMiddleLeft";
        this.panelTopMiddleLeft.Size = new System.Drawing.Size(267, 304);
        this.panelTopMiddleLeft.TabIndex = 3;
        // 
        // label3
        // 
        this.label3.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point,
        ((byte)(0)));
        this.label3.Location = new System.Drawing.Point(0, 181);
        this.label3.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(267, 41);
        this.label3.TabIndex = 3;
        this.label3.Text = "Battery Status";
        this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // picBatteryStatus
        // 
        this.picBatteryStatus.Anchor = System.Windows.Forms.AnchorStyles.Top;
        this.picBatteryStatus.Image = global::Bmars3Console.Properties.Resources.Battery_10;
        this.picBatteryStatus.Location = new System.Drawing.Point(71, 13);
        this.picBatteryStatus.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.picBatteryStatus.Name = "picBatteryStatus";
        this.picBatteryStatus.Size = new System.Drawing.Size(104, 165);
        this.picBatteryStatus.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
        this.picBatteryStatus.TabIndex = 0;
        this.picBatteryStatus.TabStop = false;
        this.picBatteryStatus.Paint += new System.Windows.Forms.PaintEventHandler(this.BatteryStatus_OnPaint);
        // 
        // lblBatteryCurrent
        // 
        this.lblBatteryCurrent.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.lblBatteryCurrent.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point,
        ((byte)(0)));
        this.lblBatteryCurrent.Location = new System.Drawing.Point(0, 222);
        this.lblBatteryCurrent.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        this.lblBatteryCurrent.Name = "lblBatteryCurrent";
        this.lblBatteryCurrent.Size = new System.Drawing.Size(267, 41);
        this.lblBatteryCurrent.TabIndex = 4;
        this.lblBatteryCurrent.Text = "--";
        this.lblBatteryCurrent.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // lblBatteryVoltage
        // 
        this.lblBatteryVoltage.BackColor = System.Drawing.Color.White;
        this.lblBatteryVoltage.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.lblBatteryVoltage.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Bold);
        this.lblBatteryVoltage.ForeColor = System.Drawing.SystemColors.ControlText;
        this.lblBatteryVoltage.Location = new System.Drawing.Point(0, 263);
        this.lblBatteryVoltage.Name = "lblBatteryVoltage";
        this.lblBatteryVoltage.Size = new System.Drawing.Size(267, 41);
        this.lblBatteryVoltage.TabIndex = 8;
        this.lblBatteryVoltage.Text = "--";
        this.lblBatteryVoltage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        this.lblBatteryVoltage.Click += new System.EventHandler(this.BatteryVoltage_OnClick);
        // 
        // panelTopMiddleRight
        // 
        this.panelTopMiddleRight.Controls.Add(this.picAmpereMeter);
        this.panelTopMiddleRight.Controls.Add(this.label6);
        this.panelTopMiddleRight.Controls.Add(this.lblChargerCurrent);
        this.panelTopMiddleRight.Location = new System.Drawing.Point(353, 2);
        this.panelTopMiddleRight.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.panelTopMiddleRight.Name = "panelTopMiddleRight";
        this.panelTopMiddleRight.Size = new System.Drawing.Size(267, 263);
        this.panelTopMiddleRight.TabIndex = 5;
        // 
        // picAmpereMeter
        // 
        this.picAmpereMeter.Anchor = System.Windows.Forms.AnchorStyles.Top;
        this.picAmpereMeter.Image = global::Bmars3Console.Properties.Resources.AmpereMeter1;
        this.picAmpereMeter.Location = new System.Drawing.Point(39, 15);
        this.picAmpereMeter.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.picAmpereMeter.Name = "picAmpereMeter";
        this.picAmpereMeter.Size = new System.Drawing.Size(188, 163);
        this.picAmpereMeter.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
        this.picAmpereMeter.TabIndex = 0;
        this.picAmpereMeter.TabStop = false;
        // 
        // label6
        // 
        this.label6.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point,
        ((byte)(0)));
        this.label6.Location = new System.Drawing.Point(0, 181);
        this.label6.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        this.label6.Name = "label6";
        this.label6.Size = new System.Drawing.Size(267, 41);
        this.label6.TabIndex = 1;
        this.label6.Text = "Charger Current";
        this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // panelStatus
        // 
        this.panelStatus.BackColor = System.Drawing.Color.White;
        this.panelStatus.Controls.Add(this.lblAlarmMessage);
        this.panelStatus.Controls.Add(this.picAlarmButton);
        this.panelStatus.Location = new System.Drawing.Point(0, 398);
        this.panelStatus.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.panelStatus.Name = "panelStatus";
        this.panelStatus.Size = new System.Drawing.Size(895, 413);
        this.panelStatus.TabIndex = 6;
        // 
        // lblAlarmMessage
        // 
        this.lblAlarmMessage.BackColor = System.Drawing.Color.Transparent;
        this.lblAlarmMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point,
        ((byte)(204)));
        this.lblAlarmMessage.Location = new System.Drawing.Point(265, 14);
        this.lblAlarmMessage.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        this.lblAlarmMessage.Name = "lblAlarmMessage";
        this.lblAlarmMessage.Size = new System.Drawing.Size(337, 122);
        this.lblAlarmMessage.TabIndex = 26;
        this.lblAlarmMessage.Text = "ATTENTION. ALARM CONDITION IN EFFECT. PUSH TO ACKNOWLEDGE AND RESET ALARM CONDITIO" +
        "N.";
        this.lblAlarmMessage.Click += new System.EventHandler(this.AlarmButton_OnClick);
        // 
        // picAlarmButton
        // 
        this.picAlarmButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
        this.picAlarmButton.Image = ((System.Drawing.Image)(resources.GetObject("picAlarmButton.Image")));
        this.picAlarmButton.Location = new System.Drawing.Point(100, -43);
        this.picAlarmButton.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.picAlarmButton.Name = "picAlarmButton";
        this.picAlarmButton.Size = new System.Drawing.Size(390, 120);
        this.picAlarmButton.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
        this.picAlarmButton.TabIndex = 25;
        this.picAlarmButton.TabStop = false;
        this.picAlarmButton.Click += new System.EventHandler(this.AlarmButton_OnClick);
        // 
        // TimerMain
        // 
        this.TimerMain.Interval = 10;
        this.TimerMain.Tick += new System.EventHandler(this.OnTimer);
        // 
        // panelTopRight
        // 
        this.panelTopRight.Controls.Add(this.picLoadCurrent);
        this.panelTopRight.Controls.Add(this.label1);
        this.panelTopRight.Controls.Add(this.lblLoadCurrent);
        this.panelTopRight.Location = new System.Drawing.Point(628, 2);
        this.panelTopRight.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.panelTopRight.Name = "panelTopRight";
        this.panelTopRight.Size = new System.Drawing.Size(267, 263);
        this.panelTopRight.TabIndex = 9;
        // 
        // picLoadCurrent
        // 
        this.picLoadCurrent.Anchor = System.Windows.Forms.AnchorStyles.Top;
        this.picLoadCurrent.Image = global::Bmars3Console.Properties.Resources.light_off;
        this.picLoadCurrent.Location = new System.Drawing.Point(39, 15);
        this.picLoadCurrent.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.picLoadCurrent.Name = "picLoadCurrent";
        this.picLoadCurrent.Size = new System.Drawing.Size(188, 163);
        this.picLoadCurrent.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
        this.picLoadCurrent.TabIndex = 0;
        this.picLoadCurrent.TabStop = false;
        // 
        // label1
        // 
        this.label1.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point,
        ((byte)(0)));
        this.label1.Location = new System.Drawing.Point(0, 181);
        this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(267, 41);
        this.label1.TabIndex = 1;
        this.label1.Text = "Load Current";
        this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // lblLoadCurrent
        // 
        this.lblLoadCurrent.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.lblLoadCurrent.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point,
        ((byte)(0)));
        this.lblLoadCurrent.Location = new System.Drawing.Point(0, 222);
        this.lblLoadCurrent.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        this.lblLoadCurrent.Name = "lblLoadCurrent";
        this.lblLoadCurrent.Size = new System.Drawing.Size(267, 41);
        this.lblLoadCurrent.TabIndex = 1;
        this.lblLoadCurrent.Text = "--";
        this.lblLoadCurrent.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // ctrlTooltip
        // 
        this.ctrlTooltip.AutoPopDelay = 10000;
        this.ctrlTooltip.InitialDelay = 500;
        this.ctrlTooltip.IsBalloon = true;
        this.ctrlTooltip.ReshowDelay = 100;
        this.ctrlTooltip.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
        this.ctrlTooltip.ToolTipTitle = "Diagnostic Information";
        // 
        // lblMessageInfo
        // 
        this.lblMessageInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.lblMessageInfo.BackColor = System.Drawing.Color.White;
        this.lblMessageInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 16.2F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point,
        ((byte)(0)));
        this.lblMessageInfo.ForeColor = System.Drawing.Color.Red;
        this.lblMessageInfo.Location = new System.Drawing.Point(0, 355);
        this.lblMessageInfo.Name = "lblMessageInfo";
        this.lblMessageInfo.Size = new System.Drawing.Size(895, 38);
        this.lblMessageInfo.TabIndex = 7;
        this.lblMessageInfo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // linkLabel1
        // 
        this.linkLabel1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
        this.linkLabel1.AutoSize = true;
        this.linkLabel1.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold);
        this.linkLabel1.Location = new System.Drawing.Point(16, 928);
        this.linkLabel1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        this.linkLabel1.Name = "linkLabel1";
        this.linkLabel1.Size = new System.Drawing.Size(210, 31);
        this.linkLabel1.TabIndex = 24;
        this.linkLabel1.TabStop = true;
        this.linkLabel1.Text = "Diagnostic Info";
        this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.DiagnosticInfo_OnClick);
        // 
        // lblUsbMessage
        // 
        this.lblUsbMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point,
        ((byte)(204)));
        this.lblUsbMessage.ForeColor = System.Drawing.Color.Red;
        this.lblUsbMessage.Location = new System.Drawing.Point(252, 935);
        this.lblUsbMessage.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        this.lblUsbMessage.Name = "lblUsbMessage";
        this.lblUsbMessage.Size = new System.Drawing.Size(419, 29);
        this.lblUsbMessage.TabIndex = 26;
        this.lblUsbMessage.Text = "label4";
        this.lblUsbMessage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        this.lblUsbMessage.Visible = false;
        // 
        // picUsbDrive
        // 
        this.picUsbDrive.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
        this.picUsbDrive.Image = ((System.Drawing.Image)(resources.GetObject("picUsbDrive.Image")));
        this.picUsbDrive.Location = new System.Drawing.Point(381, 818);
        this.picUsbDrive.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.picUsbDrive.Name = "picUsbDrive";
        this.picUsbDrive.Size = new System.Drawing.Size(144, 113);
        this.picUsbDrive.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
        this.picUsbDrive.TabIndex = 0;
        this.picUsbDrive.TabStop = false;
        this.picUsbDrive.Click += new System.EventHandler(this.UsbDrive_Click);
        // 
        // picSettings
        // 
        this.picSettings.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
        this.picSettings.Image = global::Bmars3Console.Properties.Resources.Settings;
        this.picSettings.Location = new System.Drawing.Point(67, 818);
        this.picSettings.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.picSettings.Name = "picSettings";
        this.picSettings.Size = new System.Drawing.Size(123, 113);
        this.picSettings.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
        this.picSettings.TabIndex = 0;
        this.picSettings.TabStop = false;
        this.picSettings.Click += new System.EventHandler(this.Settings_OnClick);
        // 
        // lblMainBoardConnectionIssue
        // 
        this.lblMainBoardConnectionIssue.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
        | System.Windows.Forms.AnchorStyles.Right)));
        this.lblMainBoardConnectionIssue.Font = new System.Drawing.Font("Microsoft Sans Serif", 16.2F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point,
        ((byte)(204)));
        this.lblMainBoardConnectionIssue.ForeColor = System.Drawing.Color.Red;
        this.lblMainBoardConnectionIssue.Location = new System.Drawing.Point(0, 306);
        this.lblMainBoardConnectionIssue.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        this.lblMainBoardConnectionIssue.Name = "lblMainBoardConnectionIssue";
        this.lblMainBoardConnectionIssue.Size = new System.Drawing.Size(895, 42);
        this.lblMainBoardConnectionIssue.TabIndex = 26;
        this.lblMainBoardConnectionIssue.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        this.lblMainBoardConnectionIssue.Visible = false;
        // 
        // lblSoftwareRevision
        // 
        this.lblSoftwareRevision.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.lblSoftwareRevision.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point,
        ((byte)(204)));
        this.lblSoftwareRevision.ForeColor = System.Drawing.Color.DimGray;
        this.lblSoftwareRevision.Location = new System.Drawing.Point(679, 935);
        this.lblSoftwareRevision.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        this.lblSoftwareRevision.Name = "lblSoftwareRevision";
        this.lblSoftwareRevision.Size = new System.Drawing.Size(216, 29);
        this.lblSoftwareRevision.TabIndex = 26;
        this.lblSoftwareRevision.Text = "revision";
        this.lblSoftwareRevision.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
        // 
        // picChart
        // 
        this.picChart.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
        this.picChart.Image = ((System.Drawing.Image)(resources.GetObject("picChart.Image")));
        this.picChart.Location = new System.Drawing.Point(229, 818);
        this.picChart.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.picChart.Name = "picChart";
        this.picChart.Size = new System.Drawing.Size(144, 113);
        this.picChart.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
        this.picChart.TabIndex = 27;
        this.picChart.TabStop = false;
        this.picChart.Click += new System.EventHandler(this.Chart_OnClick);
        // 
        // picTest
        // 
        this.picTest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
        this.picTest.ErrorImage = ((System.Drawing.Image)(resources.GetObject("picTest.ErrorImage")));
        this.picTest.Image = ((System.Drawing.Image)(resources.GetObject("picTest.Image")));
        this.picTest.InitialImage = ((System.Drawing.Image)(resources.GetObject("picTest.InitialImage")));
        this.picTest.Location = new System.Drawing.Point(548, 818);
        this.picTest.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.picTest.Name = "picTest";
        this.picTest.Size = new System.Drawing.Size(123, 113);
        this.picTest.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
        this.picTest.TabIndex = 28;
        this.picTest.TabStop = false;
        this.picTest.Click += new System.EventHandler(this.Test_Click);
        // 
        // FormMain
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.BackColor = System.Drawing.Color.White;
        this.ClientSize = new System.Drawing.Size(895, 970);
        this.Controls.Add(this.picTest);
        this.Controls.Add(this.picChart);
        this.Controls.Add(this.lblMainBoardConnectionIssue);
        this.Controls.Add(this.lblSoftwareRevision);
        this.Controls.Add(this.lblUsbMessage);
        this.Controls.Add(this.linkLabel1);
        this.Controls.Add(this.panelTopRight);
        this.Controls.Add(this.lblMessageInfo);
        this.Controls.Add(this.panelStatus);
        this.Controls.Add(this.panelTopMiddleRight);
        this.Controls.Add(this.panelTopMiddleLeft);
        this.Controls.Add(this.picUsbDrive);
        this.Controls.Add(this.picSettings);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
        this.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        this.Name = "FormMain";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "BMARS3 Console";
        this.TopMost = true;
        this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
        this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnClosing);
        this.Load += new System.EventHandler(this.OnLoad);
        this.Resize += new System.EventHandler(this.OnResize);
        this.panelTopMiddleLeft.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(this.picBatteryStatus)).EndInit();
        this.panelTopMiddleRight.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(this.picAmpereMeter)).EndInit();
        this.panelStatus.ResumeLayout(false);
        this.panelStatus.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.picAlarmButton)).EndInit();
        this.panelTopRight.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(this.picLoadCurrent)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.picUsbDrive)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.picSettings)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.picChart)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.picTest)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
      }

      /// <summary>
      /// Holds the timer, the tooltip and the image list so that Dispose releases them.
      /// </summary>
      private System.ComponentModel.IContainer components = null;
      private System.Windows.Forms.ImageList ilBattery;
      private System.Windows.Forms.PictureBox picBatteryStatus;
      private System.Windows.Forms.PictureBox picSettings;
      private System.Windows.Forms.PictureBox picUsbDrive;
      private System.Windows.Forms.PictureBox picAmpereMeter;
      private System.Windows.Forms.Label lblChargerCurrent;
      private System.Windows.Forms.Panel panelTopMiddleLeft;
      private System.Windows.Forms.Panel panelTopMiddleRight;
      private System.Windows.Forms.Label label6;
      /// <summary>
      /// Hosts the cell grid; ProcessLayout sets its bounds between the message label and the
      /// bottom buttons.
      /// </summary>
      private System.Windows.Forms.Panel panelStatus;
      /// <summary>
      /// The designer sets a 10 ms interval, and OnTimer gates each task by its own elapsed time.
      /// </summary>
      private System.Windows.Forms.Timer TimerMain;
      private System.Windows.Forms.Panel panelTopRight;
      private System.Windows.Forms.PictureBox picLoadCurrent;
      private System.Windows.Forms.Label label1;
      private System.Windows.Forms.Label lblLoadCurrent;
      private System.Windows.Forms.Label label3;
      private System.Windows.Forms.Label lblBatteryCurrent;
      /// <summary>
      /// Balloon tooltip titled Diagnostic Information, shared by the three current labels.
      /// </summary>
      private System.Windows.Forms.ToolTip ctrlTooltip;
      /// <summary>
      /// Shows the status messages from UpdateBatteryVoltage; its bottom edge is where the cells
      /// panel starts.
      /// </summary>
      private System.Windows.Forms.Label lblMessageInfo;
      private System.Windows.Forms.Label lblBatteryVoltage;
      private System.Windows.Forms.LinkLabel linkLabel1;
      /// <summary>
      /// Moved onto the form in OnLoad and shown only while IsInAlarmState is true.
      /// </summary>
      private System.Windows.Forms.PictureBox picAlarmButton;
      private System.Windows.Forms.Label lblAlarmMessage;
      private System.Windows.Forms.Label lblUsbMessage;
      private System.Windows.Forms.Label lblMainBoardConnectionIssue;
      private System.Windows.Forms.Label lblSoftwareRevision;
      private System.Windows.Forms.PictureBox picChart;
      /// <summary>
      /// Its InitialImage and ErrorImage hold the idle and running pictures that ResetTestButton
      /// swaps in.
      /// </summary>
      private System.Windows.Forms.PictureBox picTest;
    }
}
