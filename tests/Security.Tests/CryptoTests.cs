/*
 * Tests the hashing, key carrier, signing and certificate checking parts beneath RaltaDex.
 * HashTests hashes byte arrays and files with SOLVIZAHash. USBStorageTests and SignTests reset the
 * carrier folder in their constructors before each test. Those tests then read, write and check
 * the container or sign through it. CertificateTests maps CheckCOK outcomes to their state
 * messages and reads CRL fields. Classes in the data collection share TestData and do not run in
 * parallel with each other.
 */
using System;
using System.IO;
using System.Text;
using CALDANIX;
using Melnotro.Crypto;
using Melnotro.Cryptography;
using Xunit;

namespace Security.Tests
{
    public class HashTests
    {
        /// <summary>
        /// The hash is used in the order Add, Done, then Hash, and the result is read before the
        /// using block disposes the object.
        /// </summary>
        private static byte[] Hash(byte[] data)
        {
            using (var hash = new SOLVIZAHash(null))
            {
                hash.Add(data);
                hash.Done();
                return hash.Hash;
            }
        }

        [Fact]
        public void SameBytesSameHash()
        {
            byte[] a = Hash(Encoding.UTF8.GetBytes("данные"));
            Assert.Equal(32, a.Length);
            // Changing one letter gives a hash that Check does not match.
            Assert.True(SOLVIZAHash.Check(a, Hash(Encoding.UTF8.GetBytes("данные"))));
            Assert.False(SOLVIZAHash.Check(a, Hash(Encoding.UTF8.GetBytes("данныЕ"))));
        }

        [Fact]
        public void FileHashEqualsBlockHash()
        {
            byte[] content = new byte[1000];
            // The fixed seed gives the same content on every run.
            new Random(1).NextBytes(content);
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, content);
            bool stop = false;
            using (var hash = new SOLVIZAHash(null))
            {
                // Hashing the file by path, with a stop flag that stays false, must give the same
                // hex string as hashing its bytes in one block.
                hash.Add(file, ref stop);
                hash.Done();
                Assert.Equal(SOLVIZAHash.ConvertHash(Hash(content)), hash.HashString);
            }
        }

