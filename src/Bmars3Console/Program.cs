using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GalroRa.WinMLib.Comparers;
using Bmars3Console.BMARS3;
using Bmars3Console.Helpers;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using static Bmars3Console.FormMain;
using Timer = System.Threading.Timer;

namespace Bmars3Console
{
    static class Program
    {
        /// <summary>
        /// Assigned in Main and used by OnUnhandledException to record the failure before the
        /// process exits.
        /// </summary>
        static Logger Log;
        internal static readonly object DbLock = new object();

        public delegate int RecoveryDelegate(IntPtr parameter);

        [DllImport("kernel32.dll")]
        static extern int RegisterApplicationRecoveryCallback(RecoveryDelegate recoveryCallback, IntPtr parameter,
                                        uint pingInterval, uint flags);
        [DllImport("kernel32.dll")]
        static extern void ApplicationRecoveryFinished(bool success);

        /// <summary>
        /// When true, Recover returns without relaunching, so neither the crash handler nor the
        /// recovery callback starts a new instance.
        /// </summary>
        public static bool DoNotRecovery { get; internal set; }

        // Held for the life of the program: native code calls it after registration, so it must
        // not be collected.
        static RecoveryDelegate rec;

        static void RegisterForRecovery()
        {
            // Windows invokes this callback after the process crashes or hangs. It relaunches the
            // program, then reports recovery as finished so Windows can end the process.
            rec = delegate (IntPtr parameter)
            {
                Recover();
                ApplicationRecoveryFinished(true);
                return 0;
            };

            // Ping interval passed to Windows in milliseconds, so 100 means 0.1 seconds.
            uint pingInterval = 100; //ms
            uint flags = 0;
            RegisterApplicationRecoveryCallback(rec, IntPtr.Zero, pingInterval, flags);
        }

        static void Recover()
        {
            if (DoNotRecovery) return;
            Process.Start(Assembly.GetEntryAssembly().Location);
        }

        static internal Configuration Cfg { get; private set; }
        static internal MainBoard MainBoardDevice { get; private set; }
        static internal CellsScanner CellsScannerDevice { get; private set; }
        static internal BatteryTestWorking TestWork { get; private set; }
        static internal CellFirmwareUpgradeTask FirmwareUpgradeTask { get; private set; }
        internal static FormMain MainForm;

        [STAThread]
        static void Main()
        {
            if (!Debugger.IsAttached)
            {
                // Makes Windows Forms exceptions propagate to AppDomain.UnhandledException instead
                // of the default thread-exception dialog, so OnUnhandledException can log them and
                // restart.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
                AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
                RegisterForRecovery();
            }

            Log = LogManager.GetLogger("MAIN");

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Program.Cfg = new Configuration();
            try
            {
                // A failed load is not fatal: any exception leaves the program on default
                // settings.
                Cfg.Load();
            }
            catch
            {
                Cfg.SetDefaults();
            }

            // Must run after the configuration exists, because it reads and overwrites the saved
            // port name.
            Program.SetComPort();
            ConfigLogger();

            MainBoardDevice = new MainBoard();
            CellsScannerDevice = new CellsScanner();
            TestWork = new BatteryTestWorking();
            FirmwareUpgradeTask = new CellFirmwareUpgradeTask();

            System.Threading.Thread.Sleep(1000);

            MainForm = new FormMain();
            AppSingleInstance.Run(MainForm);
        }

        /// <summary>
        /// Keeps the saved port only if that exact name is currently present. Otherwise it takes
        /// the first detected port after sorting, or an empty name when no ports exist. For
        /// example, with a saved COM5 and only COM3 detected, the setting becomes COM3.
        /// </summary>
        static void SetComPort()
        {
            string[] aPorts = DetectCommPorts();
            if (string.IsNullOrEmpty(Cfg.Options.SerialPortName) ||
                !aPorts.Contains(Program.Cfg.Options.SerialPortName))
            {
                Cfg.Options.SerialPortName = "";
                if (aPorts.Length > 0)
                    Cfg.Options.SerialPortName = aPorts[0];
            }
        }

        /// <summary>
        /// Replaces any existing NLog configuration with one file target that every logger writes
        /// to at Debug level and above.
        /// </summary>
        static void ConfigLogger()
        {
            var config = new LoggingConfiguration();
            var logFile = new FileTarget();
            config.AddTarget("file", logFile);
            logFile.FileName = @"C:/Bmars3Data/logs/BMARS3.txt";

            logFile.Layout = "${longdate} ${logger} : ${message}";

            logFile.ArchiveFileName = @"C:/Bmars3Data/logs/BMARS3.{#####}.txt";
            // 10485760 bytes is 10 × 1024 × 1024. Once the log passes this size it is moved to a
            // sequentially numbered archive, and at most 10 archives are kept.
            logFile.ArchiveAboveSize = 10485760; // 10Mb
            logFile.ArchiveNumbering = ArchiveNumberingMode.Sequence;
            logFile.MaxArchiveFiles = 10;

            var r = new LoggingRule("*", LogLevel.Debug, logFile);
            config.LoggingRules.Add(r);
            NLog.LogManager.Configuration = config;
        }

        static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            Log.Error("***** UNHANDLED EXCEPTION *****");
            Log.Error("The application performed operation which caused an unexpected error.");
            Log.Error("Application doesn't know how to precess this error because of this you see that window.");
            Log.Error("Error Description: " + ex.Message);
            Log.Error("Exception Source: \n\n" + ex.StackTrace);
            // Relaunches before exiting with code 1, so the new instance starts while this one
            // shuts down.
            Recover();
            Environment.Exit(1);
        }

        public static string AssemblyVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        internal static string[] DetectCommPorts()
        {
            string[] aPorts = SerialPort.GetPortNames();
            NumericComparer cmp = new NumericComparer();
            // Sorted with NumericComparer so the default choice in SetComPort follows a stable
            // order instead of the order the system returns.
            Array.Sort(aPorts, cmp);
            return aPorts;
        }

        public static string AssemblyTitle
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (attributes.Length > 0)
                {
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                    if (titleAttribute.Title != "")
                    {
                        return titleAttribute.Title;
                    }
                }
                // Fallback used when the title attribute is missing or empty: the executable's
                // file name without its extension.
                return System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        public static string AssemblyCopyright
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }
    }
}
