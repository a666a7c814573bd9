/*
 * The command-line entry point for database schema versions. Main maps the first argument to an
 * UpgradeMode and a goal version, then installs the config-file environment provider.
 * ProcessUpgradeRequest opens the connection and either initializes the database, compares the
 * stored version with the goal, or upgrades to it. Exit codes come from SetDatabaseValuesLogic.
 */
using System;
using System.Data.SqlClient;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Tools.Database;

namespace Ralsalia.Server.Tools.Installation
{
	public class ServerUpgrade
	{
		/// <summary>
		/// This is the default goal for -checkUpgradeSupported when no version argument is given.
		/// </summary>
		private const int MinimumUpgradeSupportedVersion = 51;

		private enum UpgradeMode
		{
			Init = 0,
			Upgrade = 1,
			CheckUpgradeSupported = 2,
			CheckNoDowngrade = 3
		}

		private static void PrintUsage()
		{
			Console.WriteLine("Usage: -updateToVersion\t\t\t<db-server> <db-catalog> [<to-version>]");
			Console.WriteLine("Usage: -initDatabase\t\t\t\t<db-server> <db-catalog> [<to-version>]");
			Console.WriteLine("Usage: -checkUpgradeSupported\t<db-server> <db-catalog> [<minimum-required-version>]");
			Console.WriteLine("Usage: -checkNoDowngrade\t\t\t<db-server> <db-catalog>");
		}

		public static int Main(String[] args)
		{
			// Mode, server and catalog are required; an optional version is read only when exactly
			// four arguments are present.
			if (args.Length < 3)
			{
				PrintUsage();
				return SetDatabaseValuesLogic.ExitCodeUsage;
			}

			var upgradeMode = UpgradeMode.Init;
			// Without a version argument, -updateToVersion passes Int32.MaxValue as its goal.
			var goalVersion = Int32.MaxValue;

			switch (args[0])
			{
				case @"-initDatabase":
					upgradeMode = UpgradeMode.Init;
                    if (args.Length == 4)
                    {
                        goalVersion = Int32.Parse(args[3]);
                    }

					break;
				case @"-updateToVersion":
					upgradeMode = UpgradeMode.Upgrade;
                    if (args.Length == 4)
                    {
                        goalVersion = Int32.Parse(args[3]);
                    }
					break;
				case @"-checkUpgradeSupported":
					upgradeMode = UpgradeMode.CheckUpgradeSupported;
					goalVersion = MinimumUpgradeSupportedVersion;
                    if (args.Length == 4)
                    {
                        goalVersion = Int32.Parse(args[3]);
                    }
					break;
                case @"-checkNoDowngrade":
		            upgradeMode = UpgradeMode.CheckNoDowngrade;
                    // The no-downgrade limit is the version returned by PrepareUpgradeActions, and
                    // any fourth argument is ignored for this mode.
                    goalVersion = ServerUpgrade20ToLatest.PrepareUpgradeActions();
		            break;
				default:
					PrintUsage();
					return SetDatabaseValuesLogic.ExitCodeUsage;
			}

			var dbServer = args[1];
			var dbServerCatalog = args[2];

			InitEnvironments();

			return ProcessUpgradeRequest(dbServer, dbServerCatalog, upgradeMode, goalVersion);
		}

		private static int ProcessUpgradeRequest(String dbServer, String dbServerCatalog, UpgradeMode upgradeMode, int goalVersion)
		{
			var msSqlServerConnectionString = ServerUpgradeUtils.GetMsSqlServerConnectionString(dbServer, dbServerCatalog);

			using (var sqlConnection = new SqlConnection(msSqlServerConnectionString))
			{
				try
				{
					SqlUtils.OpenSqlConnection(sqlConnection);
				}
				catch (Exception)
				{
					// A connection failure returns ExitCodeFailure without printing anything.
					return SetDatabaseValuesLogic.ExitCodeFailure;
				}

				int dbVersion;

				try
				{
					if (upgradeMode == UpgradeMode.Init)
					{
						// Init returns InitOnly's result directly without reading the stored
						// version.
						return ServerUpgrade20ToLatest.InitOnly(sqlConnection);
					}

					dbVersion = ServerUpgradeUtils.GetVersion(sqlConnection);
					if (upgradeMode == UpgradeMode.CheckUpgradeSupported)
					{
						Console.WriteLine(@"Expected to find EvteTo Mirage Database version: {0}", goalVersion);
						Console.WriteLine(@"Found EvteTo Mirage Database version: {0}", dbVersion);
						// A version below the goal fails. With goal 51, version 50 returns 1,
						// while 51 or higher returns 0.
						return (dbVersion < goalVersion) ? SetDatabaseValuesLogic.ExitCodeFailure : SetDatabaseValuesLogic.ExitCodeSuccess;
					}
					else if (upgradeMode == UpgradeMode.CheckNoDowngrade)
					{
						Console.WriteLine(@"Expected to find EvteTo Mirage Database version to be less of equal than: {0}", goalVersion);
						Console.WriteLine(@"Found EvteTo Mirage Database version: {0}", dbVersion);
						// A version above the limit fails. With limit 60, version 61 returns 1 and
						// version 60 returns 0.
						return (dbVersion > goalVersion) ? SetDatabaseValuesLogic.ExitCodeFailure : SetDatabaseValuesLogic.ExitCodeSuccess;
					}
					else
					{
						// Upgrade's boolean result is turned into the success or failure exit
						// code.
						if (!ServerUpgrade20ToLatest.Upgrade(sqlConnection, goalVersion, true))
							return SetDatabaseValuesLogic.ExitCodeFailure;
						else
							return SetDatabaseValuesLogic.ExitCodeSuccess;
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine(@"Unexpected exception: {0}", ex);
					return SetDatabaseValuesLogic.ExitCodeFailure;
				}
			}
		}

        private static void InitEnvironments()
		{
			ConfigEnvironment.SetProvider(new ConfigFileEnvironmentProvider());
		}
	}
}
