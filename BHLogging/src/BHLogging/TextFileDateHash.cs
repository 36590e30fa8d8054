/*
 * Writes a hash-chained daily log. Each line carries a hash of its message joined with the hash at
 * the end of the previous line, so changing or removing a line breaks the chain after it. The file
 * name carries the construction date in year-month-day form. When that day's file does not exist
 * yet, MakeRecord searches the directory for earlier dated log files, sorts them, and continues
 * the chain from the last hash in the newest one. Errors are caught, returned as true and kept in
 * LastError.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Melnotro.Components
{
    public class TextFileDateHash : IBHLogging, IDisposable
    {
        /// <summary>
        /// Only the length of this text, ten characters, is used. It sets the width of the date
        /// part that CheckExistsLogWithDate cuts out of a file name.
        /// </summary>
        private const string examplePrefixNameOfFile = "12.10.2010";
        private string pathName;
        private Exception error;
        private string directoryPath;
        private string name;
        private string prefix;
        /// <summary>
        /// Separator between a record and its hash. ReadLastHashString takes everything after it on
        /// the last line as the previous hash.
        /// </summary>
        private string hashMark = " ||HASH: ";

        #region Construct

        public TextFileDateHash(string directoryPath, string prefix, string name)
        {
            this.directoryPath = directoryPath;
            this.name = name;
            this.prefix = prefix;

            try
            {
                if (string.IsNullOrEmpty(directoryPath))
                {
                    throw new Exception("Ошибка, не указана директория");
                }

                System.DateTime today = System.DateTime.Today;

                // The sortable pattern renders the date as yyyy-MM-ddTHH:mm:ss. Cutting at the T
                // keeps only the date, for example 2021-03-05. This form sorts as text in date
                // order, which GetSortFileWithDate relies on.
                System.Globalization.CultureInfo cult = System.Globalization.CultureInfo.CreateSpecificCulture("ru-RU");
                string patternDate = cult.DateTimeFormat.SortableDateTimePattern;
                String dateText = today.ToString(patternDate);
                dateText = dateText.Substring(0, dateText.IndexOf("T"));


                // Same layout as TextFileDate: directoryPath must end with a separator, and
                // without a prefix the name has no extension.
                if (string.IsNullOrEmpty(prefix))
                {
                    pathName = directoryPath + dateText;
                }
                else
                {
                    pathName = directoryPath + prefix + "_" + dateText + ".log";
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
        }

        #endregion

        #region Props

        public string Name { get { return name; } }

        public Exception LastError { get { return error; } }

        #endregion

        #region Methods

        public bool MakeRecord(string message)
        {
            bool returnResult = false;
            string lastHashNote;
            string newHash;
            string[] fileList;
            string lastFile = null;
            System.DateTime dateT = System.DateTime.Now;
            string strtime = dateT.ToString();

            try
            {
                if (!File.Exists(pathName))
                {
                    //Если файла не существует
                    //Ищем файлы и проверяем, есть ли в нем последнее значение
                    fileList = GetFiles(directoryPath);
                    // The directory is listed before today's file is created, so today's file is
                    // not among the candidates used to continue the chain.
                    FileStream fs = File.Create(pathName);
                    fs.Flush();
                    fs.Close();
                    string[] filesSortNamesWithDate = GetSortFileWithDate(fileList);

                    // With no earlier dated file, this block is skipped. The code below then reads
                    // today's empty file, gets null, and hashes the message alone, which starts a
                    // new chain.
                    if (filesSortNamesWithDate.Length != 0)
                    {
                        lastFile = LastFileOfSortedList(filesSortNamesWithDate);

                        lastHashNote = ReadLastHashString(lastFile);
                        //Формирование нового сообщения
                        string newMessage = message + lastHashNote;

                        newHash = WorkHash(newMessage);

                        // This first line of a day has one more space before the marker than the
                        // lines written below. Only the text after the marker is read back, so the
                        // chain is unaffected.
                        File.AppendAllText(pathName, strtime + " " + message + " " + hashMark + newHash + "\n");
                        return returnResult;
                    }
                }
                // Normal path: the chain continues from the last line of today's file. The hash
                // covers the message and the previous hash but not the timestamp. For example,
                // previous hash H and message "start" hash the text "startH".
                lastHashNote = ReadLastHashString(pathName);
                newHash = WorkHash(message + lastHashNote);
                File.AppendAllText(pathName, strtime + " " + message + hashMark + newHash + "\n");
                error = null;
            }
            catch (Exception ex)
            {
                returnResult = true;
                error = ex;
            }

            return returnResult;
        }

        public static byte[] StrToByteArray(string str)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            return encoding.GetBytes(str);
        }

        /// <summary>
        /// Returns null for an empty file or for a last line without the marker. The first
        /// occurrence of the marker on that line is used.
        /// </summary>
        private string ReadLastHashString(string pathLastFile)
        {
            string[] fileAllLines = File.ReadAllLines(pathLastFile);
            int sizeBuf = fileAllLines.Length;

            if (sizeBuf == 0)
            {
                return null;
            }

            int indexStart = fileAllLines[sizeBuf - 1].IndexOf(hashMark);

            if (indexStart == -1)
            {
                return null;
            }

            return fileAllLines[sizeBuf - 1].Substring(indexStart + hashMark.Length);
        }

        /// <summary>
        /// Callers pass a list sorted in ascending order, so the last entry is the newest dated
        /// file. MakeRecord checks that the list is not empty before calling.
        /// </summary>
        private string LastFileOfSortedList(string[] fileList)
        {
            string returnString = null;

            if (fileList != null)
            {
                returnString = fileList[fileList.Length - 1];
            }

            return returnString;
        }

        /// <summary>
        /// Takes the ten characters after the directory, and after prefix plus underscore when a
        /// prefix is set. The file is accepted if those characters parse as a date in the current
        /// culture. Names from Directory.GetFiles are expected to begin with directoryPath exactly.
        /// Names that are too short, or where Substring runs out of range, give false.
        /// </summary>
        private bool CheckExistsLogWithDate(string fileName)
        {
            try
            {
                if (fileName.Length >= examplePrefixNameOfFile.Length + directoryPath.Length)
                {
                    string pr = fileName.Substring(directoryPath.Length + (string.IsNullOrEmpty(prefix) ? 0 : prefix.Length + 1), 10);
                    System.DateTime dTime;
                    if (DateTime.TryParse(pr, out dTime))
                    {
                        return true;
                    }

                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #region Work with Date

        /// <summary>
        /// Keeps only date-named files and sorts them as strings. With the year-month-day form,
        /// that order is chronological.
        /// </summary>
        private string[] GetSortFileWithDate(string[] files)
        {
            List<string> returnSortList = new List<string>();

            foreach(string pr in files)
            {
                if (CheckExistsLogWithDate(pr))
                {
                    returnSortList.Add(pr);
                }
            }
            returnSortList.Sort();

            return returnSortList.ToArray();
        }

        #endregion

        /// <summary>
        /// Feeds the UTF-8 bytes of the text to SOLVIZAHash, calling Add and then Done before
        /// reading HashString.
        /// </summary>
        private string WorkHash(string str)
        {
            string strHash = null;




            byte[] data = StrToByteArray(str);

            using (Melnotro.Cryptography.SOLVIZAHash ph = new Cryptography.SOLVIZAHash(null))
            {
                ph.Add(data);
                ph.Done();
                strHash = ph.HashString;
            }
            return strHash;
        }

        /// <summary>
        /// Returns the full paths of all files in the directory given to the constructor.
        /// </summary>
        private string[] GetFiles(string filePath)
        {
            string[] items;
            items = Directory.GetFiles(directoryPath);

            return items;
        }

        #endregion


        #region IDisposable

        public void Dispose()
        {
        }

        #endregion

    }
}
