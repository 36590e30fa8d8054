/*
 * Custom setup actions: on install it writes default user settings, registers the context-menu DLL
 * with Regasm, associates .sign files and tells the shell to refresh; on uninstall it unregisters
 * the DLL and removes the association. Every step reads the install folder from the same HKLM
 * value, so that value must exist before these actions run. Errors are shown in message boxes
 * rather than rethrown, so a failed step does not stop the installer.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Data;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;

namespace RaltaDexInstaller
{
    [RunInstaller(true)]
    public class Installer1 : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Event and flag passed to SHChangeNotify so the shell reloads file associations and
        /// icons.
        /// </summary>
        private const int SHCNE_ASSOCCHANGED = 0x8000000;
        private const uint SHCNF_IDLIST = 0x0;
        private IContainer components;
        private BHSettings.BHSettings settings;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }

        public Installer1()
        {
            InitializeComponent();
        }

        public string ReadFullPathRaltaDex()
        {
            RegistryKey key;
            key = Registry.LocalMachine.OpenSubKey(@"Software\Melnotro Group\RaltaDex", true);
            String expath = Convert.ToString(key.GetValue("FullPathRaltaDex"));
            key.Close();
            return expath;
        }

        /// <summary>
        /// Runs Regasm on the DLL in the install folder and blocks until it exits, so registration
        /// finishes before the next step; an empty operation registers and "/u" unregisters.
        /// </summary>
        public void RegisterOrUnregister(string operation)
        {
            string expath = ReadFullPathRaltaDex();
            string windir = Environment.GetEnvironmentVariable("WINDIR");

            Process myProcess = new Process();
            myProcess.StartInfo.CreateNoWindow = false;
            myProcess.StartInfo.RedirectStandardOutput = false;
            myProcess.StartInfo.UseShellExecute = false;

            myProcess.StartInfo = new System.Diagnostics.ProcessStartInfo(windir + @"\Microsoft.NET\Framework\v2.0.50727\Regasm.exe ",
            operation + " /silent  " + "\"" + expath + @"RaltaDexContextMenu.dll" + "\"");
            myProcess.Start();
            myProcess.WaitForExit();
        }

        public void CreateSettingsInRegistry()
        {
            try
            {
                // Concatenating Registry.CurrentUser uses the key's name, giving a path under
                // HKEY_CURRENT_USER that ends in \Settings.
                settings = new BHSettings.BHSettings(BHSettings.StorageType.STORAGE_REGISTRY, Registry.CurrentUser + @"\Software\Melnotro Group\RaltaDex" + @"\Settings");
                string expath = ReadFullPathRaltaDex();
                settings.SetValue("tbSettings_PathCertificateCA", "");
                settings.SetValue("tbSettings_PathCRL", "");
                settings.SetValue("tbSettings_PathRSC", "");
                settings.SetValue("cbRSC", false);
                settings.SetValue("cbPathLogsJob", true);
                // Log files default to a Logs folder under the install folder; GetFullPath
                // normalizes the combined path.
                settings.SetValue("tbSettings_PathLogsWork", System.IO.Path.GetFullPath(System.IO.Path.Combine(expath, @"Logs\LogWork.log")));
                settings.SetValue("cbPathLogsError", true);
                settings.SetValue("tbSettings_PathLogsError", System.IO.Path.GetFullPath(System.IO.Path.Combine(expath, @"Logs\LogError.log")));
                // The trailing separator keeps the stored value a folder path.
                settings.SetValue("Schemas", System.IO.Path.Combine(expath, @"Schemas\"));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            // Settings errors are caught inside CreateSettingsInRegistry, so DLL registration and
            // the association still run after a failure there.
            CreateSettingsInRegistry();

            try
            {
                RegisterOrUnregister("");
               
                string iconPath = System.IO.Path.Combine(ReadFullPathRaltaDex(), @"Ico\RaltaDex.ico");
                // The icon path is quoted before it is stored as the DefaultIcon value.
                FileAssociation.Associate(".sign", "\"" + iconPath + "\"");
                // Notify the shell that files associations changed.
                FileAssociation.SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception)
            {
                MessageBox.Show("Ошибка регистрации dll в системе", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            try
            {
                // Unregistering runs first; if it throws, Remove is skipped and the association
                // stays.
                RegisterOrUnregister("/u");
                FileAssociation.Remove();
            }
            catch (Exception)
            {
                MessageBox.Show("Ошибка в отмене регистрации dll в системе", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
