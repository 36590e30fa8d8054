/*
 * Common contract for the log sinks that BHLogging combines.
 */
using System;

namespace Melnotro.Components
{
    public interface IBHLogging : IDisposable
    {
        /// <summary>
        /// Implementations here return true when the write failed.
        /// </summary>
        bool MakeRecord(string message);
        Exception LastError { get; }
        string Name { get; }

    }

}
