/*
 * Holds the program's working options: paths and flags loaded from the settings store and the
 * local-machine registry, paths derived from the NKI and program folders, and values set during
 * operation such as the signing password and a DataSet. LoadSettings fills the five configured
 * paths and PathRaltaDex. The derived properties combine a folder with a fixed file or folder name
 * each time they are read. Dispose only clears the password.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows.Controls;
using BHSettings;
using Microsoft.Win32;




namespace RaltaDex
{
    public class MyOptions : IDisposable
    {
        private BHSettings.BHSettings settings;
        private MainWindow.EnabledCancelSave enabledCancelSave;



        public string test { get; set; }
      

        // имена файлов в каталоге НКИ - хардкод ))
        private string cert = "Certificate.der";
        private string schemas = "Schemas";
        private string container = "Container.ccn";
        private string certCA = "CertificateCA.der";

        /// <summary>
        /// crlName and rscName hold the same file name, so CrlNKI and RSCNKI resolve to the same
        /// path.
        /// </summary>
        private string crlName = "Crl.der";
        private string rscName = "Crl.der";




        public MyOptions(BHSettings.BHSettings settings, MainWindow.EnabledCancelSave enabledCancelSave)
        {
            this.settings = settings;
            this.enabledCancelSave = enabledCancelSave;


        }

        
        // Путь к папке Sign
        public string PathRaltaDex { get; set; }
        // Путь к папке НКИ
        public string PathNKI { get; set; }
        // Путь к сертификату ЭЦП словацкого пользователя
        public string CertPathNKI { get { return Path.Combine(PathNKI, cert); } }
        // Путь к каталогу со схемами НКИ
        public string CertSchemasDirNKI { get { return Path.Combine(PathNKI, schemas); } }
        // Путь к контейнеру словацкого пользователя
        public string ContPathNKI { get { return Path.Combine(PathNKI, container); } }      
        /// <summary>
        /// Like the other NKI paths, this throws ArgumentNullException while PathNKI is still null.
        /// </summary>
        public string CertPathCANKI { get { return Path.Combine(PathNKI, certCA); } }

        public string CrlNKI { get { return Path.Combine(PathNKI, crlName); } }
        public string RSCNKI { get { return Path.Combine(PathNKI, rscName); } }



        // если были изменения в настройках, то делаем кнопку Сохранить активной
        public bool EnabledSaveBtSettings_SaveSettings { get; set; }
        public bool LogsJob { get; set; }
        public bool LogsError { get; set; }
        public bool RSC { get; set; }
        public bool CheckSettings { get; set; }

        public bool Sign_RSC { get; set; }

        public string PathCertificateCA { get; set; }
        public string PathCRL { get; set; }
        public string PathRSC { get; set; }
        public string PathLogsWork { get; set; }
        public string PathLogsError { get; set; }
        /// <summary>
        /// This path is rooted at PathRaltaDex. When the registry value was missing, PathRaltaDex
        /// is an empty string, so this yields just "Schemas", relative to the current directory.
        /// </summary>
        public string CertSchemasDir { get { return Path.Combine(PathRaltaDex, schemas); } }

        public int indexOperation { get; set; }


        public void LoadSettings()
        {
           
            // Each configured path defaults to an empty string when its setting is absent.
            this.PathCertificateCA = Convert.ToString(settings.GetValue("tbSettings_PathCertificateCA", ""));
            this.PathCRL = Convert.ToString(settings.GetValue("tbSettings_PathCRL", ""));
            this.PathRSC = Convert.ToString(settings.GetValue("tbSettings_PathRSC", ""));
            this.PathLogsWork = Convert.ToString(settings.GetValue("tbSettings_PathLogsWork", ""));
            this.PathLogsError = Convert.ToString(settings.GetValue("tbSettings_PathLogsError", ""));
          

           
            // A missing key makes key null, and Convert.ToString of null gives an empty string, so
            // PathRaltaDex is not null after this call.
            var key = Registry.LocalMachine.OpenSubKey(@"Software\Melnotro Group\RaltaDex");
            this.PathRaltaDex = Convert.ToString(key?.GetValue("FullPathRaltaDex"));     
  
        }
        public string PathSaveResultSign { get; set; }
        public string PathWorkCatalog { get; set; }
        public string NewSign_Password { get; set; }
        public Dictionary<int, string> dicPathCert { get; set; }
        public string pathFileEDS { get; set; }



        public string PathForCheckCertificate { get; set; }
        
        public DataSet DataSet1 { get; set; }

     


        /// <summary>
        /// The password reference is replaced with an empty string; nothing else is released.
        /// </summary>
        public void Dispose()
        {
            this.NewSign_Password = "";
        }
    }
}
