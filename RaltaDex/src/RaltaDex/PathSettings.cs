/*
 * WPF validation rule that accepts any existing file path and records the outcome in the static
 * enabledBtEnabled flag.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Controls;


namespace RaltaDex
{
   
    public class PathSettings : ValidationRule
     {

        /// <summary>
        /// Because this flag is static, every instance of the rule shares it, and it reflects only
        /// the most recent validation of any bound field.
        /// </summary>
        public static bool enabledBtEnabled;
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            
            string str = value as string;
                if (str != null)
                {
                    str = str.Trim();
                }
            if (string.IsNullOrEmpty(str))
            {
                enabledBtEnabled = false;
                return new ValidationResult(false, "Необходимо указать путь.");
            }
                


                // A directory path fails here because File.Exists is false for folders.
                if (File.Exists(str))
                {
                    enabledBtEnabled = true;
                    return new ValidationResult(true, null);
                }
                else
                {
                    enabledBtEnabled = false;
                    return new ValidationResult(false, "Данного пути не существует.");
                }
            
          
        }		
        
		

	}
}
