/*
 * A command-line tool that reads one device's Characteristics text from the MirageDB database on a
 * given SQL Server and writes it as UTF-16 bytes to a file through the NAS file system. Main
 * checks for exactly three arguments, opens the connection, calls ExtractCharacteristics and
 * writes the result. Exceptions inside the try are printed and return exit code 1; a wrong
 * argument count prints usage and returns 2.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Tools.ManTools;

namespace Ralsalia.Server.Tools.Database
{
    [DevTool("Database", "Extract device characteristics from EvteTo Mirage database")]
    public class ExtractDeviceCharacteristics
    {
        private const int ExitCodeSuccess = 0;
        private const int ExitCodeFailure = 1;
        private const int ExitCodeUsage = 2;

        private const string MirageDb = @"MirageDB";

        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                PrintUsage();
                return ExitCodeUsage;
            }

            var dbServer = args[0];
            // int.Parse runs before the try, so a non-numeric device ID throws out of Main instead
            // of returning ExitCodeFailure.
            var devId = int.Parse(args[1]);
            var output = args[2];

            // The connection always targets the MirageDB catalog on the named server.
            var msSqlServerConnectionString = ServerStorageSessionFactoryProvider.GetMsSqlServerConnectionString(dbServer, MirageDb);

            IFileSystem nasFs = new NasFileSystem(ToolsEntryPoint.ThreadPool);

            try
            {
                using (var sqlConnection = new SqlConnection(msSqlServerConnectionString))
                {
                    SqlUtils.OpenSqlConnection(sqlConnection);

                    var content = ExtractCharacteristics(sqlConnection, devId);

                    using (var stream = nasFs.CreateFile(new FileProperties { path = output }))
                    {
                        FileStreamHelper.Write(stream, content);
                        // The count printed is the byte length, which is twice the character count
                        // for UTF-16.
                        Console.WriteLine(@"{0} bytes written to {1}", content.Length, output);
                    }

                    return ExitCodeSuccess;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(@"Unexpected exception: {0}", ex);
                return ExitCodeFailure;
            }
        }

        /// <summary>
        /// Joins Container to ContainerObjects through ContainerObjectsId and returns the first
        /// row's Characteristics. deviceId is an int, so only digits are concatenated into the
        /// query. No matching row raises ArgumentException, which Main reports as failure.
        /// </summary>
        private static byte[] ExtractCharacteristics(SqlConnection connection, int deviceId)
        {
            using (var dataAdapter = new SqlDataAdapter())
            {
                dataAdapter.SelectCommand = SqlUtils.CreateSqlCommand(connection,
                    @"SELECT [ContainerObjects].[Characteristics] AS [Characteristics]
								FROM [Container], [ContainerObjects]
								WHERE [Container].[ID] = " + deviceId + @" AND [Container].[ContainerObjectsId] = [ContainerObjects].[ID]");

                var dataSet = SqlUtils.ExecuteDataSetQuery(dataAdapter, false);

                if (dataSet.Tables[0].Rows.Count == 0)
                {
                    throw new ArgumentException(@"Unknown device ID: " + deviceId);
                }

                var row = dataSet.Tables[0].Rows[0];
                // A DBNull column value makes this cast throw InvalidCastException.
                var characteristics = (String)row["Characteristics"];
                // The text is encoded as little-endian UTF-16 without a byte order mark; for
                // example, "ab" becomes 4 bytes.
                return Encoding.Unicode.GetBytes(characteristics);
            }
        }

        private static void PrintUsage()
        {
            Console.WriteLine(@"Usage: {0} <db-server> <device-id> <output>", typeof(ExtractDeviceCharacteristics).Name);
        }
    }
}
