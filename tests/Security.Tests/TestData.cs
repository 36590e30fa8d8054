/*
 * Builds the shared fixture for the "data" collection. It creates a temporary folder and runs
 * make_data.sh there with Password to produce keys and certificates. It then mounts a 1 MB tmpfs
 * at Dir/nki as the carrier and copies the user's files onto it. Run throws on any nonzero exit,
 * so setup fails fast. Dispose unmounts the carrier before deleting the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Тестовые данные (make_data.sh, openssl) и заглушка НКИ: tmpfs, смонтированная в каталог
    /// (Mono считает её корнем диска), с файлами Container.ccn, Certificate.der, CertificateCA.der, Schemas.
    /// </summary>
    public sealed class TestData : IDisposable
    {
        /// <summary>
        /// Used by make_data.sh and by USBStorage in Sign, so the two must agree.
        /// </summary>
        public const string Password = "Passw0rd1";
        public readonly string Dir;
        public readonly string Carrier;

        public TestData()
        {
            Dir = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Run("bash", "\"" + Path.Combine(Path.GetDirectoryName(typeof(TestData).Assembly.Location), "make_data.sh") + "\" \"" + Dir + "\" " + Password);
            Carrier = Path.Combine(Dir, "nki");
            Directory.CreateDirectory(Carrier);
            // Mounting needs the right privileges; a failure surfaces as the exception from Run.
            Run("mount", "-t tmpfs -o size=1m /dev/nki \"" + Carrier + "\"");
            ResetCarrier();
        }

        public string P(string name) { return Path.Combine(Dir, name); }

        public byte[] Bytes(string name) { return File.ReadAllBytes(P(name)); }

        /// <summary>Записывает на НКИ файлы пользователя user.</summary>
        public void ResetCarrier()
        {
            // Overwrite is true so this can run again after a test has replaced the files. Schemas
            // is created if missing.
            File.Copy(P("user.ccn"), Path.Combine(Carrier, "Container.ccn"), true);
            File.Copy(P("user.der"), Path.Combine(Carrier, "Certificate.der"), true);
            File.Copy(P("ca/ca.der"), Path.Combine(Carrier, "CertificateCA.der"), true);
            Directory.CreateDirectory(Path.Combine(Carrier, "Schemas"));
        }

        public static void Run(string file, string args)
        {
            // Output is not redirected. On a nonzero exit the thrown message names the command,
            // its arguments and the exit code.
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new Exception(file + " " + args + ": код " + p.ExitCode);
            }
        }

        public void Dispose()
        {
            // Unmounting first leaves an ordinary folder, which Directory.Delete can then remove
            // with the rest of Dir.
            Run("umount", "\"" + Carrier + "\"");
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// Binds every class marked [Collection("data")] to a single TestData instance.
    /// </summary>
    [CollectionDefinition("data")]
    public class DataCollection : ICollectionFixture<TestData> { }
}
