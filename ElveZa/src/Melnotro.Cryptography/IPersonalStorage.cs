/*
 * Declares a disposable storage that reads and writes through an unmanaged context pointer,
 * returns certificate bytes, and reports storage and password checks.
 */
using System;

namespace Melnotro.Cryptography
{
    public interface IPersonalStorage : IDisposable
    {
        void Read(IntPtr cmfContext, ref bool stopStream);
        void Write(IntPtr cmfContext, ref bool stopStream);

        byte[] GetCertificate();
        byte[] GetCertificateCA();

        string SchemasPath { get; }

        bool CheckStorage(out string state);
        bool CheckContainerPassword();
    }
}
