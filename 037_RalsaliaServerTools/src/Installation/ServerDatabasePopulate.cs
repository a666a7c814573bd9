/*
 * Console tool that runs a SQL script file against a SQL Server catalog. Main builds a connection
 * string from the server and catalog arguments, opens the connection and hands it to
 * RunDBPopulate, which sends the whole file as one command text; the using block disposes the
 * connection on every return.
 */
using System;
using System.Data.SqlClient;
using System.IO;

using Ralsalia.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Tools.Database;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.Installation
{
    class ServerDatabasePopulate
    {
        public static int exitCodeSuccess = 0;
        public static int exitCodeFailure = 1;
        public static int exitCodeUsage = 2;

        /// <summary>
        /// Needs at least three arguments; any extra ones are ignored.
        /// </summary>
        public static int Main(string[] args)
        {
            //Check for correct # of args
            if (args.Length < 3)
            {
                PrintUsage();
                return exitCodeUsage;
            }

            string populateFile = args[0];
            string dbServer = args[1];
            string dbCatalog = args[2];

            string connectionString = ServerStorageSessionFactoryProvider.GetMsSqlServerConnectionString(dbServer, dbCatalog);
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                Console.WriteLine(connectionString);
                try
                {
                    SqlUtils.OpenSqlConnection(connection);
                }
                catch (Exception)
                {
                    // A failure to open the connection returns 1 without printing the exception.
                    return exitCodeFailure;
                }
                
                try
                {
                    // A false result from RunDBPopulate maps to 1; exceptions from reading or
                    // executing the script are printed and also give 1.
                    return RunDBPopulate(populateFile, connection) ? exitCodeSuccess : exitCodeFailure;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Unexpected exception: {0}", e);
                    return exitCodeFailure;
                }
            }
        }

        private static bool RunDBPopulate(string populateFile, SqlConnection connection)
        {
            Console.WriteLine("Populating DB");

            // A missing script file counts as failure, while an existing but empty file counts as
            // success with no database call.
            if (!File.Exists(populateFile))
            {
                Console.WriteLine("Populating DB failed.");
                return false;
            }

            using (StreamReader reader = File.OpenText(populateFile))
            {
                string populateFileText = reader.ReadToEnd();
                if (!string.IsNullOrEmpty(populateFileText))
                {
                    // The text is not split into batches here; the entire file goes to
                    // SqlUtils.ExecuteNonQuery in a single call.
                    return SqlUtils.ExecuteNonQuery(connection, populateFileText, false);
                }      
                return true;
            }

            
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} <populate-script> <db-server> <db-catalog>", typeof(ServerDatabasePopulate).Name);
        }

    }


}
