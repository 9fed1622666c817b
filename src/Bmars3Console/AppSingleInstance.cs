using System;
using System.IO;
using System.Windows.Forms;

namespace Bmars3Console
{
    /// <summary>
    /// Runs the main window unless another console on this machine already holds the lock file.
    /// A byte-range lock is used because it holds across processes under Mono as well.
    /// </summary>
    public static class AppSingleInstance
    {
        public static string LockFile { get; set; } = Path.Combine(Path.GetTempPath(), "Bmars3Console.lock");

        public static bool Run(Form mainForm)
        {
            using (FileStream lockStream = new FileStream(LockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                try
                {
                    lockStream.Lock(0, 1);
                }
                catch (IOException)
                {
                    return false;
                }

                // The handle is made before Load, so that InvokeRequired already holds for the
                // devices' events that Load starts (Mono records the creating thread only once the
                // handle is made).
                IntPtr handle = mainForm.Handle;
                Application.Run(mainForm);
                return true;
            }
        }
    }
}
