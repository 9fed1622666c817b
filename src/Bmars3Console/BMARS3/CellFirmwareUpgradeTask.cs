/*
 * Uploads a firmware file to remote monitors over Modbus registers, one monitor at a time, from a
 * background loop. StartTask runs DoTask, which calls ProcessFirmwareUpgrade again and again until
 * the loop token is cancelled. StopTask cancels both the upgrade token and the loop token, then
 * waits for a continuation to clear the worker fields. Each busy pass takes the first
 * not-completed monitor in UpgradeProcessStatus and checks the remote file-system size and
 * transaction size. It then streams the file in 0xFF-padded 512-byte sectors through banked
 * register windows and writes a start signature to the control register. Stage and progress
 * changes are reported through FirmwareUpgradeStep, with a pause before each Modbus request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Bmars3Console.BMARS3
{
    /// <summary>
    /// Runs one background worker at a time. StartTask sets PollingTask, CancellationSource and
    /// IsCompleted, and the continuations clear them again; StopTask's wait depends on
    /// CancellationSource becoming null.
    /// </summary>
    public class CellFirmwareUpgradeTask
    {
        /// <summary>
        /// Thrown when the upgrade token is cancelled, so the handler resets the status instead of
        /// marking the monitor Failed.
        /// </summary>
        private class UpgradeCancelException : Exception
        {
            public UpgradeCancelException(string Message) : base(Message) { }
        }

        private static readonly string LOGGER_NAME = "UPGRADE";

        private static readonly int WRTU2_MODBUS_FILE_REVID_REGISTER = 40001;
        private static readonly int WRTU2_MODBUS_FILE_SYSTEM_CONTROL_REGISTER = 40002;
        private static readonly int WRTU2_MODBUS_FILE_SYSTEM_NAME_REGISTER = 40033;
        private static readonly int WRTU2_MODBUS_FILE_SYSTEM_SIZE_REGISTER = 40097;
        private static readonly int WRTU2_MODBUS_FILE_SYSTEM_ACCESS_REGISTER = 40099;
        private static readonly int WRTU2_MODBUS_FILE_SYSTEM_TRANSACTION_SIZE_REGISTER = 40100;
        private static readonly int WRTU2_GEN2_MODBUS_FILE_SYSTEM_BANK_NUMBER_REGISTER = 40102;

        private static readonly int WRTU2_FSAPI_FILENAME_MAX_LEN = 64;
        private static readonly int WRTU2_FS_SECTOR_SIZE = 512;
        private static readonly int WRTU2_MODBUS_FILE_SERVER_RESERVED_REGISTERS = 256;
        private static readonly int WRTU2_MODBUS_FILE_SERVER_SHADOW_REGISTERS = 64;
        /// <summary>
        /// The file data window starts past the reserved block: 40001 + 256 = 40257.
        /// </summary>
        private static readonly int WRTU2_MODBUS_FILE_SYSTEM_FILE_REGISTER =
            WRTU2_MODBUS_FILE_REVID_REGISTER + WRTU2_MODBUS_FILE_SERVER_RESERVED_REGISTERS;

        /// <summary>
        /// Used as both the window end (40001 + 65535 = 105536) and the point at which the bank
        /// number wraps.
        /// </summary>
        private static readonly int WRTU2_MODBUS_FILE_SYSTEM_BANK_SIZE = 65535;

        private static readonly int WRTU2_BOOTLOADER_UPGRADE_START_SIGNATURE = 0xC2D1;
        /// <summary>
        /// Milliseconds to pause before Modbus requests during an upgrade; see DoInterpacketDelay.
        /// </summary>
        private static readonly int InterpacketDelay = 50; // ms

        protected readonly NLog.Logger Log;
        protected CancellationTokenSource CancellationSource;
        private Task PollingTask;
        private bool IsCompleted;
        private bool Disposed;

        public delegate void FirmwareUpgradeStepEventHandler(object sender, FirmwareUpgradeStepEventArgs e);

        /// <summary>
        /// Shared with callers, who set IsInProgress, FirmwareFile and the monitors; every pass of
        /// the loop reads it again.
        /// </summary>
        public FirmwareUpgradeStatus UpgradeProcessStatus { get; set; }

        #region Constructor, Destructor

        public CellFirmwareUpgradeTask()
        {
            Log = NLog.LogManager.GetLogger(LOGGER_NAME);
            UpgradeProcessStatus = new FirmwareUpgradeStatus();
        }

        public CellFirmwareUpgradeTask(string logName)
        {
            Log = NLog.LogManager.GetLogger(logName);
            UpgradeProcessStatus = new FirmwareUpgradeStatus();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The Disposed flag makes a second call do nothing; the worker task and token source are
        /// disposed only when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (Disposed)
            {
                return;
            }

            if (disposing)
            {
                // Dispose here
                PollingTask?.Dispose();
                CancellationSource?.Dispose();
            }

            Disposed = true;
        }

        #endregion Constructor, Destructor

        #region Public Events

        public event FirmwareUpgradeStepEventHandler FirmwareUpgradeStep;

        #endregion Public Events

        #region Task Management

        /// <summary>
        /// A call made while PollingTask is still set is ignored. Only the fault continuation is
        /// attached here; DoTask attaches the completion continuation itself.
        /// </summary>
        public void StartTask()
        {
            if (PollingTask != null)
            {
                return;
            }

            IsCompleted = false;

            CancellationSource = new CancellationTokenSource();
            PollingTask = Task.Run(DoTask, CancellationSource.Token);
            PollingTask.ContinueWith(OnTaskFaulted, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        /// <summary>
        /// While IsCompleted is still false, this re-attaches itself to PollingTask and returns, so
        /// it keeps running until DoTask sets the flag. After that it clears PollingTask and
        /// CancellationSource, which ends StopTask's wait.
        /// </summary>
        private void OnTaskCompleted(Task t)
        {
            Log.Info($"Polling Task Completed with status {t.Status}");

            if (!IsCompleted)
            {
                PollingTask.ContinueWith(OnTaskCompleted, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
                return;
            }
            else
            {
                IsCompleted = true;
                PollingTask = null;
                CancellationSource = null;
            }
        }

        /// <summary>
        /// Clears the worker fields so that StartTask can run again and any StopTask wait ends.
        /// </summary>
        private void OnTaskFaulted(Task t)
        {
            Log.Info($"Polling Task Faulted with status {t.Status}");

            IsCompleted = true;
            PollingTask = null;
            CancellationSource = null;
        }

        /// <summary>
        /// Blocks the caller, polling every 100 ms, until the worker has ended and been cleared.
        /// </summary>
        public void StopTask()
        {
            if (PollingTask == null)
            {
                return;
            }

            if (CancellationSource == null)
            {
                return;
            }

            // The upgrade token is cancelled first, so a running upload throws
            // UpgradeCancelException at its next check instead of carrying on to completion.
            if (UpgradeProcessStatus.CancellationTokenSource != null)
            {
                // cancel firmware upgrade process
                UpgradeProcessStatus.CancellationTokenSource.Cancel();
            }

            CancellationSource.Cancel();

            // Waits until OnTaskCompleted or OnTaskFaulted has cleared the worker, so StartTask
            // may follow at once.
            while (CancellationSource != null)
            {
                Thread.Sleep(100);
            }
        }

        #endregion

        /// <summary>
        /// Repeats passes until the loop token is cancelled. An exception from a pass is logged and
        /// the loop goes on, so one bad pass does not end the worker. Afterwards it sets
        /// IsCompleted and attaches OnTaskCompleted, which clears the worker fields.
        /// </summary>
        protected async void DoTask()
        {
            IsCompleted = false;

            while (!CancellationSource.Token.IsCancellationRequested)
            {
                try
                {
                    await ProcessFirmwareUpgrade();
                }
                catch (Exception e)
                {
                    Log.Error("DoTask failed.");
                    Log.Error("Exception: " + e.Message + ".");
                    Log.Error("StackTrace: " + e.StackTrace + ".");
                }
            }

            IsCompleted = true;

            await PollingTask.ContinueWith(OnTaskCompleted, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default)
                .ConfigureAwait(false);
        }


        /// <summary>
        /// When there is nothing to do, this waits 50 ms and returns. Otherwise it takes one Idle
        /// monitor through Preparing, Uploading, RebootRequired and Completed, or to Failed,
        /// raising FirmwareUpgradeStep at each change.
        /// </summary>
        private async Task ProcessFirmwareUpgrade()
        {
            // process firmware upgrade
            if (UpgradeProcessStatus.IsInProgress == false || UpgradeProcessStatus.IsAllDone == true)
            {
                await Task.Delay(50)
                    .ConfigureAwait(false);

                return;
            }

            Log.Info("Process next tick ...");

            // get first not completed monitor upgrade status
            FirmwareUpgradeStatus.MonitorStatus monitor = UpgradeProcessStatus.GetFirstNotCompletedMonitor();
            // A missing or non-Idle monitor is only logged and followed by a 50 ms wait; nothing
            // is changed, so the next pass meets the same condition.
            if (monitor == null)
            {
                Log.Error("Incorrect upgrade status internal state.");

                await Task.Delay(50)
                    .ConfigureAwait(false);

                return;
            }
            else if (monitor.Stage != FirmwareUpgradeStatus.UpgradeStage.Idle)
            {
                Log.Error("Incorrect monitor state object internal state.");

                await Task.Delay(50)
                    .ConfigureAwait(false);

                return;
            }

            try
            {
                //upgrade stage: Preparing (verifying upgrade preconditions)
                monitor.Stage = FirmwareUpgradeStatus.UpgradeStage.Preparing;
                FirmwareUpgradeStep?.Invoke(this, new FirmwareUpgradeStepEventArgs(UpgradeProcessStatus));

                if (UpgradeProcessStatus.CancellationTokenSource.Token.IsCancellationRequested == true)
                {
                    throw new UpgradeCancelException(null);
                }

                //is wrtu ready for writing ?
                // 0. read target file name
                List<int> values = Program.CellsScannerDevice.ReadRegistersFromMonitor((byte) monitor.Rtu,
                    WRTU2_MODBUS_FILE_SYSTEM_NAME_REGISTER,
                    WRTU2_FSAPI_FILENAME_MAX_LEN/2,
                    1000,
                    5);

                await DoInterpacketDelay(InterpacketDelay, UpgradeProcessStatus.CancellationTokenSource.Token);
                if (UpgradeProcessStatus.CancellationTokenSource.Token.IsCancellationRequested)
                {
                    throw new UpgradeCancelException(null);
                }

                // 1. read fs size
                values = Program.CellsScannerDevice.ReadRegistersFromMonitor((byte) monitor.Rtu,
                    WRTU2_MODBUS_FILE_SYSTEM_SIZE_REGISTER,
                    2,
                    1000,
                    5);

                await DoInterpacketDelay(InterpacketDelay, UpgradeProcessStatus.CancellationTokenSource.Token);
                if (UpgradeProcessStatus.CancellationTokenSource.Token.IsCancellationRequested)
                {
                    throw new UpgradeCancelException(null);
                }

                // The size comes from two 16-bit registers, low word first: values [0x0000,
                // 0x0002] give 0x20000 = 131072 bytes.
                long fs_size = 0;
                fs_size |= (values[0]);
                fs_size |= (((long)values[1]) << 16);

                FileInfo fi = new FileInfo(UpgradeProcessStatus.FirmwareFile);
                if (fi.Length > fs_size)
                {
                    throw new Exception(String.Format("File is too large for remote File System Size.\nirmware File Size: {0} bytes.\nRemote File System Size: {1} bytes.", fi.Length, fs_size));
                }

                // 2. read transaction size
                values = Program.CellsScannerDevice.ReadRegistersFromMonitor((byte) monitor.Rtu,
                    WRTU2_MODBUS_FILE_SYSTEM_TRANSACTION_SIZE_REGISTER,
                    2,
                    1000,
                    5);

                await DoInterpacketDelay(InterpacketDelay, UpgradeProcessStatus.CancellationTokenSource.Token);
                if (UpgradeProcessStatus.CancellationTokenSource.Token.IsCancellationRequested)
                {
                    throw new UpgradeCancelException(null);
                }

                // Same low-word-first order, counted in registers and then doubled: 64 registers
                // give 128 bytes.
                int transaction_size = 0;
                transaction_size |= (values[0]);
                transaction_size |= ((values[1]) << 16);

                transaction_size = transaction_size * 2; // registers to bytes

                if (transaction_size == 0)
                {
                    throw new Exception("Transaction Size is 0.");
                }

                // A transaction must divide the 512-byte sector evenly. 128 bytes passes (512 %
                // 128 = 0); 96 registers give 192 bytes, which fails (512 % 192 = 128).
                if ((WRTU2_FS_SECTOR_SIZE % transaction_size) != 0)
                {
                    throw new Exception("Transaction Size is not sector aligned.");
                }

                //upgrade stage: Uploading
                monitor.Stage = FirmwareUpgradeStatus.UpgradeStage.Uploading;
                FirmwareUpgradeStep?.Invoke(this, new FirmwareUpgradeStepEventArgs(UpgradeProcessStatus));


                // 3. write transactions to registers

                int fileSizeOnMemCard = (int) fi.Length;
                // if less than one sector - upgrade full sector
                if (fi.Length < WRTU2_FS_SECTOR_SIZE)
                {
                    fileSizeOnMemCard = WRTU2_FS_SECTOR_SIZE;
                }
                else
                {
                    // else, make it sector aligned
                    fileSizeOnMemCard = (int) (fi.Length + (WRTU2_FS_SECTOR_SIZE - fi.Length%WRTU2_FS_SECTOR_SIZE) % WRTU2_FS_SECTOR_SIZE);
                }

                // For example 1024 / 128 = 8 transactions. The sector loop and the transaction
                // loop both count down this one counter.
                int transactions = fileSizeOnMemCard / transaction_size;
                int totalTransactions = transactions;

                using (FileStream fs = new FileStream(UpgradeProcessStatus.FirmwareFile, FileMode.Open, FileAccess.Read))
                using (BinaryReader reader = new BinaryReader(fs))
                {
                    int bankNumber = -1;
                    int fileRegister = WRTU2_MODBUS_FILE_SYSTEM_FILE_REGISTER;
                    int toWrite = transaction_size / 2;
                    byte[] buffer = new byte[WRTU2_FS_SECTOR_SIZE];

                    while (transactions > 0)
                    {
                        if (UpgradeProcessStatus.CancellationTokenSource.Token.IsCancellationRequested)
                        {
                            throw new UpgradeCancelException(null);
                        }

                        // The buffer is pre-filled with 0xFF so that bytes past the end of the
                        // file stay padded; ReadBytes returns fewer than 512 bytes at the end.
                        for (int j = 0; j < WRTU2_FS_SECTOR_SIZE; j++)
                        {
                            buffer[j] = 0xFF;
                        }

                        int idx = 0;
                        foreach (byte b in reader.ReadBytes(WRTU2_FS_SECTOR_SIZE))
                        {
                            buffer[idx++] = b;
                        }

                        // first sector or next bank overflow
                        // bank counter (creates a new overflow counter every 64K words/128Kb written to the bank)
                        if (bankNumber == -1 || fileRegister > (WRTU2_MODBUS_FILE_REVID_REGISTER + WRTU2_MODBUS_FILE_SYSTEM_BANK_SIZE))
                        {
                            fileRegister = WRTU2_MODBUS_FILE_SYSTEM_FILE_REGISTER;
                            bankNumber++;
                            if (bankNumber > WRTU2_MODBUS_FILE_SYSTEM_BANK_SIZE)
                            {
                                bankNumber = 0;
                            }

                            // 34. wrtu - select bank number
                            values.Clear();
                            values.Add(bankNumber);
                            Program.CellsScannerDevice.WriteRegistersToMonitor((byte) monitor.Rtu,
                                WRTU2_GEN2_MODBUS_FILE_SYSTEM_BANK_NUMBER_REGISTER,
                                values,
                                5000,
                                5);

                            await DoInterpacketDelay(InterpacketDelay, UpgradeProcessStatus.CancellationTokenSource.Token);
                        }


                        idx = 0;
                        // Each pass sends one transaction taken from the sector; with 128-byte
                        // transactions a sector takes 4 passes.
                        while (idx < WRTU2_FS_SECTOR_SIZE)
                        {
                            if (UpgradeProcessStatus.CancellationTokenSource.Token.IsCancellationRequested)
                            {
                                throw new UpgradeCancelException(null);
                            }

                            values.Clear();
                            // write one transaction
                            for (int i = 0; i < toWrite; i++)
                            {
                                // Two bytes become one register, low byte first: 0x34 then 0x12
                                // give 0x1234.
                                int val = 0;
                                val |= buffer[idx++];
                                val |= (buffer[idx++] << 8);
                                values.Add(val);
                            }

                            // After the fill loop idx is above zero whenever toWrite is positive,
                            // so the delay comes before each register write.
                            if (idx > 0)
                            {
                                await DoInterpacketDelay(InterpacketDelay, UpgradeProcessStatus.CancellationTokenSource.Token);
                            }

                            Program.CellsScannerDevice.WriteRegistersToMonitor((byte) monitor.Rtu,
                                fileRegister,
                                values,
                                5000,
                                5);

                            transactions--;

                            // update stage progress
                            monitor.Progress = (totalTransactions - transactions)*100/totalTransactions;
                            FirmwareUpgradeStep?.Invoke(this, new FirmwareUpgradeStepEventArgs(UpgradeProcessStatus));

                            // written whole file?
                            if (transactions == 0)
                            {
                                break;
                            }

                            // fileRegister moves on by one for each transaction, not by toWrite.
                            fileRegister++;
                        }
                    }
                } //using()

                if (UpgradeProcessStatus.CancellationTokenSource.Token.IsCancellationRequested)
                {
                    throw new UpgradeCancelException(null);
                }

                // upgrade stage: reboot required
                monitor.Stage = FirmwareUpgradeStatus.UpgradeStage.RebootRequired;
                FirmwareUpgradeStep?.Invoke(this, new FirmwareUpgradeStepEventArgs(UpgradeProcessStatus));

                // 35. wrtu - start bootloader upgrade
                values.Clear();
                values.Add(WRTU2_BOOTLOADER_UPGRADE_START_SIGNATURE);
                Program.CellsScannerDevice.WriteRegistersToMonitor((byte) monitor.Rtu,
                    WRTU2_MODBUS_FILE_SYSTEM_CONTROL_REGISTER,
                    values,
                    5000,
                    5);

                // wait one second (for remote device to close network port (modbus server async close))
                Thread.Sleep(1000);

                // upgrade stage: Completed!
                monitor.Stage = FirmwareUpgradeStatus.UpgradeStage.Completed;
                FirmwareUpgradeStep?.Invoke(this, new FirmwareUpgradeStepEventArgs(UpgradeProcessStatus));
            }
            catch (UpgradeCancelException)
            {
                Program.FirmwareUpgradeTask.UpgradeProcessStatus.Reset();
            }
            catch (Exception e)
            {
                monitor.Stage = FirmwareUpgradeStatus.UpgradeStage.Failed;
                monitor.ErrorMessage = e.Message;
                FirmwareUpgradeStep?.Invoke(this, new FirmwareUpgradeStepEventArgs(UpgradeProcessStatus));
            }
        }

        /// <summary>
        /// Waits about interpacketDelay ms or until ct is cancelled, and returns normally either
        /// way, so callers check the token themselves. Under 10 ms it spins on arithmetic;
        /// otherwise it yields in 1 ms Task.Delay steps. Each round compares DateTime.Now with the
        /// start time and leaves once the elapsed time passes the delay.
        /// </summary>
        private async Task DoInterpacketDelay(int interpacketDelay, CancellationToken ct)
        {
            if (interpacketDelay <= 0)
            {
                return;
            }

            DateTime start = DateTime.Now;
            while (!ct.IsCancellationRequested)
            {
                if (interpacketDelay < 10)
                {
                    int l = 1;
                    for (int i = 1; i < 1000; i++)
                    {
                        l = l * i;
                    }
                }
                else
                {
                    await Task.Delay(1)
                        .ConfigureAwait(false);
                }

                TimeSpan diff = DateTime.Now - start;
                if (diff.TotalMilliseconds > interpacketDelay)
                {
                    break;
                }
            }
        }
    }
}
