/*
 * Wraps a native download routine and the serial-line toggling around it. The constructor checks
 * the port number and inter-packet delay through the property setters. Download copies those
 * values into a settings struct and passes it, with the file name and a progress delegate, to the
 * DLL call, then returns that call's result as ErrorCode. SetRunMode and SetProgramMode each drive
 * the RTS and DTR lines of a caller-supplied SerialPort through a fixed sequence and share no
 * state with Download.
 */
using System;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.Threading;

namespace GalroRa.WinMLib.Loaders
{
    public class MMARM7ISPLoader : ILoader
    {
        #region Properties

        /// <summary>
        /// 1-based port number; the setter accepts 1 to 65000.
        /// </summary>
        private Int32 _PortNumber;
        /// <summary>
        /// The setter accepts 10 to 50 inclusive.
        /// </summary>
        private Int32 _InterPacketDelay;
        /// <summary>
        /// Passed to the native call; if it is null or empty when Download runs, the empty handler
        /// is attached and stays attached for later calls.
        /// </summary>
        public CallbackLoaderDelegate CallbackLoader;

        /// <summary>
        /// CharSet.Ansi marshals the file name as an ANSI string, and the settings struct is passed
        /// by reference.
        /// </summary>
        [DllImport("mmarm7isp.dll", CharSet = CharSet.Ansi)]
        private static extern Int32 MMARM7ISP_Download(ref LOADER_SETTINGS pSettings, String filename, CallbackLoaderDelegate callbackData);

        #endregion Properties

        #region Constructor

        public Int32 PortNumber
        {
            get
            {
                return _PortNumber;
            }
            set
            {
                // For example, 0 and 65001 throw, while 1 and 65000 are stored.
                if (value <= 0 || value > 65000)
                {
                    throw new ArgumentOutOfRangeException();
                }
                _PortNumber = value;
            }
        }

        public Int32 InterPacketDelay
        {
            get
            {
                return _InterPacketDelay;
            }
            set
            {
                if (value < 10 || value > 50)
                {
                    throw new ArgumentOutOfRangeException();
                }
                _InterPacketDelay = value;
            }
        }

        /// <summary>
        /// Assigning through the properties applies the same range checks, so out-of-range
        /// arguments throw ArgumentOutOfRangeException here.
        /// </summary>
        public MMARM7ISPLoader(Int32 PortNumber, Int32 InterPacketDelay)
        {
            this.PortNumber = PortNumber;
            this.InterPacketDelay = InterPacketDelay;
        }

        #endregion Constructor

        #region Private Methods
        /// <summary>
        /// Does nothing, so that the native side always receives a non-null delegate.
        /// </summary>
        private void LoaderCallbackFuncDummy(int progress, ref LoaderCallback callbackData)
        {
        }

        #endregion Private Methods

        #region Public Methods

        public void Download(string TargetFile, out Int32 ErrorCode)
        {
            if (TargetFile == null || TargetFile.Length <= 0)
            {
                throw new ArgumentException("HEX file didn't specified.");
            }

            LOADER_SETTINGS LoaderSettings = new LOADER_SETTINGS();
            // The native settings count ports from zero, so PortNumber 3 is sent as 2.
            LoaderSettings.commSettings.port = PortNumber - 1;
            LoaderSettings.commSettings.databits = 8;
            LoaderSettings.commSettings.echo = 0;
            LoaderSettings.commSettings.flow = 0;
            LoaderSettings.commSettings.parity = 0;
            LoaderSettings.commSettings.stopbits = 0;

            // Five reserved ints, all zero except index 1, which carries the inter-packet delay.
            LoaderSettings.reserved = new int[5];
            LoaderSettings.reserved[1] = InterPacketDelay;
            if (CallbackLoader == null || CallbackLoader.GetInvocationList().Length == 0)
            {
                // assign empty function
                CallbackLoader += LoaderCallbackFuncDummy;
            }

            // Download
            ErrorCode = MMARM7ISP_Download(ref LoaderSettings, TargetFile, CallbackLoader);

        }

        /// <summary>
        /// Each line change is followed by a 20 ms pause, about 60 ms in all.
        /// </summary>
        public void SetRunMode(SerialPort ComPort)
        {
            ComPort.RtsEnable = false; Thread.Sleep(20);
            ComPort.DtrEnable = true; Thread.Sleep(20);
            ComPort.DtrEnable = false; Thread.Sleep(20);
        }

        /// <summary>
        /// The six transitions take about 120 ms, and unlike SetRunMode they also raise and lower
        /// RTS.
        /// </summary>
        public void SetProgramMode(SerialPort ComPort)
        {
            ComPort.RtsEnable = false; Thread.Sleep(20);
            ComPort.DtrEnable = false; Thread.Sleep(20);
            ComPort.DtrEnable = true; Thread.Sleep(20);
            ComPort.RtsEnable = true; Thread.Sleep(20);
            ComPort.DtrEnable = false; Thread.Sleep(20);
            ComPort.RtsEnable = false; Thread.Sleep(20);
        }

        #endregion #Public Methods
    }
}
