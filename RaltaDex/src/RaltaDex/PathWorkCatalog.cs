/*
 * WPF validation rule that accepts a trimmed path only when it names an existing directory.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Controls;


namespace RaltaDex
{
    public class PathWorkCatalog : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                // Non-string values become null and are reported as an empty path.
                string str = value as string;
                if (str != null)
                {
                    str = str.Trim();
                }
                if (string.IsNullOrEmpty(str))
                {
                    return new ValidationResult(false, "Необходимо указать путь к рабочему каталогу.");
                }

                // получаем существует ли дирректория
                if (Directory.Exists(str))
                {
                    // An existing file that is not a folder fails this check, and Directory.Exists
                    // reports malformed input as false instead of throwing.
                    return new ValidationResult(true, null);
                }
                else
                {
                    return new ValidationResult(false, "Необходимо указать правильный путь к рабочему каталогу.");
                }

            }
            catch (Exception ex)
            {
                return new ValidationResult(false, ex.Message);
            }
        }

    }
}
