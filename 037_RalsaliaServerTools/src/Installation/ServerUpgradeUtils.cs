/*
 * Static helpers for database upgrade steps over an open SqlConnection. They read and set the
 * integer Version row of the ServerParam table, run lists of SQL commands that stop at the first
 * failure, and build an integrated-security connection string. Each database helper catches
 * exceptions, prints them and reports failure as false or InvalidVersion instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;

using Ralsalia.Server.Tools.Database;

namespace Ralsalia.Server.Tools.Installation
{
    public static class ServerUpgradeUtils
    {
        public const int Version20WithStorageUpgrade = 51;

        /// <summary>
        /// Only ever raises the version. Example: a stored 50 with versionToSet 51 writes 51, while
        /// a stored 51 or higher prints a skip and returns true. A failed read returns -1, which is
        /// below any non-negative target, so the write is attempted.
        /// </summary>
        public static bool SetVersionConditionally(SqlConnection connection, int versionToSet)
        {
            int currentVersion = GetVersion(connection);

            if ( currentVersion < versionToSet)
            {
                return SetVersion(connection, versionToSet);
            }

            Console.WriteLine("Server version is {0}, skipping set version to {1}", currentVersion, versionToSet);

            return true;
        }

        /// <summary>
        /// Sends one T-SQL batch that updates the Version row when it exists and inserts it
        /// otherwise; versionToSet is an int, so it is formatted into the text as a bare number.
        /// </summary>
        public static bool SetVersion(SqlConnection connection, int versionToSet)
        {

            WriteLine("Setting server version to {0}", versionToSet);

            try
            {
                 StringBuilder builder = new StringBuilder();

                 builder.AppendLine("IF (EXISTS (SELECT * FROM [ServerParam] WHERE [Key] = 'Version'))");
                 builder.AppendLine("begin");
                 builder.AppendLine("    UPDATE [ServerParam]");
                 builder.AppendFormat("  SET [Value] = {0} \n", versionToSet);
                 builder.AppendLine("  WHERE [Key] = 'Version'");
                 builder.AppendLine("end");
                 builder.AppendLine("else");
                 builder.AppendLine("begin");
                 builder.AppendLine("  INSERT INTO [ServerParam]");
                 builder.AppendFormat("  ([Key], [Value]) VALUES('Version', {0}) \n", versionToSet);
                 builder.AppendLine("end");

                return SqlUtils.ExecuteNonQuery(connection, builder, false);

            }
            catch (Exception exception)
            {
                WriteLine("Unhandled exception updating DB: {0}", exception);
                return false;
            }
        }

        public static int GetVersion(SqlConnection connection)
        {
            try
            {
                // A missing row gives null and maps to ZeroVersion; a non-numeric value or a
                // database error is printed and maps to InvalidVersion.
                object version = SqlUtils.ExecuteScalar(connection, "SELECT [Value] FROM [ServerParam] WHERE [Key] = 'Version'");
                if (version == null)
                {
                    return ZeroVersion;
                }

                return Int32.Parse(version.ToString());
            }
            catch (Exception exception)
            {
                WriteLine("Unhandled exception updating DB: {0}", exception);
                return InvalidVersion;
            }
        } 

        public static void WriteLine(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }


        /// <summary>
        /// Runs the commands in order, pairing command i with blobs[i]; a null entry runs that
        /// command without blob parameters. Execution stops at the first command that returns
        /// false. If blobs has fewer entries than there are commands, the index exception is caught
        /// and the method returns false. An empty command list returns true.
        /// </summary>
        public static bool PerformDbCommands(IEnumerable<string> commands, SqlConnection connection, params IDictionary<string, byte[]>[] blobs)
        {
            try
            {
                int i = 0;

                bool result = true;

                foreach (string command in commands)
                {
                    if (blobs[i] == null)
                    {
                        result &= SqlUtils.ExecuteNonQuery(connection, command, false);
                    }
                    else
                    {
                        result &= SqlUtils.ExecuteNonQuery(connection, command, false, blobs[i]);
                    }

                    if (!result)
                    {
                        WriteLine("DB command failed, skipping further commands");
                        WriteLine("SQL string: ", command);
                        WriteLine("{0}", command);
                        break;
                    }
                    i++;
                }

                return result;
            }
            catch (Exception exception)
            {
                WriteLine("Unhandled exception updating DB: {0}", exception);
                return false;
            }
        }


        /// <summary>
        /// The same stop-at-first-failure loop without blob parameters; because of the break, only
        /// the last command run can return false.
        /// </summary>
        public static bool PerformDbCommands(IEnumerable<string> commands, SqlConnection connection)
        {
            try
            {
                bool result = true;
                foreach (string command in commands)
                {
                    result &= SqlUtils.ExecuteNonQuery(connection, command, false);
                    if (!result)
                    {
                        WriteLine("DB command failed, skipping further commands");
                        WriteLine("SQL string: ", command);
                        WriteLine("{0}", command);
                        break;
                    }
                }

                return result;
            }
            catch (Exception exception)
            {
                WriteLine("Unhandled exception updating DB: {0}", exception);
                return false;
            }
        }

        /// <summary>
        /// Example: db1 with Cat gives Server=db1;Initial Catalog=Cat;Integrated Security=SSPI;. A
        /// null catalog drops the Initial Catalog part, while an empty catalog still adds Initial
        /// Catalog=; to the string.
        /// </summary>
        public static string GetMsSqlServerConnectionString(string databaseServer, string databaseCatalog)
        {
            string databaseCatalogSetup = (databaseCatalog != null) ? String.Format("Initial Catalog={0};", databaseCatalog) :
                                                                    String.Empty;

            string connection = String.Format("Server={0};{1}Integrated Security=SSPI;", databaseServer, databaseCatalogSetup);
            return connection;
        }

        public const int ExitCodeSuccess = 0;
        public const int ExitCodeFailure = 1;
        public const int ExitCodeUsage = 2;

        /// <summary>
        /// Returned by GetVersion: -1 for a read or parse failure, 0 when no Version row exists.
        /// </summary>
        public const int InvalidVersion = -1;
        public const int ZeroVersion = 0;
    }
}
