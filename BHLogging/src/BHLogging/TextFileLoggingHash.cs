/*
 * Appends hash-chained lines to one fixed text file. Each line ends with a hash of its own
 * timestamped text joined with the hash from the previous line, so editing or deleting a line
 * changes every hash that should follow. It also offers the same line-by-line reader as
 * TextFileLogging. Errors are caught, returned as true and kept in LastError.
 */
using System;
using System.Text;
using System.IO;

namespace Melnotro.Components
{
    public class TextFileLoggingHash : IBHLogging, IDisposable
    {
        private string path;
        protected string[] storeReaderBuf;
        protected int storeReaderIndex;
        protected string storageName;

        private Exception error;
        private string name;
        private string hashMark = " ||HASH: ";

        #region Construct
        /// <summary>
        /// Creates an empty file when none exists, so the first MakeRecord finds no previous hash.
        /// On an empty path the error is stored and path and name stay null.
        /// </summary>
        public TextFileLoggingHash(string filePath, string name, string divider)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new Exception("Ошибка, необходимо указать путь к файлу");
                }
                path = filePath;
                storageName = filePath;
                this.name = name;

                if (!File.Exists(filePath))
                {
                    FileStream fs = new FileStream(filePath, FileMode.Create);
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
        }
        #endregion

        #region Props

        public Exception LastError
        {
            get { return error; }
        }

        public string Name { get { return name; } }

        #endregion

        #region Methods

        /// <summary>
        /// Unlike TextFileDateHash, the hash covers both timestamp and message. For example, a
        /// first record "T1 m1" with no previous hash gives H1 = hash of "T1 m1". The next record
        /// gives H2 = hash of "T2 m2" followed by H1.
        /// </summary>
        public bool MakeRecord(string message)
        {
            bool ret = false;
            try
            {
                string firstPartString = DateTime.Now + " " + message;

                // Must be read before appending, because the new line itself becomes the last
                // line.
                string lastHash = ReadLastHashString();
                string text = firstPartString + hashMark + WorkHash(firstPartString + lastHash) + "\n";
                File.AppendAllText(path, text);
                error = null;
            }
            catch (Exception ex)
            {
                ret = true;
                error = ex;
            }

            return ret;
        }

        /// <summary>
        /// Returns null when the file is missing or empty, or when its last line has no marker.
        /// LastIndexOf takes the final marker, so a message containing the marker text still yields
        /// the real hash.
        /// </summary>
        private string ReadLastHashString()
        {
            string returnString = null;

            if (File.Exists(path))
            {
                string[] fileLines = File.ReadAllLines(path);

                if (fileLines.Length == 0)
                {
                    return null;
                }

                string lastLine = fileLines[fileLines.Length - 1];
                if (lastLine != null)
                {
                    int posStart = lastLine.LastIndexOf(hashMark);

                    if (posStart == -1)
                    {
                        return null;
                    }

                    returnString = lastLine.Substring(posStart + hashMark.Length);
                }
            }



            return returnString;
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
        }

        #endregion

        #region Storage reader

        /// <summary>
        /// Same contract as TextFileLogging: resets the index, loads all lines, and returns their
        /// count, or 0 with LastError set.
        /// </summary>
        public uint InitializeStoreReader()
        {
            storeReaderIndex = 0;
            try
            {
                storeReaderBuf = File.ReadAllLines(storageName);
            }
            catch (Exception ex)
            {
                storeReaderBuf = null;
                error = ex;
            }
            if (storeReaderBuf != null) return (uint)storeReaderBuf.Length;
            return 0;
        }

        public static byte[] StrToByteArray(string str)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            return encoding.GetBytes(str);
        }

        /// <summary>
        /// The UTF-8 bytes go to SOLVIZAHash through Add, then Done, and only then is HashString
        /// read.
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
        /// Splits the current buffered line on '#' with no bounds check. InitializeStoreReader must
        /// come first, and the number of calls must stay below its result. Hash lines come back
        /// whole unless their text contains '#'.
        /// </summary>
        public string[] ReadNextRecord()
        {
            string[] ret = storeReaderBuf[storeReaderIndex].Split("#".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            storeReaderIndex++;
            return ret;
        }

        #endregion
    }
}
