/*
 * Validates, for a WPF binding, a path to an existing signature file with the .sign extension. The
 * trimmed text is checked for existence and extension. The file is then read through EDSWorker
 * into a fresh DataSet2, using settings from a per-user registry path. The rule passes only when
 * that read reports no error state and the ListFiles table has at least one row. Any exception
 * becomes a failed result carrying its message.
 */
using BHSettings;
using EDSWorker;
using Microsoft.Win32;
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Windows.Controls;

namespace RaltaDex
{ 
public class AddSign_PathSaveResultSign : ValidationRule
{
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        string state = null;

        try
        {
            string str = value as string;
            if (str != null)
            {
                str = str.Trim();
            }
            if (string.IsNullOrEmpty(str))
            {
                return new ValidationResult(false, "Необходимо указать путь к файлу ЭЦП.");
            }


            // CheckExistsFile rebuilds the path from its directory and file name, so "C:\a\b.sign"
            // comes back unchanged. A root such as "C:\" has a null directory name, so
            // Path.Combine throws and the catch turns that into a failed result.
            if (File.Exists(CheckExistsFile(str)))
            {

                    if (Path.GetExtension(str).ToLowerInvariant() == ".sign")
                {
                        // The file is read and parsed again on every validation, and a non-empty
                        // state from the reader takes precedence over the row count check.
                        var ds = ReadData(out state, InitializeSettings(), str);

                        if (!string.IsNullOrEmpty(state))
                        {
                            return new ValidationResult(false, state);
                        }

                        if (ds.Tables["ListFiles"].Rows.Count == 0)
                        {
                            return new ValidationResult(false, "Указанный файл ЭЦП не содержит подписываемых файлов. Необходимо выбрать другой файл ЭЦП.");
                        }

                        return new ValidationResult(true, null);
                }
                else
                {
                    return new ValidationResult(false, "Указанный файл не файл ЭЦП. Необходимо указать другой файл ЭЦП.");
                }
            }
            else
            {
                return new ValidationResult(false, "Указанный файл ЭЦП не существует. Необходимо указать существующий файл ЭЦП.");
            }
        }
        catch (Exception ex)
        {
            return new ValidationResult(false, ex.Message);
        }

    }


    private string CheckExistsFile(string str)
    {
        string dirName = Path.GetDirectoryName(str);
        string fileName = Path.GetFileName(str);

        return Path.Combine(dirName, fileName);


    }
        

    private BHSettings.BHSettings InitializeSettings()
    {
        BHSettings.BHSettings settings;

        // Registry.CurrentUser converts to its key name, so the string is a full per-user key
        // path. A new settings object is built on every call.
        settings = new BHSettings.BHSettings(BHSettings.StorageType.STORAGE_REGISTRY, Registry.CurrentUser + @"\SoftWare\Melnotro Group\RaltaDex\Settings");
        return settings;
    }

        private DataSet ReadData(out string state, BHSettings.BHSettings settings, string fileEDS)
        {
            DataSet2 ds = new DataSet2();
            EDSWorker.EDSWorker wrk = new EDSWorker.EDSWorker(ds,settings, fileEDS);
            return wrk.GetDataSign(out state);
        }




    }
}
