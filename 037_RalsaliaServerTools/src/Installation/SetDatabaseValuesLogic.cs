/*
 * Writes name/value pairs into the CommonServerConfiguration table. SetDatabaseValues builds the
 * SQL batch with CreateSqlStringCommonConfig, opens a connection and passes the commands to
 * ServerUpgradeUtils.PerformDbCommands. The outcome is mapped to the public exit codes, which
 * ServerUpgrade also uses.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Tools.Database;

namespace Ralsalia.Server.Tools.Installation
{
	public static class SetDatabaseValuesLogic
	{
		public const int ExitCodeSuccess = 0;
		public const int ExitCodeFailure = 1;
		public const int ExitCodeUsage = 2;

		public static int SetDatabaseValues(String dbServer, String dbCatalog, String key, String value)
		{
			return SetDatabaseValues(dbServer, dbCatalog, new Dictionary<String, String> { { key, value } });
		}

		public static int SetDatabaseValues(String dbServer, String dbCatalog, IDictionary<String, String> configs)
		{
			var commands = CreateSqlStringCommonConfig(configs);

			var msSqlServerConnectionString = ServerStorageSessionFactoryProvider.GetMsSqlServerConnectionString(dbServer, dbCatalog);

			using (var sqlConnection = new SqlConnection(msSqlServerConnectionString))
			{
				try
				{
					SqlUtils.OpenSqlConnection(sqlConnection);
				}
				catch (Exception)
				{
					// A connection failure returns ExitCodeFailure without printing anything.
					return ExitCodeFailure;
				}

				try
				{
					return ServerUpgradeUtils.PerformDbCommands(commands, sqlConnection) ? ExitCodeSuccess : ExitCodeFailure;
				}
				catch (Exception ex)
				{
					Console.WriteLine(@"Unexpected exception: {0}", ex);
					return ExitCodeFailure;
				}
			}
		}

        public static IEnumerable<String> CreateSqlStringCommonConfig(String key, String value)
        {
            return CreateSqlStringCommonConfig(new Dictionary<String, String> { { key, value } });
        }

        public static IEnumerable<String> CreateSqlStringCommonConfig(IDictionary<String, String> configs)
        {
            IList<String> commands = new List<String>();
            commands.Add(@"BEGIN TRANSACTION");
            foreach (var config in configs)
            {
            var configKey = EscapeSqlLiteral(config.Key);
            var configValue = EscapeSqlLiteral(config.Value);
            commands.Add(@"UPDATE [CommonServerConfiguration] SET [Value] = '" + configValue + @"' WHERE ([Name] = '" + configKey + @"')
									IF @@ROWCOUNT=0
										INSERT INTO [CommonServerConfiguration]([Name], [Value])
										VALUES ('" + configKey + @"', '" + configValue + "')");
            }
            commands.Add(@"COMMIT");
            return commands;
        }

        /// <summary>
        /// Doubles single quotes. A null value returns null, and string concatenation then writes
        /// it as an empty literal ''.
        /// </summary>
        private static String EscapeSqlLiteral(String value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
