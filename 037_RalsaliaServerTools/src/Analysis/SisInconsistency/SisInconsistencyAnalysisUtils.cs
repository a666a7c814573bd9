using System.Data.SqlClient;
using System.IO;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Server.Tools.Database;
using Ralsalia.Server.Tools.Installation;

namespace Ralsalia.Server.Tools.Analysis.SisInconsistency
{
    /// <summary>
    /// Writes the events the SIS inconsistency and integrity analyzers find: one CSV row each, or
    /// one row each of the [SisInconsistency] table of a catalog on the tools' database server.
    /// </summary>
    internal static class SisInconsistencyAnalysisUtils
    {
        private const string CreateTable =
            "IF OBJECT_ID(N'[SisInconsistency]') IS NULL CREATE TABLE [SisInconsistency] (" +
            "[Time] [datetime] NOT NULL, [Cvd] [bigint] NOT NULL, [Size] [bigint] NOT NULL, [DataSig] [nvarchar](100) NULL, " +
            "[MetaSig] [nvarchar](100) NULL, [Path] [nvarchar](max) NULL, [CorruptionType] [nvarchar](250) NULL, " +
            "[CorruptionArea] [nvarchar](250) NULL, [Source] [nvarchar](max) NULL, [Server] [nvarchar](250) NULL, " +
            "[Volume] [nvarchar](max) NULL, [Line] [nvarchar](max) NULL)";

        private const string Insert =
            "INSERT INTO [SisInconsistency] ([Time], [Cvd], [Size], [DataSig], [MetaSig], [Path], [CorruptionType], [CorruptionArea], [Source], [Server], [Volume], [Line]) " +
            "VALUES (@time, @cvd, @size, @dataSig, @metaSig, @path, @corruptionType, @corruptionArea, @source, @server, @volume, @line)";

        /// <summary>
        /// Opens the catalog on the tools' database server and makes sure the table is there.
        /// </summary>
        public static SqlConnection CreateSqlConnection(string catalog)
        {
            var connection = new SqlConnection(ServerUpgradeUtils.GetMsSqlServerConnectionString(ToolsCommonUtils.GetToolsDbName(), catalog));
            SqlUtils.OpenSqlConnection(connection);
            SqlUtils.ExecuteNonQuery(connection, CreateTable, false);
            return connection;
        }

        public static void WriteCsvHeader(TextWriter writer)
        {
            writer.WriteLine("Time,Cvd,Size,DataSig,MetaSig,Path,CorruptionType,CorruptionArea,Source,Server,Volume");
        }

        /// <summary>
        /// Commas in the text fields become semicolons so that each stays one column.
        /// </summary>
        public static void WriteToCsv(TextWriter writer, LogEvent logEvent)
        {
            writer.WriteLine(string.Join(",", logEvent.time.ToString("yyyy-MM-dd HH:mm:ss"), logEvent.cvd, logEvent.size,
                logEvent.dataSig, logEvent.metaSig, Field(logEvent.path), Field(logEvent.corruptionType), Field(logEvent.corruptionArea),
                Field(logEvent.source), Field(logEvent.server), Field(logEvent.volume)));
        }

        public static void WriteToDb(SqlConnection connection, LogEvent logEvent)
        {
            using (SqlCommand command = SqlUtils.CreateSqlCommand(connection, Insert))
            {
                command.Parameters.AddWithValue("@time", logEvent.time);
                command.Parameters.AddWithValue("@cvd", logEvent.cvd);
                command.Parameters.AddWithValue("@size", logEvent.size);
                command.Parameters.AddWithValue("@dataSig", (object)(logEvent.dataSig == null ? null : logEvent.dataSig.ToString()) ?? System.DBNull.Value);
                command.Parameters.AddWithValue("@metaSig", (object)(logEvent.metaSig == null ? null : logEvent.metaSig.ToString()) ?? System.DBNull.Value);
                command.Parameters.AddWithValue("@path", logEvent.path ?? "");
                command.Parameters.AddWithValue("@corruptionType", logEvent.corruptionType ?? "");
                command.Parameters.AddWithValue("@corruptionArea", logEvent.corruptionArea ?? "");
                command.Parameters.AddWithValue("@source", logEvent.source ?? "");
                command.Parameters.AddWithValue("@server", logEvent.server ?? "");
                command.Parameters.AddWithValue("@volume", logEvent.volume ?? "");
                command.Parameters.AddWithValue("@line", logEvent.line ?? "");
                command.ExecuteNonQuery();
            }
        }

        private static string Field(string value)
        {
            return (value ?? "").Replace(',', ';');
        }
    }
}
