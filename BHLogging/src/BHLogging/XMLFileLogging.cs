/*
 * Keeps log messages in an XML file as Table elements under a Logs root, and reads them back row
 * by row. The constructor makes sure the file exists and loads it once into a DataSet, which
 * ReadNextRecord walks. MakeRecord instead reloads, extends and saves the file on every call.
 * Records written after construction therefore do not appear in the reader of the same instance.
 */
using System;
using System.Xml;
using System.Data;
using System.IO;


namespace Melnotro.Components
{
    public class XMLFileLogging : IBHLogging, IDisposable
    {
        #region Construct
        private XmlWriter output;
        private string filePath;
        private XmlDocument xmlDoc;
        private DataSet ds;
        private int currentPointer;
        private string name;
        private Exception error;

        /// <summary>
        /// Validation and file setup are separate try blocks. Setup still runs after an empty path
        /// is reported, and a setup failure replaces the stored error.
        /// </summary>
        public XMLFileLogging(string filePath, string name)
        {
            this.filePath = filePath;
            this.name = name;

            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new Exception("Ошибка, необходимо указать путь к файлу");
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            //Создаем XML файл с пустым содержимым
            try
            {
                FileInfo fi = new FileInfo(filePath);
                // A missing file is written as an empty Logs element, so both XmlDocument.Load and
                // DataSet.ReadXml find a root to read.
                if (!fi.Exists)
                {
                    using (output = XmlWriter.Create(filePath))
                    {
                        output.WriteStartDocument();
                        output.WriteStartElement("Logs");
                        output.WriteEndElement();
                        output.WriteEndDocument();
                        output.Flush();
                        output.Close();
                    }
                }

                #region Инициализируем подсистему считывания
                ds = new DataSet("XMLLogs");
                // ReadXml infers a table from the repeated Table elements, with their child
                // elements as columns. When the root is empty no table is inferred, and
                // ReadNextRecord returns null at once.
                ds.ReadXml(filePath);
                currentPointer = 0;
                #endregion
            }
            catch (Exception ex)
            {
                error = ex;
            }
        }

        #endregion

        #region Props

        public Exception LastError { get { return error; } }

        public string Name { get { return name; } }
        #endregion

        #region Methods

        /// <summary>
        /// Loads the whole document, appends one Table element with MessageName and TimeName
        /// children to the root, and saves it back. Returns false on success and true on failure.
        /// </summary>
        public bool MakeRecord(string messageName)
        {
            bool ret = false;
            try
            {
                xmlDoc = new XmlDocument();
                // With no resolver, external references in the file are not fetched while loading.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(filePath);

                DateTime dt = DateTime.Now;

                XmlElement xr = xmlDoc.CreateElement("Table");
                XmlNode xn = xmlDoc.DocumentElement;
                XmlNode messageNode = xmlDoc.CreateElement("MessageName");
                XmlNode timeNode = xmlDoc.CreateElement("TimeName");

                messageNode.InnerText = messageName;
                // TimeName holds local time as DateTime.ToString text, so the reader gets it back
                // as a string.
                timeNode.InnerText = dt.ToString();

                xr.AppendChild(messageNode);
                xr.AppendChild(timeNode);

                xn.AppendChild(xr);

                xmlDoc.Save(filePath);

                error = null;
            }
            catch (Exception ex)
            {
                error = ex;
                ret = true;
            }
            return ret;
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {

        }

        #endregion

        #region Чтение журнала

        /// <summary>
        /// Returns the MessageName and TimeName of the next row. It returns null when no table
        /// exists or every row has been read. Any failure, such as ds being null after a failed
        /// constructor, is wrapped in a new exception whose inner exception holds the cause.
        /// </summary>
        public string[] ReadNextRecord()
        {
            try
            {
                if (ds.Tables.Count == 0 || currentPointer == ds.Tables[0].Rows.Count)
                {
                    return null;
                }

                // запись MakeRecord: MessageName, TimeName
                string[] returnNote = new string[2];
                // Indexes 0 and 1 rely on the column order inferred from the order in which
                // MakeRecord writes the elements: message first, time second.
                returnNote[0] = ds.Tables[0].Rows[currentPointer].ItemArray[0].ToString();
                returnNote[1] = (string)ds.Tables[0].Rows[currentPointer].ItemArray[1];
                currentPointer++;

                return returnNote;
            }
            catch (Exception ex)
            {
                throw new Exception("Не выполнена инициализация подсистемы считывания журнала", ex);
            }
        }

        #endregion
    }
}
