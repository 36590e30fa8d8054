/*
 * Appends one timestamped line per message to a fixed text file, and can read the file back line
 * by line. InitializeStoreReader loads the whole file into a buffer and must be called before
 * ReadNextRecord, which walks that buffer by index.
 */
using System;
using System.IO;

namespace Melnotro.Components
{
    public class TextFileLogging : IBHLogging, IDisposable
    {
        private string path;
        protected string[] storeReaderBuf;
        protected int storeReaderIndex;
        protected string storageName;

        private Exception error;
        private string name;

        #region Construct
        /// <summary>
        /// On an empty path the error goes to LastError and neither path nor name is set, so every
        /// later MakeRecord fails.
        /// </summary>
        public TextFileLogging(string filePath, string name)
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

        public bool MakeRecord(string message)
        {
            bool ret = false;
            try
            {
                // AppendAllText creates the file when it is missing, and opens and closes it on
                // each call.
                File.AppendAllText(path, DateTime.Now.ToString() + " " + message + "\n");
                error = null;
            }
            catch (Exception ex)
            {
                ret = true;
                error = ex;
            }

            return ret;
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
        }

        #endregion

        #region Storage reader

        /// <summary>
        /// Resets the read position and returns the line count. When the file cannot be read it
        /// returns 0 and puts the exception in LastError.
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

        /// <summary>
        /// Splits the current line on '#' and drops empty pieces. There is no bounds check, so call
        /// it at most as many times as InitializeStoreReader reported. A line written by MakeRecord
        /// comes back as a single piece unless the message contains '#'.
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
