/*
 * Writes, tests and deletes the registry entries that map the .sign extension to a ProgID whose
 * open command starts the executable in the install folder recorded under HKLM. Associate reads
 * that folder, points the extension at the ProgID, then sets its description, icon and open
 * command, while Remove deletes both keys.
 */
using System;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace RaltaDexInstaller
{
    public class FileAssociation
    {
        private const string FILE_EXTENSION = ".sign";

        [DllImport("shell32.dll", EntryPoint = "SHChangeNotify", SetLastError = true)]
        public static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        public static void Associate(string description, string icon)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Melnotro Group\RaltaDex", true);
            string expath = Convert.ToString(key.GetValue("FullPathRaltaDex"));
            key.Close();

            Registry.ClassesRoot.CreateSubKey(FILE_EXTENSION)
                .SetValue("", "RaltaDex.sign");

            // The ProgID key and its command are written only when the running assembly reports a
            // non-empty product name; the extension key above is written either way.
            if (Application.ProductName != null && Application.ProductName.Length > 0)
            {
                using (RegistryKey cmdKey = Registry.ClassesRoot.CreateSubKey("RaltaDex.sign"))
                {
                    if (description != null)
                    {
                        cmdKey.SetValue("", description);
                    }

                    if (icon != null)
                    {
                        cmdKey.CreateSubKey("DefaultIcon")
                            .SetValue("", icon);
                    }

                    // expath is joined to the file name with no separator, so the stored folder
                    // must end with a backslash; the shell replaces %1 with the opened file's
                    // path.
                    cmdKey.CreateSubKey(@"Shell\Open\Command")
                        .SetValue("", "\"" + expath + "RaltaDex.exe\" \"%1\" \"2\"");
                }
            }
        }

        public static bool IsAssociated
        {
            get
            {
                // True whenever the extension key exists, whichever ProgID it names.
                return
                  (Registry.ClassesRoot.OpenSubKey(FILE_EXTENSION, false) != null);
            }
        }

        public static void Remove()
        {
            // DeleteSubKeyTree throws when the key is missing, so a second Remove fails;
            // Uninstall's catch turns that into a message box.
            Registry.ClassesRoot.DeleteSubKeyTree(FILE_EXTENSION);

            Registry.ClassesRoot.DeleteSubKeyTree("RaltaDex.sign");
        }
    }
}
