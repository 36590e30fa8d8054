/*
 * Writes each log message as one row of a Logs table, through an ADO.NET provider chosen by its
 * invariant name. Every MakeRecord call gets a fresh connection from the provider factory, opens
 * it, inserts the row with parameters, and closes it again. The latest connection stays in a field
 * so that Dispose and the finalizer can close it. Failures are not thrown: MakeRecord returns true
 * and keeps the exception in LastError, and a successful call clears it.
 */
using System;
using System.Data.Common;

namespace Melnotro.Components
{
    public class DbLogging : IBHLogging, IDisposable
    {
        private string providerName;
        private string strConnection;
        /// <summary>
        /// Connection of the latest MakeRecord call; null until the first call.
        /// </summary>
        private DbConnection cn;
        private Exception error;
        private string name;

        #region Construct
        public DbLogging(string provName, string strCon, string name)
        {
            this.name = name;
            providerName = provName;
            strConnection = strCon;
        }
        #endregion

        #region Props
        public Exception LastError { get { return error; } }

        public string Name { get { return name; } }
        #endregion

        #region Methods
        /// <summary>
        /// Returns false on success and true on any failure. LevelName is stored as NULL on every
        /// call. TimeName is the local time rendered as text by DateTime.ToString, not as a date
        /// value.
        /// </summary>
        public bool MakeRecord(string messageName)
        {
            bool ret = false;
            try
            {
                string str = "INSERT INTO Logs(MessageName,LevelName,TimeName) VALUES (@MessageName,@LevelName,@TimeName)";
                DbProviderFactory factory = DbProviderFactories.GetFactory(providerName);
                cn = factory.CreateConnection();
                cn.ConnectionString = strConnection;

                cn.Open();
                DbParameter par1 = factory.CreateParameter();
                par1.ParameterName = "@MessageName";
                par1.Value = messageName;

                DbParameter par2 = factory.CreateParameter();
                par2.ParameterName = "@LevelName";
                par2.Value = DBNull.Value;

                DbParameter par3 = factory.CreateParameter();
                par3.ParameterName = "@TimeName";
                par3.Value = DateTime.Now.ToString();

                using (DbCommand cmd = factory.CreateCommand())
                {
                    cmd.Parameters.Add(par1);
                    cmd.Parameters.Add(par2);
                    cmd.Parameters.Add(par3);
                    cmd.CommandText = str;
                    cmd.Connection = cn;
                    cmd.ExecuteNonQuery();
                }
                cn.Close();


                error = null;
            }
            catch (Exception ex)
            {
                ret = true;
                error = ex;

            }
            finally
            {
                // Runs on both paths, so the connection is closed even when the insert throws.
                // Closing a DbConnection that is already closed is allowed.
                if (cn != null)
                {
                    cn.Close();
                }
            }

            return ret;
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Closes the latest connection. Any exception, including the one raised when no connection
        /// was ever created, is kept in LastError instead of being thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                cn.Close();
            }
            catch (Exception ex)
            {
                error = ex;
            }
        }

        ~DbLogging()
        {
            try
            {
                cn.Close();
            }
            catch (Exception ex)
            {
                error = ex;
            }
        }


        #endregion
    }
}
