/*
 * Entry point that allows a single running instance, loads settings from the current user's
 * registry and opens the main window in the mode given by the last command-line argument. The mode
 * number selects how the remaining arguments are used: none for the usual start, the first
 * argument as a signature file for checking, or all leading arguments as files to sign.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using BHSettings;
using Microsoft.Win32;

namespace RaltaDex
{
    /// <summary>
    /// The numeric values are what callers pass as the last command-line argument.
    /// </summary>
    public enum OperationStartSystem { Usual = 0, ContextMenuCreatEDS = 1, ContextMenuCheckEDS = 2, ContextMenuOptions = 3, Settings = 4}
  
    public class MainClass
    {
        private static BHSettings.BHSettings settings;
        /// <summary>
        /// Held in a static field so the named mutex stays referenced for the whole run.
        /// </summary>
        private static Mutex mutex;

        /// <summary>
        /// Создайт реестр для хранения настроек , если он не существует
        /// </summary>
        /// <returns></returns>
        static BHSettings.BHSettings InitialSettings()
        {
            // Settings are stored under this key of HKEY_CURRENT_USER.
            settings = new BHSettings.BHSettings(BHSettings.StorageType.STORAGE_REGISTRY, Registry.CurrentUser + @"\SoftWare\Melnotro Group\RaltaDex\Settings");
            return settings;
        }
              
        /// <summary>
        /// WPF windows must be created on a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            List<string> listFiles = new List<string>();

            bool createdNew;

            // createdNew is false when another process already owns the "RaltaDex" mutex, and then
            // only a notice is shown.
            mutex = new Mutex(true, "RaltaDex", out createdNew);

            if (createdNew)
            {
                try
                {
                    Application application;
                    MainWindow mainWindow;
                    OperationStartSystem operationStartSystem = OperationStartSystem.Usual; 

                    settings = MainClass.InitialSettings();
                    
                    if (args.Length == 0)
                        operationStartSystem = OperationStartSystem.Usual;
                    else
                    {
                        var index = args.Length - 1;
                        // int.Parse throws on non-numeric text, which is caught below as a
                        // critical start error; numbers with no matching case, including Settings
                        // (4), open no window.
                        operationStartSystem = (OperationStartSystem)int.Parse(args[index]);
                    }
        
                    application = new Application();

                    // Count of arguments before the mode number; only the ContextMenuCreatEDS case
                    // uses it.
                    var countOperation = args.Length - 1;

                    switch (operationStartSystem)
                    {
                        case OperationStartSystem.Usual:                            
                            mainWindow = new MainWindow(false, settings, OperationStartSystem.Usual);                            
                            application.Run(mainWindow);
                            break;                                                

                        case OperationStartSystem.ContextMenuCheckEDS:
                            mainWindow = new MainWindow(true, settings, OperationStartSystem.ContextMenuCheckEDS);
                            // The first argument is the signature file to check.
                            mainWindow.fileEDSContextMenu = args[0];
                            application.Run(mainWindow);
                            break;

                        case OperationStartSystem.ContextMenuCreatEDS:
                            // Every argument except the last is a file to sign.
                            for (int i = 0; i < countOperation; i++)
                            {
                                listFiles.Add(args[i]);
                            }

                            mainWindow = new MainWindow(true, settings, OperationStartSystem.ContextMenuCreatEDS);
                            mainWindow.fileList = listFiles;

                            // With exactly one file the signature file name is derived from it:
                            // arguments "a.txt" and "1" give "a.txt.sign".
                            if (listFiles.Count == 1)
                                mainWindow.fileEDSContextMenu = listFiles[0] + ".sign";

                            application.Run(mainWindow);

                            break;

                        case OperationStartSystem.ContextMenuOptions:
                            mainWindow = new MainWindow(true, settings, OperationStartSystem.ContextMenuOptions);
                            application.Run(mainWindow);
                            break;                                          
                    }
                }
                catch (Exception err)
                {
                    // Any exception while starting or running a window ends here.
                    System.Windows.MessageBox.Show("Критическая ошибка при запуске приложения: " + err.Message, "Критическая ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                // Second instance: only a notice is shown, and the process ends.
                System.Windows.MessageBox.Show("Приложение RaltaDex уже запущено.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
