/*
 * Writes the default custom validation configuration into CommonServerConfiguration. Main opens a
 * connection to the given server and catalog and passes it to InsertParamToDb. That method runs an
 * update-or-insert of the customValidationConfig row inside a transaction. Exit code 2 means a
 * wrong argument count, 1 means a connection or command failure, and 0 means success.
 */
using System;
using System.Data.SqlClient;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Tools.Database;

namespace Ralsalia.Server.Tools.Installation
{
    static class SetDefaultConfigValidations
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                PrintUsage();
                return 2;
            }
            var dbServer = args[0];
            var dbCatalog = args[1];

            var connectionString = ServerStorageSessionFactoryProvider.GetMsSqlServerConnectionString(dbServer, dbCatalog);

            using (var sqlConnection = new SqlConnection(connectionString))
            {
                try
                {
                    SqlUtils.OpenSqlConnection(sqlConnection);
                }
                catch (Exception)
                {
                    // A connection failure returns 1 without printing anything.
                    return 1;
                }

                try
                {

                    return InsertParamToDb(sqlConnection);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Unexpected exception: {0}", ex);
                    return 1;
                }
            }
        }

        private static int InsertParamToDb(SqlConnection sqlConnection)
        {

            // Updates Value when a row named customValidationConfig exists, otherwise inserts one.
            // A null default becomes an empty string, and single quotes are doubled so the text
            // stays one SQL literal: it's becomes it''s.
            var sqlCmd = new[]
            {
                "BEGIN TRANSACTION",
                string.Format("IF EXISTS (SELECT {2} FROM {3} WHERE {2} = '{0}' )" +
                              "UPDATE {3} SET Value = '{1}' WHERE {2} = '{0}' " +
                              "ELSE INSERT INTO {3}({2}, Value) VALUES ('{0}', '{1}') ",
                    "customValidationConfig",
                    (CustomRegulator.DefaultConfig ?? "").Replace("'", "''"),
                    "Name",
                    "CommonServerConfiguration"),
                "COMMIT"
            };

            try
            {
                return (ServerUpgradeUtils.PerformDbCommands(sqlCmd, sqlConnection) ? 0 : 1);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unexpected exception when inserting volume to DB: {0}", ex);
                return 1;
            }
        }

        private static void PrintUsage()
        {
            Console.WriteLine("The tool adds the default validations configuration.");
            Console.WriteLine("Usage: {0} <db-server> <db-catalog>", typeof(SetDefaultConfigValidations).Name);
        }
    }
}
