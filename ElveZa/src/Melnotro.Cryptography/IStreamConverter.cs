/*
 * Internal contract for feeding bytes, or a file in blocks of a given size, into a converter that
 * tracks byte totals and raises BlockFinished.
 */
using System;
using System.Threading;

namespace Melnotro.Cryptography
{
    interface IStreamConverter
    {
        void Add(byte[] data);
        void Add(string fileInput, UInt32 blockSize, ManualResetEvent ev, ref bool stopStream);

        UInt64 TotalBytes { get; }
        UInt64 BytesEvent { set; }

        event Melnotro.Cryptography.BlockFinish BlockFinished;
    }
}
