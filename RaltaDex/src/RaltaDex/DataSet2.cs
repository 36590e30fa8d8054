/*
 * Builds a typed DataSet for .sign data in code. The constructor creates three tables and adds
 * them to the set, and each table defines its columns in its own constructor. The Add…Row helpers
 * fill those columns by position, so each helper's parameter order must follow its table's column
 * order. Only the Users table creates its own row type, UsersRow, which exposes SignGeneral as a
 * typed property.
 */
using System;
using System.Data;

namespace RaltaDex
{
    /// <summary>
    /// Данные файла .sign: подписавшие (Users), подписи файлов (Files), список файлов (ListFiles).
    /// </summary>
    public class DataSet2 : DataSet
    {
        public UsersDataTable Users { get; private set; }
        public FilesDataTable Files { get; private set; }
        public ListFilesDataTable ListFiles { get; private set; }

        public DataSet2()
        {
            DataSetName = "DataSet2";
            Users = new UsersDataTable();
            Files = new FilesDataTable();
            ListFiles = new ListFilesDataTable();
            // Tables are added in the order Users, Files, ListFiles, so Tables[0] to Tables[2]
            // follow that order. This constructor creates no relations between the tables.
            Tables.Add(Users);
            Tables.Add(Files);
            Tables.Add(ListFiles);
        }

        /// <summary>
        /// Adds one column per name, all of the given type, in argument order. That order is the
        /// positional order the Add…Row methods rely on. A duplicate name makes Columns.Add throw.
        /// </summary>
        private static void AddColumns(DataTable table, Type type, params string[] names)
        {
            foreach (string name in names)
            {
                table.Columns.Add(name, type);
            }
        }

        public class UsersDataTable : DataTable
        {
            public UsersDataTable() : base("Users")
            {
                // Seven string columns come first, then one bool column. CheckChangeCert is
                // therefore the eighth column (index 7), matching the last parameter of
                // AddUsersRow. Date values are stored as strings.
                AddColumns(this, typeof(string), "Number", "SerialNumber", "UserName", "Certificate", "DateTime", "DateTimeSign", "SignGeneral");
                AddColumns(this, typeof(bool), "CheckChangeCert");
            }

            public UsersRow AddUsersRow(string Number, string SerialNumber, string UserName, string Certificate,
                string DateTime, string DateTimeSign, string SignGeneral, bool CheckChangeCert)
            {
                // Rows.Add with an object array fills columns by position. The cast succeeds
                // because NewRowFromBuilder makes every row of this table a UsersRow.
                return (UsersRow)Rows.Add(Number, SerialNumber, UserName, Certificate, DateTime, DateTimeSign, SignGeneral, CheckChangeCert);
            }

            /// <summary>
            /// This override and NewRowFromBuilder together make the table create UsersRow instead
            /// of a plain DataRow.
            /// </summary>
            protected override Type GetRowType() { return typeof(UsersRow); }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new UsersRow(builder); }
        }

        public class UsersRow : DataRow
        {
            internal UsersRow(DataRowBuilder builder) : base(builder) { }

            public string SignGeneral
            {
                // Casts directly, so reading a DBNull value throws InvalidCastException.
                get { return (string)this["SignGeneral"]; }
                set { this["SignGeneral"] = value; }
            }
        }

        public class FilesDataTable : DataTable
        {
            public FilesDataTable() : base("Files")
            {
                AddColumns(this, typeof(string), "SerialNumber", "FileName", "SignName", "SignData");
            }

            public DataRow AddFilesRow(string SerialNumber, string FileName, string SignName, string SignData)
            {
                return Rows.Add(SerialNumber, FileName, SignName, SignData);
            }
        }

        public class ListFilesDataTable : DataTable
        {
            public ListFilesDataTable() : base("ListFiles")
            {
                AddColumns(this, typeof(string), "Number", "FileName");
                // ResultExistsFile holds a byte array, unlike the two string columns before it.
                AddColumns(this, typeof(byte[]), "ResultExistsFile");
            }

            public DataRow AddListFilesRow(string Number, string FileName, byte[] ResultExistsFile)
            {
                return Rows.Add(Number, FileName, ResultExistsFile);
            }
        }
    }
}
