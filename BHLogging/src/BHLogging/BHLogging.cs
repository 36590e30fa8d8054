/*
 * Sends one message to every registered log source and combines their outcomes. Callers add
 * IBHLogging sources through LogSources, call MakeRecord for each message, and finally call
 * Dispose, which disposes each source in turn.
 */
using System;
using System.Collections.Generic;

namespace Melnotro.Components
{
    public class BHLogging : IDisposable
    {
        private List<IBHLogging> logs;

        #region Construct

        public BHLogging()
        {
            logs = new List<IBHLogging>();
        }

        #endregion

        #region Props

        public List<IBHLogging> LogSources { get { return logs; } }

        #endregion


        #region Methods
        /// <summary>
        /// Starts each source's MakeRecord through the delegate's BeginInvoke so the sources may
        /// write concurrently, then waits on each one with EndInvoke in the same order. Sources
        /// return true on failure, so the OR gives true if any source failed. With no sources the
        /// result is true. An exception thrown inside a source comes back out of EndInvoke.
        /// </summary>
        public bool MakeRecord(string message)
        {
            bool returnResult = logs.Count == 0;
            MakeRecordD[] del = new MakeRecordD[logs.Count];
            IAsyncResult[] a = new IAsyncResult[logs.Count];

            for (int i = 0; i < logs.Count; i++)
            {
                MakeRecordD newDel = new MakeRecordD(logs[i].MakeRecord);
                del[i] = newDel;
                IAsyncResult iars = newDel.BeginInvoke(message, null, null);
                a[i] = iars;
            }

            for (int i = 0; i < logs.Count; i++)
            {
                returnResult |= del[i].EndInvoke(a[i]);
            }

            return returnResult;
        }
        #endregion


        #region IDisposable

        public void Dispose()
        {
            if (logs != null)
            {
                foreach (IBHLogging pr in logs)
                {
                    pr.Dispose();
                }
            }
        }

        #endregion

        public delegate bool MakeRecordD(string message);
    }
}
