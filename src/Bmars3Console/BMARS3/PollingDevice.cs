/*
 * Runs a background loop that repeatedly calls the overridable PollAndProcess on a thread-pool
 * task, with cooperative stop, pause and resume. StartPolling creates a cancellation source and
 * the task. DoPolling loops until cancellation, then attaches OnTaskCompleted, which calls
 * OnPollFinish and clears the shared state; OnTaskFaulted clears that state without calling
 * OnPollFinish. A null PollingTask and CancellationSource mark the device as idle: StopPolling
 * waits for that, and StartPolling, PausePolling and ResumePolling return early when the state
 * does not suit them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Bmars3Console.BMARS3
{
    public class PollingDevice : IDisposable
    {
        protected readonly Logger Log;
        protected CancellationTokenSource CancellationSource;
        private Task PollingTask;
        /// <summary>
        /// Set true by DoPolling just before it attaches the completion continuation;
        /// OnTaskCompleted only finishes when it sees true.
        /// </summary>
        private bool IsCompleted;
        private bool IsPaused = false;
        /// <summary>
        /// Callers set IsPauseRequested, but the loop sets IsPaused only once it sees the request,
        /// so IsPollingStarted keeps reading true until the current PollAndProcess call returns.
        /// </summary>
        private bool IsPauseRequested = false;

        private bool Disposed = false;

        public PollingDevice()
        {
            Log = LogManager.GetLogger("POLLDEV");
        }

        public PollingDevice(string logName)
        {
            Log = LogManager.GetLogger(logName);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (Disposed)
            {
                return;
            }
            if (disposing)
            {
                // A running task cannot be disposed: the loop is stopped first.
                StopPolling();
                PollingTask?.Dispose();
                CancellationSource?.Dispose();
            }
            Disposed = true;
        }

        public void StartPolling()
        {

            // A call while a task exists, whether running, paused or still finishing, is ignored,
            // so only one loop runs at a time.
            if (PollingTask != null)
            {
                return;
            }
            IsCompleted = false;
            IsPauseRequested = false;
            IsPaused = false;
            CancellationSource = new CancellationTokenSource();
            PollingTask = Task.Run(() => DoPolling(), CancellationSource.Token);
            // Only a faulted task reaches OnTaskFaulted; normal completion goes through the
            // continuation that DoPolling attaches itself.
            PollingTask.ContinueWith(OnTaskFaulted, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        private void OnTaskCompleted(Task t)
        {

            Log.Info($"Polling Task Completed with status {t.Status}");
            if (!IsCompleted)
            {
                PollingTask.ContinueWith(OnTaskCompleted, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
                return;
            }
            OnPollFinish();
            IsCompleted = true;
            // Clearing CancellationSource is what releases StopPolling's wait, so StopPolling
            // returns only after OnPollFinish has run.
            PollingTask = null;
            CancellationSource = null;
            IsPauseRequested = false;
            IsPaused = false;
        }

        private void OnTaskFaulted(Task t)
        {
            Log.Info($"Polling Task Faulted with status {t.Status}");
            // Resets the same state as the normal path but skips OnPollFinish.
            IsCompleted = true;
            PollingTask = null;
            CancellationSource = null;
            IsPauseRequested = false;
            IsPaused = false;
        }


        public void StopPolling()
        {
            if (PollingTask == null)
            {
                return;
            }
            if (CancellationSource == null)
            {
                return;
            }
            CancellationSource.Cancel();
            // Blocks the caller, checking every 100 ms, until the loop has exited or the task has
            // faulted and OnTaskCompleted or OnTaskFaulted has cleared the task, so StartPolling
            // may follow at once. Calling this from PollAndProcess would wait forever, because
            // the loop cannot exit meanwhile.
            while (CancellationSource != null)
            {
                Thread.Sleep(100);
            }
        }

        public void PausePolling()
        {
            if (PollingTask == null)
            {
                return;
            }
            // Takes effect before the next PollAndProcess call, never in the middle of one; the
            // loop then idles in 100 ms steps until resumed or cancelled.
            IsPauseRequested = true;
        }

        public void ResumePolling()
        {

            if (PollingTask == null)
            {
                return;
            }
            IsPauseRequested = false;
        }

        /// <summary>
        /// False when there is no task, the loop has acknowledged a pause, or the task is in any
        /// final state.
        /// </summary>
        public bool IsPollingStarted
        {
            get
            {
                if (PollingTask == null)
                {
                    return false;
                }

                if (IsPaused)
                {
                    return false;
                }

                if (PollingTask.Status == TaskStatus.RanToCompletion)
                {
                    return false;
                }

                if (PollingTask.Status == TaskStatus.Faulted)
                {
                    return false;
                }

                if (PollingTask.Status == TaskStatus.Canceled)
                {
                    return false;
                }

                return true;

            }
        }


        private async Task DoPolling()
        {
            IsCompleted = false;

            // Cancellation is checked only between iterations, so a stop waits for the current
            // PollAndProcess to return; a paused loop still sees it within about 100 ms.
            while (!CancellationSource.Token.IsCancellationRequested)
            {

                if (IsPauseRequested)
                {
                    IsPaused = true;
                    await Task.Delay(100).ConfigureAwait(false);
                    continue;
                }
                IsPaused = false;

                try
                {
                    // Calls follow one another with no delay here, so any pacing between polls
                    // must come from the override.
                    PollAndProcess();
                }
                catch (Exception e)
                {
                    Log.Error("PollAndProcess failed.");
                    Log.Error("Exception: " + e.Message + ".");
                    Log.Error("StackTrace: " + e.StackTrace + ".");
                }
            }


            // Set before the continuation is attached, so OnTaskCompleted takes its finish path.
            // PollingTask ends with this method, so the continuation runs once it has returned.
            IsCompleted = true;
            _ = PollingTask.ContinueWith(OnTaskCompleted, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        }




        /// <summary>
        /// Called over and over on the polling task; empty in this base class.
        /// </summary>
        protected virtual void PollAndProcess()
        {
        }

        /// <summary>
        /// Runs on the continuation after the loop has exited normally, before StopPolling returns.
        /// </summary>
        protected virtual void OnPollFinish()
        {
        }
    }
}
