/*
 * Runs SQL against SQL Server using a connection string fixed at construction. Each call opens a
 * fresh connection and command and disposes both when it ends. All three entry points share one
 * shape: check the connection string, set the command type and timeout, open, execute, then log.
 * ExecuteScript reports failure by logging and returning false. Both GetFromDb overloads log the
 * SQL with the exception and rethrow it to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using log4net;

namespace Push.Director
{
    public class DbUtil
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly string connectionString;

        public DbUtil(string connectionString)
        {
            this.connectionString = connectionString;
        }

        #region Execute script
        public bool ExecuteScript(string sql, CommandType type = CommandType.Text, int timeOut = 30)
        {
            // A null or empty connection string is rejected before the try block, so this
            // exception reaches the caller instead of being turned into a false return.
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentNullException("connectionString");
            }

            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    using (var dbCommand = new SqlCommand(sql, connection))
                    {
                        dbCommand.CommandType = type;
                        dbCommand.CommandTimeout = timeOut;  // seconds

                        connection.Open();

                        dbCommand.ExecuteNonQuery();

                        // True means only that ExecuteNonQuery returned without throwing; the
                        // affected row count is discarded.
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(sql, e);
                // Any failure, including connection or timeout errors, is logged with the SQL text
                // as the message and then swallowed.
                return false;
            }
        } 
        #endregion

        #region Get actions
        public T GetFromDb<T>(string sql, CommandType type = CommandType.Text, int timeOut = 30)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentNullException("connectionString");
            }

            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    using (var dbCommand = new SqlCommand(sql, connection))
                    {
                        dbCommand.CommandType = type;
                        dbCommand.CommandTimeout = timeOut;  // seconds

                        connection.Open();

                        // ExecuteScalar yields the first column of the first row, or null when the
                        // query returns no rows.
                        var result = dbCommand.ExecuteScalar();
                        T returnVal = default(T);
                        // Both no row (null) and a SQL NULL (DBNull) leave default(T), e.g. 0 for
                        // int or null for string. The cast is a plain unbox or reference cast, so
                        // T must match the column's CLR type exactly: an int column read as long
                        // throws InvalidCastException, which is logged and rethrown.
                        if (result != null && result != DBNull.Value)
                        {
                            returnVal = (T)result;
                        }
                        connection.Close();

                        log.DebugFormat("{0}\nReturn Value={1}", sql, returnVal);

                        return returnVal;

                    }
                }
            }
            catch (Exception e)
            {
                log.Error(sql, e);
                throw;
            }
        }

        /// <summary>
        /// Maps each row through action. When action is null, each row adds a new T(), so the list
        /// length still equals the row count. Parameters are attached only when the array is
        /// non-null and non-empty.
        /// </summary>
        public List<T> GetFromDb<T>(string sql, Func<SqlDataReader, T> action, SqlParameter[] parameters = null, CommandType type = CommandType.Text, int timeOut = 30) where T : new()
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentNullException("connectionString");
            }

            List<T> items = new List<T>();
            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    using (var dbCommand = new SqlCommand(sql, connection))
                    {
                        dbCommand.CommandType = type;
                        dbCommand.CommandTimeout = timeOut;  // seconds 

                        if (parameters != null && parameters.Length > 0)
                        {
                            dbCommand.Parameters.AddRange(parameters);
                        }

                        connection.Open();

                        using (var reader = dbCommand.ExecuteReader())
                        {

                            while (reader.Read())
                            {
                                items.Add(action == null ? new T() : action(reader));
                            }
                        }
                        connection.Close();

                        // The row count is logged at Info level, whereas the scalar overload logs
                        // its value at Debug.
                        log.InfoFormat("{0}: Items returned={1}", sql, items.Count);

                        return items;
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(sql, e);
                throw;
            }
        } 
        #endregion
    }
}
