/*
 * Loads an XML signature file into a DataSet the caller supplies, and writes those tables back to
 * the same file. ReadDataSign fills three tables from the first RaltaDex element: ListFiles with
 * the file names, Users with one row per signature, and Files with one row per signed file, tagged
 * with the signer's certificate serial number. GetDataSign then links Users and Files through that
 * serial number. Save rebuilds the XML from the tables, placing each Files row under the Users row
 * whose serial number matches. The DataSet must already contain these tables and columns, and a
 * failed read sets it to null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using ParserCertificate;
using Melnotro.Components;
using BHSettings;
using System.IO;

namespace EDSWorker
{
    public class EDSWorker
    {
        /// <summary>
        /// Filled in place by ReadDataSign. It becomes null after a failed read, so later calls on
        /// this instance see no data.
        /// </summary>
        DataSet dataSet;
        BHSettings.BHSettings settings;
        string fileEDS;

        /// <summary>
        /// Both loggers come from settings and are null-checked before every use.
        /// </summary>
        BHLogging loggerError;
        BHLogging loggerJob;

        public EDSWorker(DataSet dataSet, BHSettings.BHSettings settings, string fileEDS)
        {
            this.dataSet = dataSet;
            this.settings = settings;
            this.fileEDS = fileEDS;
            InitializeLogs();
        }

        private void InitializeLogs()
        {
            loggerError = settings.InitializationLogsError();
            loggerJob = settings.InitialisationLogsJob();
        }

        /// <summary>
        /// Decodes the Base64 certificate and returns its serial number as a hex string. Bad Base64
        /// or certificate bytes throw here, and ReadDataSign catches that as a read failure.
        /// </summary>
        private string GetSerialNumber(string certificate)
        {
            byte[] rawData = System.Convert.FromBase64String(certificate);
            X509Certificate2 cert = new X509Certificate2(rawData);
            return cert.GetSerialNumberString();
        }

        private string GetNameUser(string certificate)
        {
            byte[] rawData = System.Convert.FromBase64String(certificate);
            X509Certificate2 cert = new X509Certificate2(rawData);
            
            Dictionary<string, string> DN = ParserCertificate.ParserCertificate.ParseCertificateSubject(cert.Subject);

            // If the subject has no CN, TryGetValue overwrites this with null, so the method
            // returns null rather than an empty string.
            string NameUser = "";
            DN.TryGetValue("CN", out NameUser);
            return NameUser;
        }

        private void CreateRelations()
        {
            // Adding the relation also makes SerialNumber unique in Users. Two signatures from the
            // same certificate therefore make Add throw, and this happens outside any try block.
            DataRelation relation = new DataRelation("FK_Users_Files", dataSet.Tables["Users"].Columns["SerialNumber"], dataSet.Tables["Files"].Columns["SerialNumber"]);
            dataSet.Relations.Add(relation);
        }

        public DataSet GetDataSign(out string state)
        {
            // The read must come first. On failure it nulls dataSet, and the check below then
            // skips building the relation.
            state = ReadDataSign();
            if (dataSet != null){
                CreateRelations();
            }
            return dataSet;
        }

        public bool SaveData(out string error)
        {
            return Save(out error);
        }

        private string ReadDataSign()
        {
            string state = null;
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                // With a null resolver, external DTDs and entities in the file are not fetched.
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(fileEDS);
                XmlNodeList rootElements = xmlDocument.GetElementsByTagName("RaltaDex");

                // If there is no RaltaDex element, rootElements[0] is null, and the resulting
                // exception ends in the catch block as a damaged-file state.
                foreach (XmlNode node in rootElements[0].ChildNodes)
                {
                    if (node.Name == "Files")
                    {
                        // File numbers are strings starting at "1". Rows.Add fills columns by
                        // position, so ListFiles must have the number column first and the file
                        // name column second.
                        int i = 1;
                        foreach (XmlNode file in node.ChildNodes)
                        {
                            dataSet.Tables["ListFiles"].Rows.Add(i.ToString(), file.InnerText);
                            i++;
                        }
                    }

                    if (node.Name == "Signatures")
                    {
                        int i = 1;
                        foreach (XmlNode signature in node.ChildNodes)
                        {
                            DataRow row = dataSet.Tables["Users"].NewRow();
                            row["Certificate"] = signature["Certificate"].InnerText;
                            row["SerialNumber"] = GetSerialNumber(signature["Certificate"].InnerText);
                            row["UserName"] = GetNameUser(signature["Certificate"].InnerText);
                            // Чтение данных по файлам и подписанным файлам
                            int number = 0;
                            foreach (XmlNode fileSign in signature["Files"].ChildNodes)
                            {
                                DataRow rowFile = dataSet.Tables["Files"].NewRow();
                                rowFile["SerialNumber"] = GetSerialNumber(signature["Certificate"].InnerText);
                                rowFile["SignName"] = fileSign["SignName"].InnerText;
                                rowFile["SignData"] = fileSign["SignData"].InnerText;
                                rowFile["FileName"] = dataSet.Tables["ListFiles"].Rows[number]["FileName"];
                                dataSet.Tables["Files"].Rows.Add(rowFile);
                                number++;
                            }
                            // A missing child element makes the indexer return null, which throws
                            // and fails the read.
                            row["DateTimeSign"] = signature["DateTimeSign"].InnerText;
                            row["DateTime"] = signature["DateTime"].InnerText;
                            row["SignGeneral"] = signature["SignGeneral"].InnerText;
                            row["Number"] = i.ToString();
                            // The Users row is added after its Files rows. This order works
                            // because no relation exists yet during reading.
                            dataSet.Tables["Users"].Rows.Add(row);
                            i++;
                        }
                    }
                }
                // Marks all loaded rows Unchanged, so the caller can tell its own edits apart from
                // the file's contents.
                dataSet.AcceptChanges();
            }
            catch (Exception)
            {

                // Rows already added stay in the tables, but the reference is dropped, so callers
                // see only null. A null state means success.
                dataSet = null;            
                state = "Ошибка чтения файла " + fileEDS + ". Возможно файл поврежден.";
                if (loggerError != null)
                    loggerError.MakeRecord(state);
            }
            return state;
        }

        private bool Save(out string error)
        {
            error = null;
            bool OK = true;
            FileStream fileXml = null;
            try
            {
                // FileMode.Create truncates any existing file straight away. An exception partway
                // through leaves a partial file.
                fileXml = new FileStream(fileEDS, FileMode.Create);
                using (XmlWriter xmlw = XmlWriter.Create(fileXml))
                {
                    xmlw.WriteStartDocument();
                    // Записываем открывающийся тег корневого элемента
                    xmlw.WriteStartElement("RaltaDex");

                    // Записываем открывающийся тег чтения информации по файлам
                    xmlw.WriteStartElement("Files");
                    foreach (DataRow row in dataSet.Tables["ListFiles"].Rows)
                    {
                        xmlw.WriteElementString("File", row["FileName"].ToString());
                    }
                    xmlw.WriteEndElement();

                    // Записываем открывающийся тег чтения информации по подписям
                    xmlw.WriteStartElement("Signatures");
                    
                    // Each Users row scans the whole Files table, giving a cost of users times
                    // files. Signed files are written in Files-table order.
                    foreach (DataRow rowSign in dataSet.Tables["Users"].Rows)
                    {
                        // Записываем открывающийся тег чтения информации по подписи
                        xmlw.WriteStartElement("Signature");

                        // UserName, SerialNumber and Number are not written. They are rebuilt from
                        // the certificate and element order on the next read.
                        xmlw.WriteElementString("Certificate", rowSign["Certificate"].ToString());

                        // Записываем открывающийся тег чтения информации по подписиваемым файлам
                        xmlw.WriteStartElement("Files");
                        foreach (DataRow rowFile in dataSet.Tables["Files"].Rows)
                        {
                            // Serial numbers are compared as strings, matching the hex form
                            // GetSerialNumber produces.
                            if (rowFile["SerialNumber"].ToString() == rowSign["SerialNumber"].ToString())
                            {
                                // Записываем открывающийся тег чтения информации по подписиваемому файлу
                                xmlw.WriteStartElement("File");

                                xmlw.WriteElementString("SignName", rowFile["SignName"].ToString());
                                xmlw.WriteElementString("SignData", rowFile["SignData"].ToString());

                                // Записываем закрывающийся тег чтения информации по подписиваемому файлу
                                xmlw.WriteEndElement();
                            }
                        }
                        // Записываем закрывающийся тег чтения информации по подписиваемым файлам
                        xmlw.WriteEndElement();

                        xmlw.WriteElementString("DateTime", rowSign["DateTime"].ToString());
                        xmlw.WriteElementString("DateTimeSign", rowSign["DateTimeSign"].ToString());
                        xmlw.WriteElementString("SignGeneral", rowSign["SignGeneral"].ToString());

                        // Записываем закрывающийся тег чтения информации по подписи
                        xmlw.WriteEndElement();
                    }

                    // Записываем закрывающийся тег чтения информации по подписям
                    xmlw.WriteEndElement();

                    xmlw.Flush();
                    xmlw.Close();
                }
                // XmlWriter.Create over a Stream does not close that stream by default, so the
                // FileStream still has to be flushed and closed here.
                fileXml.Flush();
                fileXml.Close();
                if (loggerJob != null)
                    loggerJob.MakeRecord("Сохранение информации по процессу подписывания файлов в файл ЭЦП " + fileEDS + " прошло успешно");
            }
            catch (Exception ex)
            {
                // On failure the method returns false with the exception message. The error log
                // receives that raw message and the job log receives the summary.
                OK = false;
                error = ex.Message;                
                string message = "Ошибка сохранения информации по процессу подписывания файлов в файл ЭЦП " + fileEDS;
                if (loggerError != null)
                    loggerError.MakeRecord(error);
                if (loggerJob != null)
                    loggerJob.MakeRecord(message);
            }
            finally
            {
                // Releases the file if an exception happened before the earlier Close. Calling
                // Close a second time has no effect.
                if (fileXml != null)
                    fileXml.Close();
            }
            return OK;
        }
    }
}
