/*
 * Makes a BackgroundWorker's work stoppable. OnDoWork remembers the thread that runs the DoWork
 * handlers, Abort raises a thread abort on that thread, and the abort ends as a cancelled run.
 */
using System.ComponentModel;
using System.Threading;

namespace RaltaDex
{
    /// <summary>
    /// BackgroundWorker, работу которого можно прервать.
    /// </summary>
    public class AbortableBackgroundWorker : BackgroundWorker
    {
        private Thread workerThread;

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            workerThread = Thread.CurrentThread;
            try
            {
                base.OnDoWork(e);
            }
            catch (ThreadAbortException)
            {
                e.Cancel = true;
                // Without ResetAbort the abort would be raised again when the catch block ends.
                // With it, the run completes normally and reports cancellation through e.Cancel.
                Thread.ResetAbort();
            }
            finally
            {
                workerThread = null;
            }
        }

        /// <summary>
        /// Прервать выполняемую работу.
        /// </summary>
        public void Abort()
        {
            Thread thread = workerThread;
            if (thread != null)
            {
                thread.Abort();
            }
        }
    }
}
