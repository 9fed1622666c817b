/*
 * Checks two update info URLs, can download and start the second one's setup, and then flashes a
 * HEX file to the board over a serial port. Check and Update each start an asynchronous library
 * call and block on a ManualResetEvent until the callback stores the result. Flash puts the board
 * in program mode, downloads the file, and then sets run mode again on the same open port.
 */
using System;
using System.IO.Ports;
using System.Threading;
using GalroRa.WinMLib.Loaders;
using GalroRa.WinMLib.SoftwareUpdater;

namespace LibraryExample
{
    /// <summary>
    /// The library calls the console does not make: an update check, download and setup start,
    /// and a HEX download to the main board with its run/program mode toggles.
    /// Arguments: xml-info-url json-info-url hex-file serial-port
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                // A wrong argument count ends with exit code 2 before any network or port work.
                Console.WriteLine("usage: LibraryExample <xml-info-url> <json-info-url> <hex-file> <serial-port>");
                return 2;
            }

            // The first check only prints what it finds; its updater is not kept.
            Check(args[0]);
            SoftwareUpdater updater = Check(args[1]);
            // Check returns null on failure, so a failed second check skips the download and
            // setup.
            if (updater != null)
            {
                Update(updater);
            }

            Flash(args[2], args[3]);
            // Exit code 0 is returned whatever the update and flash outcomes were.
            return 0;
        }

        static SoftwareUpdater Check(string infoUrl)
        {
            SoftwareUpdater updater = new SoftwareUpdater("BMARS3Example", infoUrl);
            updater.AddMessage += (s, e) => Console.WriteLine("  updater: " + e.Message);

            SoftwareInfo info = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // The callback can run on another thread, so the result is read only after WaitOne
            // returns.
            updater.BeginCheckForUpdate((i, caller) => { info = i; done.Set(); }, null);
            done.WaitOne();

            if (info.IsFailed)
            {
                Console.WriteLine("Check failed: " + info.Exception.Message);
                return null;
            }
            Console.WriteLine("Update {0} {1} of {2}, setup at {3}", info.Id, info.Version, info.ReleaseDate, info.SetupFileUrl);
            foreach (string change in info.ChangesList)
            {
                Console.WriteLine("  - " + change);
            }
            return updater;
        }

        static void Update(SoftwareUpdater updater)
        {
            UpdatePackageInfo package = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // Shows the progress dialog until the download ends or Cancel is pressed.
            updater.BeginDownloading((p, caller) => { package = p; done.Set(); }, null);
            done.WaitOne();

            // A canceled download can have no Exception, so the ?. operator leaves the message
            // empty instead of throwing.
            if (package.IsFailed || package.IsCanceled)
            {
                Console.WriteLine("Download {0}: {1}", package.IsCanceled ? "canceled" : "failed", package.Exception?.Message);
                return;
            }
            Console.WriteLine("Downloaded " + package.PathToFile);
            try
            {
                updater.BeginUpdateSetup();
                // The setup runs on its own; give it a moment to show itself before this program ends.
                Thread.Sleep(2000);
            }
            catch (Exception e)
            {
                Console.WriteLine("Setup not started: " + e.Message);
            }
        }

        static void Flash(string hexFile, string portName)
        {
            MMARM7ISPLoader loader = new MMARM7ISPLoader(1, 20);
            loader.CallbackLoader = (int progress, ref LoaderCallback data) =>
                Console.WriteLine("  flash {0,3}% ({1}/{2} bytes)", progress, data.bytesDone, data.bytesTotal);

            using (SerialPort port = new SerialPort(portName, 115200))
            {
                port.Open();
                loader.SetProgramMode(port);
                Console.WriteLine("Program mode set on " + portName);
                // The error code is printed but not checked, so run mode is set whether or not the
                // download succeeded.
                loader.Download(hexFile, out int errorCode);
                Console.WriteLine("Download of {0}: error code {1}", hexFile, errorCode);
                loader.SetRunMode(port);
                Console.WriteLine("Run mode set on " + portName);
            }
        }
    }
}
