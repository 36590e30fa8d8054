/*
 * Builds reports on a certificate and on signature checks from a shared DataSet and shows them as
 * a UTF-8 text file in the temp folder. GenCertificate fills a Certificate table in that DataSet.
 * GetNewReportData_OperationCheckEDS copies that table, one Users row and that user's Files rows
 * into a new set. StartGenReportSign or StartGenReportCertificate then turns a set into text and
 * opens it with Process.Start. The Certificate table appears in the report data only if
 * GenCertificate has run before the data is taken.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace RaltaDex
{
    /// <summary>
    /// Отчёты о сертификате и о проверке подписей: текстовый файл, открываемый программой по умолчанию.
    /// </summary>
    public class MyReport
    {
        private MyOptions myOptions;
        private DataSet ds;

        /// <param name="myOptions">Настройки формы</param>
        /// <param name="ds">Данные: в него добавляется таблица Certificate, из него берутся результаты проверки</param>
        public MyReport(MyOptions myOptions, DataSet ds)
        {
            this.myOptions = myOptions;
            this.ds = ds;
        }

        /// <summary>
        /// Данные сертификата и состояние его проверки - в таблицу Certificate.
        /// </summary>
        public bool GenCertificate(byte[] cert, string state)
        {
            try
            {
                X509Certificate2 x509 = new X509Certificate2(cert);
                // Reuses an existing Certificate table or creates it. Clear removes the previous
                // rows, so the table holds only the six rows of the latest certificate.
                DataTable table = ds.Tables["Certificate"] ?? ds.Tables.Add("Certificate");
                table.Clear();
                // Columns are added only on first use. Adding a column by name alone gives a
                // string column, which StartReport prints.
                if (table.Columns.Count == 0)
                {
                    table.Columns.Add("Name");
                    table.Columns.Add("Value");
                }
                table.Rows.Add("Владелец", MyCertificateWork.GetNameUserCertificate(cert));
                table.Rows.Add("Серийный номер", x509.GetSerialNumberString());
                table.Rows.Add("Издатель", x509.Issuer);
                table.Rows.Add("Действителен с", x509.NotBefore.ToString());
                table.Rows.Add("Действителен по", x509.NotAfter.ToString());
                table.Rows.Add("Состояние", state);
                return true;
            }
            catch (Exception)
            {
                // Any exception, including bytes that X509Certificate2 cannot parse, is turned
                // into false.
                return false;
            }
        }

        /// <summary>
        /// Результаты проверки подписи владельца с номером row и его файлов.
        /// </summary>
        public DataSet GetNewReportData_OperationCheckEDS(int row)
        {
            DataSet report = new DataSet("Report");
            if (ds.Tables["Certificate"] != null)
            {
                report.Tables.Add(ds.Tables["Certificate"].Copy());
            }
            // row is used directly as an index into Users, so a value outside the table throws.
            DataRow user = ds.Tables["Users"].Rows[row];
            // Clone copies only the schema and ImportRow copies the row into it, so the report
            // holds its own rows, not the rows of ds.
            DataTable users = ds.Tables["Users"].Clone();
            users.ImportRow(user);
            report.Tables.Add(users);
            DataTable files = ds.Tables["Files"].Clone();
            // GetChildRows throws when ds has no relation named FK_Users_Files. Only the Files
            // rows linked to this user are copied.
            foreach (DataRow file in user.GetChildRows("FK_Users_Files"))
            {
                files.ImportRow(file);
            }
            report.Tables.Add(files);
            return report;
        }

        public void StartGenReportSign(DataSet dataSet)
        {
            StartReport(dataSet, "Отчет о проверке ЭЦП файла " + myOptions.pathFileEDS);
        }

        public void StartGenReportCertificate(DataSet dataSet)
        {
            StartReport(dataSet, "Отчет о проверке сертификата " + myOptions.PathForCheckCertificate);
        }

        private static void StartReport(DataSet dataSet, string title)
        {
            StringBuilder text = new StringBuilder(title).AppendLine().AppendLine(DateTime.Now.ToString());
            foreach (DataTable table in dataSet.Tables)
            {
                text.AppendLine().AppendLine(table.TableName);
                foreach (DataRow row in table.Rows)
                {
                    foreach (DataColumn column in table.Columns)
                    {
                        // Only string columns are printed, so bool or byte[] columns are left out
                        // of the text.
                        if (column.DataType == typeof(string))
                        {
                            text.Append(column.ColumnName).Append(": ").AppendLine(row[column].ToString());
                        }
                    }
                    text.AppendLine();
                }
            }
            // The name carries the time to the second. Two reports made in the same second use the
            // same path, and the second write replaces the first.
            string path = Path.Combine(Path.GetTempPath(), "RaltaDex_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
            File.WriteAllText(path, text.ToString(), Encoding.UTF8);
            // Starting a file path opens it with the program associated with .txt files.
            Process.Start(path);
        }
    }
}
