using System;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace GalroRa.WinMLib.Loaders
{
    /// <summary>
    /// A firmware loader of a board: downloads a file and switches the board between its run and
    /// program modes through the serial port's control lines.
    /// </summary>
    public interface ILoader
    {
        void Download(string TargetFile, out Int32 ErrorCode);

        void SetRunMode(SerialPort ComPort);

        void SetProgramMode(SerialPort ComPort);
    }

    /// <summary>
    /// Progress of a download as the native loader reports it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LoaderCallback
    {
        public Int32 bytesDone;
        public Int32 bytesTotal;
    }

    public delegate void CallbackLoaderDelegate(int progress, ref LoaderCallback callbackData);

    [StructLayout(LayoutKind.Sequential)]
    public struct COMM_SETTINGS
    {
        public Int32 port;
        public Int32 databits;
        public Int32 echo;
        public Int32 flow;
        public Int32 parity;
        public Int32 stopbits;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LOADER_SETTINGS
    {
        public COMM_SETTINGS commSettings;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public Int32[] reserved;
    }
}
