/*
 * WPF validation rule for the path where a signature file will be saved. It accepts a trimmed path
 * whose directory exists and whose file name part is not empty, and does not require the file to
 * exist.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Controls;


namespace RaltaDex
{
    public class PathSaveResultSign : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                string str = value as string;
                if (str != null)
                {
                    str = str.Trim();
                }
                if (string.IsNullOrEmpty(str))
                {
                    return new ValidationResult(false, "Необходимо указать путь к сохраняемому файлу ЭЦП.");
                }

                // получаем существует ли дирректория, а также получаем имя файла
                if (Directory.Exists(Path.GetDirectoryName(str)) & (!string.IsNullOrEmpty(Path.GetFileName(str)))) {
                    // For example, "D:\Out\doc.sign" passes when D:\Out exists, while "D:\Out\"
                    // fails. Exceptions from malformed paths become failed results.
                    return new ValidationResult(true, null);
                }
                else
                {
                    return new ValidationResult(false, "Необходимо указать правильный путь к сохраняемому файлу ЭЦП.");
                }

            }
            catch (Exception ex)
            {
                return new ValidationResult(false, ex.Message);
            }
        }

    }
}
