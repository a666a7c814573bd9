/*
 * Opens a SQLite database file once in the constructor and runs text queries on that single
 * connection until Dispose. If Open fails, the error is logged, the connection is disposed and the
 * exception is rethrown, so no half-opened wrapper is returned.
 */
using System;
using System.Data;
using System.Data.SQLite;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Tee;


namespace Ralsalia.Desktop.Shims
{
    public class SqliteWrapper : ISqliteWrapper
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(SqliteWrapper));
        private IDbConnection connection;

        public SqliteWrapper(string dbFilePath)
        {
            connection = new SQLiteConnection(BuildConnectionString(dbFilePath));
            try
            {
                connection.Open();
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Exception while opening db from '{0}', Error: {1}", dbFilePath, e);
                connection.Dispose();
                throw;
            }
         
        }

        /// <summary>
        /// Each call creates a command on the shared connection opened in the constructor, and the
        /// returned reader reads over that same connection.
        /// </summary>
        public IDataReader Query(String query)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = query;
                return command.ExecuteReader();
            }
        }

        public void Dispose()
        {
            connection.Dispose();
            connection = null;
        }

        /// <summary>
        /// Places dbFilePath directly after the |DataDirectory| token, which the SQLite provider
        /// expands, so the path is resolved relative to that directory.
        /// </summary>
        private static string BuildConnectionString(string dbFilePath)
        {
            return "Data Source=|DataDirectory|" + dbFilePath;
        }
    }
}
