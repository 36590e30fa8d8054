/*
 * WPF validation rule that accepts only a path to an existing file whose extension, compared
 * case-insensitively after trimming, is .der.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Controls;


namespace RaltaDex
{
    public class PathForCheckCertificate : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {   
                // Non-string values become null and fail as empty.
                string str = value as string;
                if (str != null)
                {
                    str = str.Trim();
                }
                if (string.IsNullOrEmpty(str))
                {
                    return new ValidationResult(false, "Необходимо указать путь к сертификату.");
                }


                // File.Exists returns false instead of throwing for malformed paths and for
                // directory paths, so both get the not-found message.
                if (File.Exists(str))
                {
                    // Only the extension is checked; the file content is not parsed.
                    if (Path.GetExtension(str).ToLowerInvariant() == ".der")
                    {
                        return new ValidationResult(true, null);
                    }
                    else
                    {
                        return new ValidationResult(false, "Указанный файл не является сертификатом. Необходимо указать сертификат.");
                    }
                }
                else
                {
                    return new ValidationResult(false, "Указанный сертификат не существует. Необходимо указать существующий сертификат.");
                }
        }
    }
}
