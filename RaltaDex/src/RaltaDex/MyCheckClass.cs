/*
 * Groups file-system checks around the paths held in a MyOptions instance: comparing two
 * directories, confirming that the CA certificate and revocation list files exist, and confirming
 * the optional list file when its setting is on. Each check reads the MyOptions values at call
 * time, so it sees whatever LoadSettings or the UI last stored there.
 */
using System;
using System.IO;
using System.Windows.Controls;
using BHSettings;
using System.Windows;



namespace RaltaDex
{
    public class MyCheckClass
    {
        private MyOptions myOptions;


        public MyCheckClass(MyOptions myOptions)
        {
            this.myOptions = myOptions;
        }

        /// <summary>
        /// Both paths are made absolute, lose one trailing backslash, and are compared ignoring
        /// case, so "C:\Data\" and "c:\data" match. Null or empty input throws instead of returning
        /// false.
        /// </summary>
        public bool EqualsDirectory(string dir1, string dir2)
        {
            if(string.IsNullOrEmpty(dir1) || string.IsNullOrEmpty(dir2))
            {
                throw new Exception("Не указана дирректория для сравнения");
            }

            string dirFullPath1 = Path.GetFullPath(dir1);
            string dirFullPath2 = Path.GetFullPath(dir2);
            

            
            string dir = null;
            string dir2Str = null;
            dir = (dirFullPath1.Substring(dirFullPath1.Length - 1) == "\\") ? dirFullPath1.Substring(0, dirFullPath1.Length - 1) : dirFullPath1;
            dir2Str = (dirFullPath2.Substring(dirFullPath2.Length - 1) == "\\") ? dirFullPath2.Substring(0, dirFullPath2.Length - 1) : dirFullPath2;



            if (string.Equals(dir, dir2Str, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }



        /// <summary>
        /// Each missing file appends a line beginning with a newline to message, so both files can
        /// be reported at once. When both exist, message stays null and true is returned.
        /// </summary>
        public bool ExistsCertificateCAAndCertificateCRL(BHSettings.BHSettings settings, out string message)
        {
            bool result = false;
            message = null;
            bool exists = true;

            
            string pathCertificateCA = myOptions.PathCertificateCA;                     
            string crlPath = myOptions.PathCRL;                                         

            if (!File.Exists(pathCertificateCA))
            {
                message = "\nCертификат УЦ - \"" + pathCertificateCA + "\"";
                exists = false;
            }
            
            if (!File.Exists(crlPath))
            {
                message += "\nСписок отозванных сертификатов - \"" + crlPath + "\"";
                exists = false;
            }

            if (!exists)
            {            
                return result;
            }

            result = true;

            return result;
        }
        
        
        public bool CheckExistsFile(string pathFile)
        {
            if (File.Exists(pathFile))
            {
                return true;
            }
            return false;
        }


        public bool ExistsRSC(BHSettings.BHSettings settings)
        {
            bool resultRsc = false;

            // The cbRSC setting defaults to false when absent. True is returned only when the flag
            // is on and the file at PathRSC exists.
            if (Convert.ToBoolean(settings.GetValue("cbRSC", false)))
            {
                string pathRSC = myOptions.PathRSC;
                if (!File.Exists(pathRSC))
                {
                    resultRsc = false;
                }
                else
                {
                    resultRsc = true;
                }
            }
            else
            {
                resultRsc = false;
            }

            return resultRsc;
        }
    }
}
