/*
 * Tests three shared components. ParserCertificate turns a subject string into a name-to-value map
 * and a certificate into its display name. BHSettings stores values in the registry and returns
 * defaults. BHLogging passes one record to each of its log sources.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Melnotro.Components;
using Xunit;

namespace Security.Tests
{
    [Collection("data")]
    public class ParserCertificateTests
    {
        private readonly TestData data;
        public ParserCertificateTests(TestData data) { this.data = data; }

        [Fact]
        public void SubjectWithQuotedValues()
        {
            // Quoted values may contain commas, and doubled quotes inside them become single
            // quotes, so the O value keeps one pair of quotes around its inner name.
            var map = ParserCertificate.ParserCertificate.ParseCertificateSubject("CN=Иванов, O=\"ООО \"\"Ромашка\"\"\", L=\"Минск, центр\", C=BY");
            Assert.Equal("Иванов", map["CN"]);
            Assert.Equal("ООО \"Ромашка\"", map["O"]);
            Assert.Equal("Минск, центр", map["L"]);
            Assert.Equal("BY", map["C"]);
            // A repeated key such as OU does not stop CN from being read.
            Assert.Equal("Иванов", ParserCertificate.ParserCertificate.ParseCertificateSubject("CN=Иванов, OU=Отдел, OU=Сектор, C=BY")["CN"]);
        }

        [Fact]
        public void BuildCertificateInfoGivesCommonName()
        {
            var cert = new X509Certificate2(data.Bytes("user.der"));
            // The display name is the fixture certificate's common name.
            Assert.Equal("Иванов Иван", ParserCertificate.ParserCertificate.BuildCertificateInfo(cert));
        }
    }

    public class SettingsTests
    {
        /// <summary>
        /// A separate Tests key keeps the test away from the program's Settings key.
        /// </summary>
        private const string Path = @"HKEY_CURRENT_USER\Software\Melnotro Group\RaltaDex\Tests";

        [Fact]
        public void ValueRoundTripAndDefault()
        {
            var settings = new BHSettings.BHSettings(BHSettings.StorageType.STORAGE_REGISTRY, Path);
            settings.SetValue("tbSettings_PathCRL", "/tmp/crl.der");
            Assert.Equal("/tmp/crl.der", settings.GetValue("tbSettings_PathCRL", ""));
            // A name made unique with a GUID is missing, so the given default comes back.
            Assert.Equal("нет", settings.GetValue("missing_" + Guid.NewGuid().ToString("N"), "нет"));
        }
    }

    public class LoggingTests
    {
        [Fact]
        public void MakeRecordReachesEverySource()
        {
            string dir = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            using (var logger = new BHLogging())
            {
                logger.LogSources.Add(new TextFileLogging(System.IO.Path.Combine(dir, "a.log"), "a"));
                logger.LogSources.Add(new TextFileLogging(System.IO.Path.Combine(dir, "b.log"), "b"));
                // MakeRecord returns false when every source has written. Each record ends with a
                // space, the message and a newline.
                Assert.False(logger.MakeRecord("запись"));
            }
            Assert.EndsWith(" запись\n", File.ReadAllText(System.IO.Path.Combine(dir, "a.log")));
            Assert.EndsWith(" запись\n", File.ReadAllText(System.IO.Path.Combine(dir, "b.log")));
        }

        [Fact]
        public void MakeRecordReportsUnwritableFile()
        {
            var log = new TextFileLogging("/nonexistent-dir/x.log", "x");
            var logger = new BHLogging();
            logger.LogSources.Add(log);
            logger.LogSources.Add(new TextFileLogging(System.IO.Path.GetTempFileName(), "y"));
            // One unwritable source makes MakeRecord return true, and that source's LastError is
            // set.
            Assert.True(logger.MakeRecord("запись"));
            Assert.NotNull(log.LastError);
        }
    }
}
