/*
 * Contracts for incremental signing and checking: data is fed in as byte arrays or a file, and
 * Done then returns signature bytes or a verification result.
 */
using System;

namespace Melnotro.Crypto
{
    public interface IBHMSign : IDisposable
    {
        int BufferSize { get; set; }

        void Add(byte[] data);

        /// <summary>
        /// The flag is passed by ref, so the call uses the caller's own variable, not a copy.
        /// </summary>
        void Add(string path, ref bool stopStream);

        ulong CountBytes { get; }

        ulong BytesProgress { get; set; }

        event Cryptography.BlockFinish ProgressHandler;

        bool IsCreation { get; }
        bool IsInitialize { get; }
    }

    public interface IBHMSignCreate : IBHMSign
    {
        byte[] Done();
    }

    public interface IBHMSignCheck : IBHMSign
    {
        bool Done();

        bool Done(byte[] sign);

        bool Done(byte[] sign, byte[] cert);
    }
}