        [Fact]
        public void ConvertHashRoundTrip()
        {
            byte[] h = Hash(new byte[] { 1, 2, 3 });
            Assert.Equal(h, SOLVIZAHash.ConvertHash(SOLVIZAHash.ConvertHash(h)));
            // A three-character string converts to null rather than throwing. Two empty arrays do
            // not count as a match.
            Assert.Null(SOLVIZAHash.ConvertHash("ABC"));
            Assert.False(SOLVIZAHash.Check(new byte[0], new byte[0]));
        }
    }

    [Collection("data")]
    public class USBStorageTests
    {
        private readonly TestData data;
        /// <summary>
        /// Resets the carrier before every test because tests here delete or overwrite carrier
        /// files.
        /// </summary>
        public USBStorageTests(TestData data) { this.data = data; data.ResetCarrier(); }

        [Fact]
        public void CheckStorageNamesMissingCertificate()
        {
            string state;
            // After Certificate.der is deleted, CheckStorage returns false with the message about
            // the missing certificate file.
            Assert.True(new USBStorage(data.Carrier).CheckStorage(out state));
            File.Delete(Path.Combine(data.Carrier, "Certificate.der"));
            Assert.False(new USBStorage(data.Carrier).CheckStorage(out state));
            Assert.Equal("На НКИ не найден файл с сертификатом открытого ключа.", state);
        }

        [Fact]
        public void CheckContainerPassword()
        {
            // A wrong password gives false rather than an exception.
            Assert.True(new USBStorage(data.Carrier, TestData.Password, null).CheckContainerPassword());
            Assert.False(new USBStorage(data.Carrier, "WrongPassword", null).CheckContainerPassword());
        }

        [Fact]
        public void ReadThenWriteKeepsContainer()
        {
            bool stop = false;
            IntPtr ctx;
            // Read and Write take a context from CMFInitialize. The context is released only after
            // the storage has been disposed.
            CMF30NET.CMF30.CMFInitialize(out ctx);
            using (var storage = new USBStorage(data.Carrier, TestData.Password, null))
            {
                storage.Read(ctx, ref stop);
                storage.Write(ctx, ref stop);
                // Writing twice after one read still leaves a container that opens with the same
                // password.
                storage.Write(ctx, ref stop);
            }
            CMF30NET.CMF30.CMFUnInitialize(ref ctx);
            Assert.True(new USBStorage(data.Carrier, TestData.Password, null).CheckContainerPassword());
        }

        [Fact]
        public void WriteRefusesChangedContainer()
        {
            bool stop = false;
            IntPtr ctx;
            CMF30NET.CMF30.CMFInitialize(out ctx);
            var storage = new USBStorage(data.Carrier, TestData.Password, null);
            storage.Read(ctx, ref stop);
            // Replaces Container.ccn between Read and Write, which makes Write refuse the carrier
            // with the wrong-carrier message.
            File.Copy(data.P("alien.ccn"), Path.Combine(data.Carrier, "Container.ccn"), true);
            var ex = Assert.Throws<Exception>(() => storage.Write(ctx, ref stop));
            Assert.Equal("Неверный носитель ключевой информации.", ex.Message);
            CMF30NET.CMF30.CMFUnInitialize(ref ctx);
        }

        [Fact]
        public void PasswordRules()
        {
            // An empty password, or one shorter than eight characters ("short" has five), is
            // rejected by the constructor.
            Assert.Equal("Не задан пароль для криптоконтейнера.", Assert.Throws<Exception>(() => new USBStorage(data.Carrier, "", null)).Message);
            Assert.Equal("Пароль для криптоконтейнера должен быть не менее 8 символов.", Assert.Throws<Exception>(() => new USBStorage(data.Carrier, "short", null)).Message);
        }
    }

    [Collection("data")]
    public class SignTests
    {
        private readonly TestData data;
        public SignTests(TestData data) { this.data = data; data.ResetCarrier(); }

        private byte[] Sign(byte[] content)
        {
            bool stop = false;
            // The nested usings dispose the signer before the storage it signs with.
            using (var storage = new USBStorage(data.Carrier, TestData.Password, null))
            using (IBHMSignCreate signer = new SOLVIZASign(storage, null, ref stop))
            {
                signer.Add(content);
                // Done returns the signature bytes for everything added.
                return signer.Done();
            }
        }

        private bool Check(string cert, byte[] sign, Action<IBHMSignCheck> add)
        {
            // Checking takes certificate bytes, the signature and the schema path. The add
            // callback feeds the data before Done gives the result.
            using (IBHMSignCheck check = new SOLVIZASign(data.Bytes(cert), sign, data.P("Schemas"), null))
            {
                add(check);
                return check.Done();
            }
        }

        [Fact]
        public void SignedDataChecksWithItsCertificateOnly()
        {
            byte[] content = Encoding.UTF8.GetBytes("подписываемые данные");
            byte[] sign = Sign(content);
            Assert.True(Check("user.der", sign, c => c.Add(content)));
            byte[] changed = (byte[])content.Clone();
            // Flipping the lowest bit of the first byte is enough to fail the check. The alien
            // certificate also fails on the unchanged data.
            changed[0] ^= 1;
            Assert.False(Check("user.der", sign, c => c.Add(changed)));
            Assert.False(Check("alien.der", sign, c => c.Add(content)));
        }

        [Fact]
        public void FileByPathChecksAsItsBytes()
        {
            byte[] content = new byte[3000];
            new Random(2).NextBytes(content);
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, content);
            byte[] sign = Sign(content);
            bool stop = false;
            // The signature made over the bytes in memory checks against the same bytes added as a
            // file path.
            Assert.True(Check("user.der", sign, c => c.Add(file, ref stop)));
        }
    }

    [Collection("data")]
    public class CertificateTests
    {
        private readonly TestData data;
        public CertificateTests(TestData data) { this.data = data; }

        private string CheckCOK(string cert, bool rsc)
        {
            string state;
            // The last argument turns on the check against the rsc list. The state message is the
            // only result this helper returns.
            RaltaDex.MyCertificateWork.CheckCOK(out state, data.Bytes(cert), data.P("ca/ca.der"), data.P("crl.der"), data.P("rsc.der"), data.P("Schemas"), rsc);
            return state;
        }

        [Fact]
        public void CheckCOKStates()
        {
            // Each fixture certificate gives its own state message: valid, revoked, bad signature
            // and bad date. The valid user certificate reports as suspended when the rsc list is
            // used.
            Assert.Equal("Сертификат валиден.", CheckCOK("user.der", false));
            Assert.Equal("Сертификат отозван.", CheckCOK("revoked.der", false));
            Assert.Equal("Подпись сертификата пользователя не валидна.", CheckCOK("alien.der", false));
            Assert.Equal("Дата сертификата пользователя не валидна.", CheckCOK("expired.der", false));
            Assert.Equal("Сертификат приостановлен.", CheckCOK("user.der", true));
        }

        [Fact]
        public void CrlNumberAndValidity()
        {
            string number = null;
            BHCertWorker.GetCRLNumber(data.Bytes("crl.der"), data.P("Schemas"), ref number);
            // The CRL number comes back as a string through ref, and it is 7 for the fixture.
            Assert.Equal("7", number);
            DateTime from, to;
            BHCertWorker.GetCRLPeriodValidity(data.Bytes("crl.der"), data.P("Schemas"), out from, out to);
            Assert.True(from <= DateTime.UtcNow && DateTime.UtcNow < to);
            // The fixture CRL is in force now and covers 30 days after rounding.
            Assert.Equal(30, Math.Round((to - from).TotalDays));
        }
    }
}
