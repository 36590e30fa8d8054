/*
 * Exercises the BHMCMF wrapper end to end against fixture files from TestData. It covers signing
 * and checking, encryption for a recipient, hashing, random tokens, two-pass tokens and
 * certificate checking against a revocation list. Each test copies the user and alien containers
 * into its own folder, so tests that use a container do not touch the shared fixtures. The data
 * collection keeps these tests from running in parallel with the other classes that share
 * TestData.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CALDANIX;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// API CALDANIX.BHMCMF; файлы носителя - в обычном каталоге (BHMCMF принимает пути).
    /// </summary>
    [Collection("data")]
    public class BHMCMFTests
    {
        private readonly TestData data;
        private readonly string dir;
        private readonly BHMCMF cmf = new BHMCMF();
        /// <summary>
        /// Holds 128 values, each in the range 0 to 15 because of the modulo. For example, i = 17
        /// gives (119 + 1) % 16 = 8. The test passes the same table to CryptData and DecryptData.
        /// </summary>
        private static readonly byte[] Table = Enumerable.Range(0, 128).Select(i => (byte)((i * 7 + i / 16) % 16)).ToArray();

        public BHMCMFTests(TestData data)
        {
            this.data = data;
            // xUnit builds a new instance for each test, so every test gets a fresh GUID-named
            // folder.
            dir = Directory.CreateDirectory(Path.Combine(data.Dir, Guid.NewGuid().ToString("N"))).FullName;
            File.Copy(data.P("user.ccn"), Path.Combine(dir, "user.ccn"));
            File.Copy(data.P("alien.ccn"), Path.Combine(dir, "alien.ccn"));
        }

        private string Cont(string name) { return Path.Combine(dir, name + ".ccn"); }

        [Fact]
        public void CreateAndCheckEDS()
        {
            byte[] text = Encoding.UTF8.GetBytes("подписываемые данные");
            // Signing takes the certificate and the container as paths, while CheckEDS takes the
            // certificate as bytes.
            byte[] eds = cmf.CreateEDS(data.P("user.der"), data.P("Schemas"), Cont("user"), TestData.Password, text);
            Assert.True(cmf.CheckEDS(data.Bytes("user.der"), data.P("Schemas"), text, eds));
            Assert.False(cmf.CheckEDS(data.Bytes("user.der"), data.P("Schemas"), Encoding.UTF8.GetBytes("другие данные"), eds));
            var ex = Assert.Throws<BHMCMFException>(() => cmf.CreateEDS(data.P("user.der"), data.P("Schemas"), Cont("user"), "WrongPassword", text));
            // A wrong password comes back as a container structure error code.
            Assert.Equal(CMF30_RESULT.CMF_CONT_STRUCTURE_ERROR, ex.BHMCMFResult);
        }

        [Fact]
        public void CryptForRecipientOnly()
        {
            byte[] plain = Encoding.UTF8.GetBytes("секрет 13 б.");
            byte[] buffer = (byte[])plain.Clone();
            byte[] info;
            // Encrypts with the user container for the alien certificate. buffer is replaced
            // through ref, and info receives data that DecryptData takes later.
            cmf.CryptData(data.Bytes("alien.der"), data.P("Schemas"), Cont("user"), TestData.Password, Table, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, ref buffer, out info);
            Assert.NotEqual(plain, buffer);
            // Keeps a copy of the ciphertext because the successful decrypt below overwrites
            // buffer in place.
            byte[] copy = (byte[])buffer.Clone();
            cmf.DecryptData(data.P("user.der"), data.P("Schemas"), Cont("alien"), TestData.Password, Table, info, ref buffer);
            Assert.Equal(plain, buffer);
            // Decrypting with the sender's own container fails with a key error, so only the
            // recipient's container opens the data.
            var ex = Assert.Throws<BHMCMFException>(() => cmf.DecryptData(data.P("user.der"), data.P("Schemas"), Cont("user"), TestData.Password, Table, info, ref copy));
            Assert.Equal(CMF30_RESULT.CMF_PFOK_GENERAL_KEY_ERROR, ex.BHMCMFResult);
        }

        [Fact]
        public void CreateHash()
        {
            byte[] a = cmf.CreateHash(new byte[] { 1, 2, 3 });
            // The hash is 32 bytes and the same input gives the same hash. One changed byte gives
            // a different hash, and empty input throws.
            Assert.Equal(32, a.Length);
            Assert.Equal(a, cmf.CreateHash(new byte[] { 1, 2, 3 }));
            Assert.NotEqual(a, cmf.CreateHash(new byte[] { 1, 2, 4 }));
            Assert.Throws<BHMCMFException>(() => cmf.CreateHash(new byte[0]));
        }

        [Fact]
        public void RandTokenDecodes()
        {
            byte[] token = cmf.CreateRandToken(Cont("user"), TestData.Password, "запрос", Encoding.UTF8);
            byte[] rand;
            string text;
            cmf.DecodeRandToken(token, out rand, Encoding.UTF8, out text);
            Assert.Equal("запрос", text);
            Assert.Equal(32, rand.Length);
            // A token cut to its first 20 bytes is rejected with a format error code.
            var ex = Assert.Throws<BHMCMFException>(() => cmf.DecodeRandToken(token.Take(20).ToArray(), out rand, Encoding.UTF8, out text));
            Assert.Equal(CMF30_RESULT.CMF_TOKEN_FORMAT_INCORRECT, ex.BHMCMFResult);
        }

        [Fact]
        public void TwoPassTokenChecksAgainstSigner()
        {
            // randB and idB are the checking side's random value and identifier. CheckToken
            // succeeds only when both match the token and the certificate is the signer's.
            byte[] randB = Enumerable.Repeat((byte)5, 32).ToArray(), idB = Encoding.ASCII.GetBytes("B-01");
            byte[] token = cmf.CreateToken(data.P("user.der"), data.P("Schemas"), Cont("user"), TestData.Password, randB, idB, "подписано", "открыто", Encoding.UTF8);
            byte[] randA;
            string unsigned, signed;
            cmf.DecodeToken(token, out randA, Encoding.UTF8, out unsigned, out signed);
            Assert.Equal(32, randA.Length);
            Assert.Equal("открыто", unsigned);
            Assert.Equal("подписано", signed);
            Assert.True(cmf.CheckToken(data.Bytes("user.der"), data.P("Schemas"), token, randB, idB));
            Assert.False(cmf.CheckToken(data.Bytes("user.der"), data.P("Schemas"), token, randB, Encoding.ASCII.GetBytes("B-02")));
            // The random decoded from the token does not pass in place of randB.
            Assert.False(cmf.CheckToken(data.Bytes("user.der"), data.P("Schemas"), token, randA, idB));
            Assert.False(cmf.CheckToken(data.Bytes("alien.der"), data.P("Schemas"), token, randB, idB));
        }

        [Fact]
        public void CheckCertificateAgainstCrl()
        {
            // With the same CA and CRL at the current UTC time, the user certificate is valid and
            // the revoked one is reported as in the CRL.
            Assert.Equal(CheckCertStatus.CERT_VALID, cmf.CheckCertificate(data.Bytes("user.der"), data.P("Schemas"), data.P("ca/ca.der"), data.P("crl.der"), DateTime.UtcNow));
            Assert.Equal(CheckCertStatus.CERT_IN_CRL, cmf.CheckCertificate(data.Bytes("revoked.der"), data.P("Schemas"), data.P("ca/ca.der"), data.P("crl.der"), DateTime.UtcNow));
        }
    }
}
