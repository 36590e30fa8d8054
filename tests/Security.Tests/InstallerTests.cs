/*
 * Checks the installer action against the registry. The constructor writes the install path under
 * HKLM, as the MSI would. CreateSettingsInRegistry must then write default settings under HKCU
 * that BHSettings reads back, with paths built from that install path. FileAssociation registers
 * and removes the handler for .sign files.
 */
using System.IO;
using Microsoft.Win32;
using RaltaDexInstaller;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Действие установщика; путь установки в HKLM задаётся, как его задаёт MSI.
    /// </summary>
    public class InstallerTests
    {
        /// <summary>
        /// The expected values append relative paths straight to this value, so it keeps its
        /// trailing slash.
        /// </summary>
        private const string Install = "/opt/RaltaDex/";

        public InstallerTests()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Melnotro Group\RaltaDex"))
            {
                key.SetValue("FullPathRaltaDex", Install);
            }
        }

        [Fact]
        public void DefaultSettingsWrittenAndRead()
        {
            // The paths it writes come from the install path set in the constructor, as the
            // expected values show.
            new Installer1().CreateSettingsInRegistry();
            var settings = new BHSettings.BHSettings(BHSettings.StorageType.STORAGE_REGISTRY, @"HKEY_CURRENT_USER\Software\Melnotro Group\RaltaDex\Settings");
            Assert.Equal(Install + "Logs/LogWork.log", settings.GetValue("tbSettings_PathLogsWork", null));
            Assert.Equal(Install + "Logs/LogError.log", settings.GetValue("tbSettings_PathLogsError", null));
            Assert.Equal(Install + "Schemas\\", settings.GetValue("Schemas", null));
            Assert.True(System.Convert.ToBoolean(settings.GetValue("cbPathLogsJob", false)));
            Assert.False(System.Convert.ToBoolean(settings.GetValue("cbRSC", true)));
            Assert.Equal("", settings.GetValue("tbSettings_PathCRL", null));
        }

        [Fact]
        public void SignFilesAssociatedAndRemoved()
        {
            FileAssociation.Associate(".sign", "\"" + Install + "Ico\\RaltaDex.ico\"");
            Assert.True(FileAssociation.IsAssociated);
            Assert.Equal("RaltaDex.sign", Registry.ClassesRoot.OpenSubKey(".sign").GetValue(""));
            // The open command passes the file as %1, followed by a fixed second argument "2".
            Assert.Equal("\"" + Install + "RaltaDex.exe\" \"%1\" \"2\"", Registry.ClassesRoot.OpenSubKey(@"RaltaDex.sign\Shell\Open\Command").GetValue(""));
            FileAssociation.Remove();
            Assert.False(FileAssociation.IsAssociated);
            // After Remove, the RaltaDex.sign class key no longer exists.
            Assert.Null(Registry.ClassesRoot.OpenSubKey("RaltaDex.sign"));
        }
    }
}
