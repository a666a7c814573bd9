/*
 * Wraps ADO.NET calls to SQL Server for tool code: it builds commands with a timeout, runs
 * non-queries with optional VarBinary parameters, runs scalar queries and adapter fills, and opens
 * connections. The ExecuteNonQuery overloads all lead into two core versions. These report failure
 * by returning false instead of throwing, except for exceptions that ExceptionUtils judges fatal.
 * The server-and-catalog overload opens its own connection with retries, runs the command, closes
 * the connection and turns a non-quiet failure into an ApplicationException. OpenSqlConnection
 * rewrites the connection string before opening, so it must be given a connection that is not yet
 * open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Ralsalia.Common.Exceptions;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Tools.Database
{
    public static class SqlUtils
    {
        /// <summary>
        /// Extension form that gives every command the 300-second SqlCommandTimeout instead of the
        /// SqlCommand default of 30 seconds.
        /// </summary>
        public static SqlCommand CreateSqlCommand(this SqlConnection connection, string commandText)
        {
            return new SqlCommand(commandText, connection) { CommandTimeout = SqlCommandTimeout };
        }

        /// <summary>
        /// Same as the extension form, but the caller chooses the timeout in seconds.
        /// </summary>
        public static SqlCommand CreateSqlCommand(SqlConnection connection, string commandText, int timeOut)
        {
            return new SqlCommand(commandText, connection) { CommandTimeout = timeOut };
        }

        /// <summary>
        /// Each blob entry becomes a VarBinary parameter named by its key, so the keys must match
        /// the parameter names used in commandText. Non-fatal errors are printed unless quiet is
        /// set, and the method then returns false.
        /// </summary>
        public static bool ExecuteNonQuery(SqlConnection connection, string commandText, bool quiet, IDictionary<string, byte[]> blobs)
        {
            using (SqlCommand command = CreateSqlCommand(connection, commandText))
            {
                try
                {
                    foreach (KeyValuePair<string, byte[]> blob in blobs)
                    {
                        command.Parameters.Add(blob.Key, SqlDbType.VarBinary).Value = blob.Value;
                    }
                    command.ExecuteNonQuery();
                    return true;
                }
                catch (Exception e)
                {
                    // Fatal exceptions are rethrown with their original stack. Every other
                    // exception becomes a false result.
                    if (ExceptionUtils.IsExceptionFatal(e))
                    {
                        throw;
                    }

                    if (!quiet)
                    {
                        Console.WriteLine("Exception SQL command [{0}]: ", commandText);
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                        Console.WriteLine();
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Same as the overload above, except that the command timeout is given by the caller
        /// instead of the 300-second default.
        /// </summary>
        public static bool ExecuteNonQuery(SqlConnection connection, string commandText, bool quiet, IDictionary<string, byte[]> blobs, int timeOut)
        {
            using (SqlCommand command = CreateSqlCommand(connection, commandText, timeOut))
            {
                try
                {
                    foreach (KeyValuePair<string, byte[]> blob in blobs)
                    {
                        command.Parameters.Add(blob.Key, SqlDbType.VarBinary).Value = blob.Value;
                    }
                    command.ExecuteNonQuery();
                    return true;
                }
                catch (Exception e)
                {
                    if (ExceptionUtils.IsExceptionFatal(e))
                    {
                        throw;
                    }

                    if (!quiet)
                    {
                        Console.WriteLine("Exception SQL command [{0}]: ", commandText);
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                        Console.WriteLine();
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// An empty dictionary means no parameters are added, so commandText must not reference
        /// any.
        /// </summary>
        public static bool ExecuteNonQuery(SqlConnection sqlConnection, string commandText, bool quiet)
        {
            return ExecuteNonQuery(sqlConnection, commandText, quiet, new Dictionary<string, byte[]>());
        }

        public static bool ExecuteNonQuery(SqlConnection sqlConnection, StringBuilder commandText, bool quiet)
        {
            return ExecuteNonQuery(sqlConnection, commandText.ToString(), quiet);
        }

        public static bool ExecuteNonQuery(SqlConnection sqlConnection, StringBuilder commandText, bool quiet, int timeOut)
        {
            return ExecuteNonQuery(sqlConnection, commandText.ToString(), quiet, timeOut);
        }

        public static bool ExecuteNonQuery(SqlConnection sqlConnection, string commandText, bool quiet, int timeOut)
        {
            return ExecuteNonQuery(sqlConnection, commandText, quiet, new Dictionary<string, byte[]>(), timeOut);
        }

        /// <summary>
        /// Returns nothing, so a failure is visible only as an exception when quiet is false. In
        /// quiet mode a failed command passes silently, while success is still printed to the
        /// console.
        /// </summary>
        public static void ExecuteNonQuery(string dbServer, string dbCatalog, string commandText, bool quiet)
        {
            string connectionString = ServerStorageSessionFactoryProvider.GetMsSqlServerConnectionString(dbServer, dbCatalog);
            if (!quiet)
            {
                Console.WriteLine("Server: " + dbServer);
                Console.WriteLine("Command path: " + commandText);
                Console.WriteLine("Catalog: " + dbCatalog);
                Console.WriteLine("Connection String: " + connectionString);
            }

            // Starts as null so the finally block can skip Close when the SqlConnection
            // constructor or connection-string lookup throws.
            SqlConnection sqlConnection = null;
            bool isScriptSucceeded = false;
            try
            {
                sqlConnection = new SqlConnection(connectionString);
                ExportDbUtils.OpenConnectionWithRetries(sqlConnection);
                isScriptSucceeded = ExecuteNonQuery(sqlConnection, commandText, quiet);
            }
            finally
            {
                if (sqlConnection != null)
                {
                    try
                    {
                        sqlConnection.Close();
                    }
                    catch (Exception e)
                    {
                        // A failure while closing counts as a failed command even if the command
                        // itself ran.
                        isScriptSucceeded = false;
                        if (ExceptionUtils.IsExceptionFatal(e))
                        {
                            throw;
                        }
                    }
                }
                if (isScriptSucceeded)
                {
                    Console.WriteLine("Command script run successfully");
                }
                else if (!quiet)
                {
                    // Throwing from finally replaces any exception already propagating from the
                    // try block, for example one from OpenConnectionWithRetries.
                    throw new ApplicationException("Command script failed");
                }
            }
        }

        /// <summary>
        /// Only SqlException is caught, and it yields null. Null also comes back when the query
        /// returns no rows, so callers cannot tell the two cases apart. A database NULL comes back
        /// as DBNull.Value instead.
        /// </summary>
        public static object ExecuteScalar(SqlConnection connection, string commandText)
        {
            using (SqlCommand command = CreateSqlCommand(connection, commandText))
            {
                try
                {
                    return command.ExecuteScalar();
                }
                catch (SqlException e)
                {
                    Console.WriteLine("Failed executing SQL command.\n {0}", e);
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns null on SqlException, so callers must check for null. Other exception types
        /// propagate to the caller.
        /// </summary>
        public static DataSet ExecuteDataSetQuery(this SqlDataAdapter sqlAdapter, bool quiet = false)
        {
            try
            {
                var set = new DataSet();
                sqlAdapter.Fill(set);
                return set;
            }
            catch (SqlException e)
            {
                if (!quiet)
                {
                    Console.WriteLine("Failed executing query.\n{0}", e);
                }
                return null;
            }
        }

        /// <summary>
        /// Opens server database connection.
        /// </summary>
        /// <param name="connection">Database's connection.</param>
        /// <remarks>
        /// If error occures, writes to the console and throws a relevant exception.
        /// </remarks>
        /// <exception cref="SqlException"></exception>
        public static void OpenSqlConnection(SqlConnection connection)
        {
            try
            {
                // The timeout has to be applied before opening, because the connection string is
                // read when the connection opens.
                SetConnectionTimeout(connection);
                ExportDbUtils.OpenConnectionWithRetries(connection);
            }
            catch (SqlException e)
            {
                Console.WriteLine("Failed connecting to DB: {0}", e);
                throw;
            }
            catch (Exception e)
            {
                Console.WriteLine("Unexpected exception: {0}", e);
                throw;
            }
        }

        /// <summary>
        /// Example: "Server=a;Database=b" becomes "Server=a;Database=b;Connection Timeout=15",
        /// while an empty string becomes just "Connection Timeout=15". A string ending in "; "
        /// keeps its trailing space, giving "...; Connection Timeout=15".
        /// </summary>
        private static void SetConnectionTimeout(IDbConnection connection)
        {
            string connectionString = connection.ConnectionString;
            if (!string.IsNullOrEmpty(connectionString) && !connectionString.TrimEnd().EndsWith(";"))
            {
                connectionString += ";";
            }
            connection.ConnectionString = connectionString + "Connection Timeout=15";
        }

        /// <summary>
        /// Default command timeout in seconds, used by the overloads that take no timeout.
        /// </summary>
        private const int SqlCommandTimeout = 300;        
    }
}
