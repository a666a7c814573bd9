/*
 * Command-line lookup that takes a database server and a numeric base image ID. It reads that
 * row's BIID and major and minor version from the BaseImage table of the fixed MirageDB catalog
 * and prints the resulting ImageIdentifier. ResolveBiGuid runs the query and returns null after
 * printing a message when the row is missing or any exception occurs, so callers must expect null.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Tools.Database;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Tools.ManTools
{
    /// <summary>
    /// Resolves a GUID to its corresponding BI.
    /// </summary>
    [PublicTool]
    public class ResolveBi
    {
        private const int ExitCodeSuccess = 0;
        private const int ExitCodeFailure = 1;
        private const int ExitCodeUsage = 2;

        /// <summary>
        /// The catalog name is fixed; only the server comes from the command line.
        /// </summary>
        private const string MirageDb = "MirageDB";

        /// <summary>
        /// The main entry point of the tool.
        /// </summary>
        /// <param name="args">Program command line args.</param>
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                PrintUsage();
                return ExitCodeUsage;
            }

            string sqlDataSource = args[0];
            // The second argument must parse as an int; a non-numeric value throws here, before
            // any database access.
            int biGuid = int.Parse(args[1]);

            ImageIdentifier id = ResolveBiGuid(sqlDataSource, biGuid);
            // When resolution fails, id is null and the line prints with an empty value; the exit
            // code is 0 either way.
            Console.WriteLine("Resolved BI: {0}", id);
            return 0;
        }

        /// <summary>
        /// Resolves a GUID to its corresponding BI.
        /// </summary>
        /// <param name="dbServer">The database server machine.</param>
        /// <param name="biGuid">The GUID of the BI.</param>
        public static ImageIdentifier ResolveBiGuid(string dbServer, int biGuid)
        {
            string connString = ServerStorageSessionFactoryProvider.GetMsSqlServerConnectionString(dbServer, MirageDb);

            try
            {
                DataSet ds;

                using (SqlConnection connection = new SqlConnection(connString))
                {
                    SqlUtils.OpenSqlConnection(connection);

                    using (SqlDataAdapter dataAdapter = new SqlDataAdapter())
                    {
                        dataAdapter.SelectCommand = SqlUtils.CreateSqlCommand(connection,
                          string.Format("SELECT [BIID], [MajorVersion], [MinorVersion] " +
                                        "FROM [BaseImage] WHERE [ID] = {0}", biGuid));
                        ds = SqlUtils.ExecuteDataSetQuery(dataAdapter, false);

                        // An empty result set and a missing table are both treated as not found;
                        // if several rows match, only the first is used.
                        if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                        {
                            Console.WriteLine("Unable to resolve BI with ID {0}", biGuid);
                            return null;
                        }

                        DataRow resultRow = ds.Tables[0].Rows[0];
                        // The requested ID becomes the first part of the identifier and is paired
                        // with the row's BIID and version.
                        return new ImageIdentifier(biGuid, ToInt(resultRow["BIID"]),
                                                   new ImageVersion(ToInt(resultRow["MajorVersion"]),
                                                                    ToInt(resultRow["MinorVersion"])));
                    }
                }
            }
            catch (SqlException e)
            {
                // A SqlException from opening or querying is reported as a connection failure. All
                // other errors fall to the general handler, including unparsable column values
                // from ToInt.
                Console.WriteLine("Failed connecting to DB: {0}", e);
                return null;
            }
            catch (Exception e)
            {
                Console.WriteLine("Unexpected exception: {0}", e);
                return null;
            }
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} <db-server> <bi id>", typeof(ResolveBi).Name);
        }

        private static int ToInt(object o)
        {
            // Converts through the value's string form, so any column type whose text is an
            // integer works. A NULL column gives DBNull, whose empty text makes int.Parse throw,
            // and ResolveBiGuid reports that and returns null.
            return int.Parse(o.ToString());
        }
    }
}
