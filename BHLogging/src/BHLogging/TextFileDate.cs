/*
 * Appends timestamped messages to a text file whose name carries the date on which the object was
 * built. The path is computed once in the constructor and reused by every MakeRecord. As a result,
 * one instance keeps writing to the same file after midnight.
 */
using System;
using System.IO;

namespace Melnotro.Components
{
    public class TextFileDate : IBHLogging, IDisposable
    {
        private string pathName;
        private Exception error;
        private string name;

        /// <summary>
        /// directoryPath is joined directly, so it must end with a separator. For example,
        /// "C:\logs\" with prefix "app" and short date 05/03/2021 gives
        /// "C:\logs\app_05.03.2021.log". Without a prefix the name is only the date, with no
        /// extension. Only '/' is replaced. On an empty directory the error goes to LastError and
        /// pathName stays null, so MakeRecord then fails.
        /// </summary>
        public TextFileDate(string directoryPath, string prefix, string name)
        {
            this.name = name;

            try
            {
                if (string.IsNullOrEmpty(directoryPath))
                {
                    throw new Exception("Ошибка, не указана директория");
                }

                if (string.IsNullOrEmpty(prefix))
                {
                    pathName = directoryPath + System.DateTime.Today.ToShortDateString().Replace('/', '.');
                }
                else
                {
                    pathName = directoryPath + prefix + "_" + System.DateTime.Today.ToShortDateString().Replace('/', '.') + ".log";
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
        }

        #region Properties
        public Exception LastError { get { return error; } }
        public string Name { get { return name; } }

        #endregion

        #region Methods
        public bool MakeRecord(string message)
        {
            bool returnResult = false;

            try
            {
                //Если файла не существует
                if (!File.Exists(pathName))
                {
                    //Создаем
                    FileStream fs = File.Create(pathName);
                    fs.Flush();
                    fs.Close();
                }
                // Each record starts with a newline instead of ending with one, so a newly created
                // file begins with an empty line.
                File.AppendAllText(pathName, "\n" + System.DateTime.Now.ToString() + " " + message);
                error = null;
            }
            catch (Exception ex)
            {
                returnResult = true;
                error = ex;
            }

            return returnResult;
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
        }

        #endregion
    }
}
