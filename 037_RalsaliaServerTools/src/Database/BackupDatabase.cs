/*
 * Backs up an MSSQL database to a .bak file named on the command line, with the server and catalog
 * read from the tools config under the install directory. BackupDb opens one SqlConnection and
 * tries several approaches in order. First comes a copy-only or skip mode taken from the
 * backup-mode environment variable, then a direct BACKUP DATABASE to the destination. Next, the
 * same variable can select a backup to a UNC file or through a temporary local network share.
 * Last, it backs up under the catalog's Volume path and moves the file to the destination. Each
 * approach judges success by checking that the file exists afterwards, and failures are printed
 * rather than thrown. The fs field is assigned at the start of BackupDb, so every file helper
 * below works only inside a BackupDb call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Tools.Database
{
	[DevTool("Database", "Backup MSSQL database into .bak file")]
	public class BackupDatabase
	{
		private const string MirageBackupDatabaseMode = "MirageBackupDatabaseMode";
		private const string AutoShare = "AutoShare";
		private const string ShareToEveryone = "ShareToEveryOne";
		private const string Everyone = "EveryOne";
		private const string JustCopy = "copyfrom:";
		private const string DoNothing = "DoNotBackup";
		private const string DbBackupDir = "DbBackupDir";
		private const int TimeOut = 21600;
		/// <summary>
		/// File-system abstraction shared by all instance helpers; it is null until BackupDb
		/// assigns it, so calling MoveFile, SafeDeleteFile or SafeBackupDb before BackupDb would
		/// fail.
		/// </summary>
		private IFileSystem fs;
		/// <summary>
		/// With fewer than two arguments GetOptions prints usage and returns false, and the process
		/// exits without touching the database.
		/// </summary>
		public static void Main(string[] args)
		{
			string serverInstallDir;
			string destinationBackupFilename;
			string databaseServer;
			string databaseCatalog;
			if (!BackupDatabase.GetOptions(args, out serverInstallDir, out destinationBackupFilename, out databaseServer, out databaseCatalog))
			{
				return;
			}
			BackupDatabase backupDatabase = new BackupDatabase();
			backupDatabase.Run(serverInstallDir, destinationBackupFilename, databaseServer, databaseCatalog);
		}

		/// <summary>
		/// Logs the resolved parameters and runs one backup; anything escaping BackupDb is printed
		/// here, so the process still ends normally on failure.
		/// </summary>
		private void Run(string serverInstallDir, string destinationBackupFilename, string databaseServer, string databaseCatalog)
		{
			try
			{
				Console.WriteLine("Server-install-dir: {0}", serverInstallDir);
				Console.WriteLine("Destination-backup-filename: {0}", destinationBackupFilename);
				Console.WriteLine("Database-server: {0}", databaseServer);
				Console.WriteLine("Database-catalog: {0}", databaseCatalog);
				this.BackupDb(databaseServer, databaseCatalog, destinationBackupFilename);
			}
			catch (Exception arg)
			{
				Console.WriteLine("Unhandled exception when trying to export database!");
				Console.WriteLine(arg);
				Console.WriteLine();
			}
		}

		/// <summary>
		/// Returns false only when BackupDb throws. BackupDb catches most errors itself, so a true
		/// result does not prove that a backup file reached the destination.
		/// </summary>
		public bool BackupDbInPlace(string databaseServer, string databaseCatalog, string destinationBackupFilename)
		{
			try
			{
				this.BackupDb(databaseServer, databaseCatalog, destinationBackupFilename);
				return true;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);
			}
			return false;
		}

		/// <summary>
		/// Adds an allow rule for read and write to the in-memory security object, inherited by
		/// files and subfolders of the directory but not propagated further down. Nothing changes
		/// on disk until BackUpDbToSharedFolderLogic applies the object with SetAccessControl.
		/// Returns false when the account name cannot be mapped to a SID; other exceptions
		/// propagate to the caller.
		/// </summary>
		private static bool GivePermissionsToUser(FileSystemSecurity dSecurity, string user)
		{
			Console.WriteLine("Set read/write premissions to user " + user);
			try
			{
				dSecurity.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.Read | FileSystemRights.Write, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
				return true;
			}
			catch (IdentityNotMappedException ex)
			{
				Console.WriteLine(string.Concat(new string[]
				{
					"Could not set shared folder permissions for user: ",
					user,
					" Error: ",
					ex.Message
				}));
			}
			return false;
		}

		private void BackupDb(string databaseServer, string databaseCatalog, string destinationBackupFilename)
		{
			// Created per call, so every helper below uses the file system bound to the tools
			// thread pool for this run.
			this.fs = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
			string text = ServerStorageSessionFactoryProvider.GetMsSqlServerConnectionString(databaseServer, databaseCatalog);
			using (SqlConnection sqlConnection = new SqlConnection(text))
			{
				ExportDbUtils.OpenConnectionWithRetries(sqlConnection);
				try
				{
					// Removing any old destination file first means every later existence check
					// reflects only what this run produced.
					this.ClearDestination(destinationBackupFilename);
					// When the environment variable asks for a plain file copy or for no backup,
					// this returns true and no BACKUP command runs, even when the copy itself
					// failed.
					if (this.UseEnvVariableOptionToBackupDbNewSysRpeort(databaseCatalog, destinationBackupFilename, sqlConnection))
					{
						Console.WriteLine("Copying manually created database backup to destination. No need to run database backup.");
					}
					else if (!this.SafeBackupDb(databaseCatalog, sqlConnection, destinationBackupFilename))
					{
						// The direct backup failed, so any partial file is removed before the
						// environment-variable approach runs, keeping the existence check that
						// follows meaningful.
						if (this.fs.Exists(new FileProperties
						{
							path = destinationBackupFilename
						}))
						{
							Console.WriteLine("Deleting existing destination path " + destinationBackupFilename);
							this.SafeDeleteFile(destinationBackupFilename);
						}
						// Only UNC-path and share modes act here; the copy and skip modes have
						// already returned above.
						this.UseEnvVariableOptionToBackupDb(databaseCatalog, destinationBackupFilename, sqlConnection);
						// The Volume-table fallback runs only when nothing reached the destination
						// through the environment-variable approach.
						if (!this.fs.Exists(new FileProperties
						{
							path = destinationBackupFilename
						}))
						{
							Console.WriteLine("Wasn't able to backup using environment variable. Trying to backup using storage...");
							// text2 is the Volume-based file path when that backup succeeded,
							// otherwise an empty string.
							string text2 = this.BackUpDbUsingMirageStorage(databaseCatalog, destinationBackupFilename, sqlConnection);
							if (this.fs.Exists(new FileProperties
							{
								path = text2
							}))
							{
								Console.WriteLine("DB was successfuly backed up to" + text2);
								Console.WriteLine("Moving file from " + text2 + " to " + destinationBackupFilename);
								if (this.MoveFile(text2, destinationBackupFilename))
								{
									Console.WriteLine("Successfuly moved DB file from" + text2 + " to " + destinationBackupFilename);
								}
								else
								{
									Console.WriteLine("Failed to Move DB file from" + text2 + " to " + destinationBackupFilename);
								}
							}
							else
							{
								Console.WriteLine("DB was not backed up to" + text2);
							}
						}
					}
					else
					{
						Console.WriteLine("Backed up the database into '{0}'", destinationBackupFilename);
					}
				}
				catch (Exception ex)
				{
					// Errors are reported but not rethrown, so both Run and BackupDbInPlace see a
					// normal return here.
					Console.WriteLine("Could not backup file. ERROR: " + ex.Message);
				}
				finally
				{
					sqlConnection.Close();
				}
			}
		}

		/// <summary>
		/// Second look at the environment variable. Share modes go to the temporary-share approach
		/// and any other value is treated as a full UNC file path. Values that mean copy or skip
		/// never arrive here, because the first look already ended BackupDb for them.
		/// </summary>
		private void UseEnvVariableOptionToBackupDb(string databaseCatalog, string destinationBackupFilename, SqlConnection sqlConnection)
		{
			string environmentVariable = Environment.GetEnvironmentVariable("MirageBackupDatabaseMode");
			Console.WriteLine("Environment variable MirageBackupDatabaseMode = " + environmentVariable);
			if (!string.IsNullOrEmpty(environmentVariable))
			{
				this.UseEnvVariableOptionToBackupDbLogic(databaseCatalog, destinationBackupFilename, sqlConnection, environmentVariable);
				return;
			}
			Console.WriteLine("No data in MirageBackupDatabaseMode - no backup operation will be performed using this environment variable");
		}

		/// <summary>
		/// Returns true for copyfrom:&lt;path&gt; or DoNotBackup, telling BackupDb to skip the
		/// BACKUP command. Returns false when the variable is unset or empty, and for every other
		/// value.
		/// </summary>
		private bool UseEnvVariableOptionToBackupDbNewSysRpeort(string databaseCatalog, string destinationBackupFilename, SqlConnection sqlConnection)
		{
			string environmentVariable = Environment.GetEnvironmentVariable("MirageBackupDatabaseMode");
			Console.WriteLine("Environment variable MirageBackupDatabaseMode = " + environmentVariable);
			if (!string.IsNullOrEmpty(environmentVariable))
			{
				Console.WriteLine("Checking if we only require file copy, no backup");
				return this.UseEnvVariableOptionToBackupDbLogicNew(databaseCatalog, destinationBackupFilename, sqlConnection, environmentVariable);
			}
			return false;
		}

		/// <summary>
		/// Last fallback: backs up to a fresh file under the first Volume path. Returns that path
		/// only when SafeBackupDb confirms the file exists, otherwise an empty string.
		/// </summary>
		private string BackUpDbUsingMirageStorage(string databaseCatalog, string destinationBackupFilename, SqlConnection sqlConnection)
		{
			string text = this.SafeGetNonSisBackupFilename(databaseCatalog, sqlConnection);
			Console.WriteLine("Trying to backup DB to default volume. File in volume is " + text);
			if (!this.SafeBackupDb(databaseCatalog, sqlConnection, text))
			{
				text = "";
			}
			return text;
		}

		/// <summary>
		/// Queries the catalog's Volume table, whose catalog name is bracket-escaped, and joins the
		/// returned path, NonSis and MirageDB-&lt;UTC ticks&gt;.bak. Returns null when the query
		/// throws or yields no row, for example on an empty table.
		/// </summary>
		private string SafeGetNonSisBackupFilename(string databaseCatalog, SqlConnection sqlConnection)
		{
			string text = string.Format("SELECT TOP 1 [PATH] FROM [{0}].[dbo].[Volume]", BackupDatabase.EscapeSqlIdentifier(databaseCatalog));
			string arg;
			try
			{
				IList<string> list = ExportDbUtils.ExecuteQuery(sqlConnection, new StringBuilder(text), null, true);
				if (list != null && list.Count == 1)
				{
					string text2 = list[0];
					// Current UTC ticks give each attempt its own file name.
					arg = StringUtils.ConcatPath(StringUtils.ConcatPath(text2, "NonSis"), "MirageDB-" + DateTime.UtcNow.Ticks + ".bak");
					return arg;
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Failed to read the volumes table from database");
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);
			}
			arg = null;
			return arg;
		}

		/// <summary>
		/// AutoShare and ShareToEveryOne, compared without regard to case, select the
		/// temporary-share approach; any other value is passed on as a UNC file path.
		/// </summary>
		private void UseEnvVariableOptionToBackupDbLogic(string databaseCatalog, string destinationBackupFilename, SqlConnection sqlConnection, string useSharedFolder)
		{
			if (BackupDatabase.UseShare(useSharedFolder))
			{
				this.BackupDbUsingSharedFolder(databaseCatalog, destinationBackupFilename, sqlConnection, useSharedFolder);
				return;
			}
			this.BackupDbUsingUncPath(databaseCatalog, destinationBackupFilename, sqlConnection, useSharedFolder);
		}

		/// <summary>
		/// Decides whether the value makes the BACKUP command unnecessary. Share modes and
		/// unrecognized values return false so the normal backup runs; copyfrom and DoNotBackup
		/// return true.
		/// </summary>
		private bool UseEnvVariableOptionToBackupDbLogicNew(string databaseCatalog, string destinationBackupFilename, SqlConnection sqlConnection, string useSharedFolder)
		{
			if (BackupDatabase.UseShare(useSharedFolder))
			{
				Console.WriteLine("We are using shared folder. Not using new options.");
				return false;
			}
			// The first nine characters, the length of the marker, are dropped to get the source
			// path; for example copyfrom:C:\b.bak gives C:\b.bak.
			if (useSharedFolder.Contains("copyfrom:"))
			{
				string text = useSharedFolder.Substring("copyfrom:".Length, useSharedFolder.Length - "copyfrom:".Length);
				Console.WriteLine("Will copy file that was created by user from {0} to {1}", text, destinationBackupFilename);
				// A missing source file still returns true, so in that case BackupDb runs no
				// backup at all.
				if (!this.fs.Exists(new FileProperties
				{
					path = text
				}))
				{
					Console.WriteLine("Failed to copy file {0} to destination. File does not exist.", text);
					return true;
				}
				// MoveFile deletes the destination and moves the file, so the source is gone
				// afterwards.
				Console.WriteLine(this.MoveFile(text, destinationBackupFilename) ? "Successfuly copied file to destenation." : "Could not copy file to destenation.");
				return true;
			}
			else
			{
				if (useSharedFolder.Equals("DoNotBackup", StringComparison.InvariantCultureIgnoreCase))
				{
					Console.WriteLine("Environment variable is {0} - No action required", "DoNotBackup");
					return true;
				}
				Console.WriteLine("Unrecognized environment variable {0}", useSharedFolder);
				return false;
			}
		}

		/// <summary>
		/// Case-insensitive match against the two share-mode values; every other value, including
		/// copyfrom paths, gives false.
		/// </summary>
		private static bool UseShare(string useSharedFolder)
		{
			return useSharedFolder.Equals("AutoShare", StringComparison.InvariantCultureIgnoreCase) || useSharedFolder.Equals("ShareToEveryOne", StringComparison.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// Treats the value as the full path of a file that the SQL Server service can write.
		/// Rejects directories and paths whose parent folder is missing, then backs up to that file
		/// and moves it to the destination.
		/// </summary>
		private void BackupDbUsingUncPath(string databaseCatalog, string destinationBackupFilename, SqlConnection sqlConnection, string useSharedFolder)
		{
			if (this.fs.IsDir(useSharedFolder))
			{
				Console.WriteLine("The UNC file path" + useSharedFolder + " is a directory. You should put the full file path");
				return;
			}
			Console.WriteLine("Trying to backup to " + useSharedFolder);
			string directoryName = Path.GetDirectoryName(useSharedFolder);
			if (!this.fs.Exists(new FileProperties
			{
				path = directoryName
			}))
			{
				Console.WriteLine("The shared folder {0} doesn't exist.", directoryName);
				return;
			}
			// The old file is deleted first, so the existence check in SafeBackupDb can only see
			// the file this backup wrote.
			this.fs.DeleteFile(new FileProperties
			{
				path = useSharedFolder
			});
			bool flag = this.SafeBackupDb(databaseCatalog, sqlConnection, useSharedFolder);
			if (flag)
			{
				Console.WriteLine("Sucessfuly performed database backup to " + useSharedFolder);
				Console.WriteLine(this.MoveFile(useSharedFolder, destinationBackupFilename) ? "Successfuly copied shared file to destination." : "Could not copy file to destenation.");
				return;
			}
			Console.WriteLine("Database backup failed to destination " + useSharedFolder);
		}

		/// <summary>
		/// Builds %TEMP%\DbBackupDir from scratch and grants access to it, shares it, and backs up
		/// through the share. The share and the folder are removed afterwards whether or not the
		/// backup worked. Returns early, without any cleanup, only when the temp path is empty.
		/// </summary>
		private void BackupDbUsingSharedFolder(string databaseCatalog, string destinationBackupFilename, SqlConnection sqlConnection, string useSharedFolder)
		{
			Console.WriteLine("Trying to use temp shared folder for backup");
			string tempPath = Path.GetTempPath();
			if (string.IsNullOrEmpty(tempPath))
			{
				Console.WriteLine("Could not find %temp% - could not backup database");
				return;
			}
			this.CreateDirIfNotExists(tempPath);
			string text = StringUtils.ConcatPath(tempPath, "DbBackupDir");
			// Recursive delete of any folder left by an earlier run, so the folder created next
			// starts empty and with inherited default permissions.
			this.fs.DeleteDir(new FileProperties
			{
				path = text
			}, true);
			DirectoryInfo directoryInfo;
			DirectorySecurity directorySecurity = this.SafeCreateDirectorySecurity(text, out directoryInfo);
			bool flag = false;
			if (directorySecurity != null)
			{
				// Permission rules are only added to the in-memory security object here; they are
				// applied later.
				flag = BackupDatabase.SetPermissionsForDirectory(sqlConnection, useSharedFolder, directorySecurity);
			}
			if (flag)
			{
				this.BackUpDbToSharedFolderLogic(databaseCatalog, destinationBackupFilename, sqlConnection, text, directoryInfo, directorySecurity);
				// Removes the share again to cover the paths in BackUpDbToSharedFolderLogic that
				// return before their own removal; when no share has that name, the call finds
				// nothing to delete.
				BackupDatabase.SafeRemoveSharedFolder("DbBackupDir");
			}
			else
			{
				Console.WriteLine("Could not set permissions for shared folder for any user");
			}
			// A failed folder delete is only logged, so cleanup problems never turn into a backup
			// error.
			try
			{
				this.fs.DeleteDir(new FileProperties
				{
					path = text
				}, true);
			}
			catch (Exception ex)
			{
				Console.WriteLine("Could not delete folder " + text + " - ERROR:" + ex.ToString());
			}
		}

		private void CreateDirIfNotExists(string dir)
		{
			FileProperties fileProperties = new FileProperties
			{
				path = dir
			};
			if (!this.fs.Exists(fileProperties))
			{
				this.fs.CreateDirectory(fileProperties);
			}
		}

		/// <summary>
		/// Applies the prepared ACL and shares the folder. The backup is then written to a file
		/// addressed through the share (\\&lt;local IPv4&gt;\DbBackupDir\...), so the SQL Server
		/// process writes over the network even when it runs on another machine. The same file is
		/// then moved through its local path. Returns without backing up when the ACL cannot be
		/// applied or sharing yields no path.
		/// </summary>
		private void BackUpDbToSharedFolderLogic(string databaseCatalog, string destinationBackupFilename, SqlConnection sqlConnection, string shareFolder, DirectoryInfo directoryInfo, DirectorySecurity dSecurity)
		{
			try
			{
				directoryInfo.SetAccessControl(dSecurity);
			}
			catch (Exception ex)
			{
				Console.WriteLine("Could not set permissions of shared directory - " + ex.Message, "Error!");
				return;
			}
			Console.WriteLine("Trying to share folder " + shareFolder + ", with name DbBackupDir");
			string text = BackupDatabase.QshareFolder(shareFolder, "DbBackupDir");
			if (string.IsNullOrEmpty(text))
			{
				return;
			}
			string text2 = BackupDatabase.CreateUniqueFilename(text);
			// The local path to the file the backup writes: the share file's name joined to the
			// local folder.
			string path = StringUtils.ConcatPath(shareFolder, Path.GetFileName(text2));
			Console.WriteLine("Trying to backup to shared folder " + text2);
			this.fs.DeleteFile(new FileProperties
			{
				path = text2
			});
			bool flag = this.SafeBackupDb(databaseCatalog, sqlConnection, text2);
			if (flag)
			{
				Console.WriteLine("Trying to move backup file from " + path + " to " + destinationBackupFilename);
				// The share is dropped before the move, so no network access to the folder remains
				// once the backup is written.
				BackupDatabase.SafeRemoveSharedFolder("DbBackupDir");
				this.fs.DeleteFile(new FileProperties
				{
					path = destinationBackupFilename
				});
				if (this.MoveFile(path, destinationBackupFilename))
				{
					Console.WriteLine("Successfuly copied shared file to destination");
					return;
				}
				Console.WriteLine("Could not copy file to destination");
				return;
			}
			else
			{
				Console.WriteLine("Could not backup to shared folder " + text2);
			}
		}

		/// <summary>
		/// Builds &lt;share path&gt;\MirageDB-&lt;current UTC ticks&gt;.bak, the same naming as the
		/// Volume fallback.
		/// </summary>
		private static string CreateUniqueFilename(string sharedFolderPath)
		{
			return StringUtils.ConcatPath(StringUtils.ConcatPath(sharedFolderPath, "MirageDB-" + DateTime.UtcNow.Ticks + ".bak"), new string[0]);
		}

		/// <summary>
		/// AutoShare grants access to the SQL service's logon account and computer account; any
		/// other value, in practice only ShareToEveryOne because UseShare gates this path, grants
		/// it to Everyone.
		/// </summary>
		private static bool SetPermissionsForDirectory(SqlConnection sqlConnection, string useSharedFolder, FileSystemSecurity fileSystemSecurity)
		{
			bool flag;
			if (useSharedFolder.Equals("AutoShare", StringComparison.InvariantCultureIgnoreCase))
			{
				Console.WriteLine("Will try to give permissions for DB user and DB machine");
				flag = BackupDatabase.GivePermissionsToSpecificEntity(sqlConnection, fileSystemSecurity);
			}
			else
			{
				Console.WriteLine("Trying to set permissions to everyone");
				flag = BackupDatabase.GivePermissionsToUser(fileSystemSecurity, "EveryOne");
			}
			return flag;
		}

		/// <summary>
		/// Tries the service account and then the computer account; the second attempt runs even
		/// when the first succeeded. Returns true if at least one rule was added.
		/// </summary>
		private static bool GivePermissionsToSpecificEntity(SqlConnection sqlConnection, FileSystemSecurity fileSystemSecurity)
		{
			Console.WriteLine("Start GivePermissionsToSpecificEntity");
			string dbServiceUser = BackupDatabase.GetDbServiceUser(sqlConnection);
			bool flag = false;
			bool flag2 = false;
			if (!string.IsNullOrEmpty(dbServiceUser))
			{
				Console.WriteLine("GetDbServiceUser = " + dbServiceUser);
				flag = BackupDatabase.GivePermissionsToUser(fileSystemSecurity, dbServiceUser);
			}
			if (!flag)
			{
				Console.WriteLine("Could not set permissions for user");
			}
			Console.WriteLine("Setting permissions for machihne");
			flag2 = BackupDatabase.GivePermissionsToSpecificMachine(sqlConnection, fileSystemSecurity);
			if (!flag2)
			{
				Console.WriteLine("Could not set permissions for machine");
			}
			return flag || flag2;
		}

		/// <summary>
		/// Resolves the server's MachineName through DNS and keeps the part before the first dot;
		/// for example sql01.corp.local becomes sql01 and then sql01$. Returns false on an empty
		/// name, a DNS failure or an empty host name.
		/// </summary>
		private static bool GivePermissionsToSpecificMachine(SqlConnection sqlConnection, FileSystemSecurity fileSystemSecurity)
		{
			bool flag = false;
			string text = BackupDatabase.GetDbServiceMachineName(sqlConnection);
			Console.WriteLine("Trying to give permissinos to machine " + text);
			if (string.IsNullOrEmpty(text))
			{
				return false;
			}
			string hostName;
			try
			{
				hostName = Dns.GetHostEntry(text).HostName;
			}
			catch (Exception ex)
			{
				Console.WriteLine("Could not get host name entry from DNS " + ex.Message, "Error!");
				return false;
			}
			if (!string.IsNullOrEmpty(hostName))
			{
				text = hostName.Split('.')[0];
				// Appending "$" to the short DNS host name forms the Windows computer-account name. This
				// lets a database service running as a machine account write to the folder.
				text += "$";
				flag = BackupDatabase.GivePermissionsToUser(fileSystemSecurity, text);
			}
			return flag;
		}

		/// <summary>
		/// On any failure, returns null and leaves directoryInfo null; the caller checks the result
		/// before using either value.
		/// </summary>
		private DirectorySecurity SafeCreateDirectorySecurity(string shareFolder, out DirectoryInfo directoryInfo)
		{
			directoryInfo = null;
			DirectorySecurity result = null;
			try
			{
				this.fs.CreateDirectory(new FileProperties
				{
					path = shareFolder
				});
				Console.WriteLine("Created temp folder for shared folder " + shareFolder);
				directoryInfo = new DirectoryInfo(shareFolder);
				result = directoryInfo.GetAccessControl();
			}
			catch (Exception ex)
			{
				Console.WriteLine("Problem in creating local directory for sharing " + ex.Message, "Error!");
			}
			return result;
		}

		/// <summary>
		/// Delete errors are swallowed by SafeDeleteFile, so a locked file is logged here rather
		/// than stopping the run.
		/// </summary>
		private void ClearDestination(string destinationBackupFilename)
		{
			if (this.fs.Exists(new FileProperties
			{
				path = destinationBackupFilename
			}))
			{
				Console.WriteLine("Deleting existing target path {0}", destinationBackupFilename);
				this.SafeDeleteFile(destinationBackupFilename);
			}
		}

		/// <summary>
		/// Returns SERVERPROPERTY('MachineName') of the connected instance, or an empty string when
		/// no row comes back; ServiceName is read only for logging.
		/// </summary>
		private static string GetDbServiceMachineName(SqlConnection sqlConnection)
		{
			string text = string.Empty;
			using (SqlCommand sqlCommand = new SqlCommand("SELECT SERVERPROPERTY('MachineName') AS ServerName, @@SERVICENAME  AS ServiceName", sqlConnection))
			{
				using (SqlDataReader sqlDataReader = sqlCommand.ExecuteReader(CommandBehavior.SingleRow))
				{
					if (sqlDataReader.Read())
					{
						Console.WriteLine("Server Name:" + sqlDataReader["ServerName"]);
						Console.WriteLine("Service Name:" + sqlDataReader["ServiceName"]);
						text = sqlDataReader["ServerName"].ToString();
					}
				}
			}
			return text;
		}

		private static string GetDbServiceUser(SqlConnection sqlConnection)
		{
			string text = string.Empty;
			string text2 = string.Empty;
			string text3 = string.Empty;
			using (SqlCommand sqlCommand = new SqlCommand("SELECT SERVERPROPERTY('MachineName') AS ServerName, @@SERVICENAME  AS ServiceName", sqlConnection))
			{
				using (SqlDataReader sqlDataReader = sqlCommand.ExecuteReader(CommandBehavior.SingleRow))
				{
					if (sqlDataReader.Read())
					{
						Console.WriteLine("Server Name:" + sqlDataReader["ServerName"]);
						Console.WriteLine("Service Name:" + sqlDataReader["ServiceName"]);
						text2 = sqlDataReader["ServiceName"].ToString();
						text3 = sqlDataReader["ServerName"].ToString();
					}
				}
			}
			string scopePath = string.Format("\\\\{0}\\root\\cimv2", text3);
			string text4 = text;
			string result;
			try
			{
				ManagementScope managementScope = new ManagementScope(scopePath);
				managementScope.Connect();
				string arg = string.Format("%{0}%", text2);
				SelectQuery query = new SelectQuery(string.Format("select * from Win32_Service  where name like '{0}'", arg));
				using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(managementScope, query))
				{
					ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get();
					foreach (ManagementBaseObject tmpBaseObj in managementObjectCollection)
					{
						ManagementObject managementObject = (ManagementObject)tmpBaseObj;
						string text5 = managementObject["Name"].ToString();
						if (text5.Contains(text2))
						{
							// Formatting instead of calling ToString turns a null startname into
							// an empty string rather than throwing.
							text4 = string.Format("{0}", managementObject["startname"]);
							result = text4;
							return result;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Could not use WMI to connect DB machine to get sql user name " + ex.ToString());
			}
			result = text4;
			return result;
		}

		/// <summary>
		/// Enumerates the local Win32_Share instances and deletes the first whose name matches
		/// without regard to case; any error is only logged.
		/// </summary>
		private static void SafeRemoveSharedFolder(string shareName)
		{
			try
			{
				ManagementClass managementClass = new ManagementClass("Win32_Share");
				ManagementObjectCollection instances = managementClass.GetInstances();
				using (IEnumerator<ManagementObject> enumerator = instances.OfType<ManagementObject>().GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						ManagementObject managementObject = enumerator.Current;
						if (Convert.ToString(managementObject["Name"]).Equals(shareName, StringComparison.InvariantCultureIgnoreCase))
						{
							object outParams = managementObject.InvokeMethod("Delete", new object[0]);
							BackupDatabase.MethodStatus methodStatus = BackupDatabase.GetMethodStatus(outParams);
							Console.WriteLine("Delete Share: " + methodStatus);
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error: " + ex.Message);
				Console.WriteLine("Failed to remove shared folder " + shareName);
			}
		}

		/// <summary>
		/// Parses the method's return value through its string form; for example 0 becomes Success.
		/// An unparseable or null value leaves UnknownFailure.
		/// </summary>
		private static BackupDatabase.MethodStatus GetMethodStatus(object outParams)
		{
			BackupDatabase.MethodStatus result = BackupDatabase.MethodStatus.UnknownFailure;
			try
			{
				result = (BackupDatabase.MethodStatus)Enum.Parse(typeof(BackupDatabase.MethodStatus), Convert.ToString(outParams));
			}
			catch (Exception)
			{
			}
			return result;
		}

		/// <summary>
		/// Creates a share of folderPath through WMI Win32_Share.Create. It then replaces the
		/// share's security descriptor with a DACL holding one allow entry for Everyone, and
		/// returns \\&lt;first local IPv4&gt;\&lt;shareName&gt;. A nonzero Create result is only
		/// logged and the method carries on. Any exception gives an empty string, which the caller
		/// treats as failure.
		/// </summary>
		private static string QshareFolder(string folderPath, string shareName)
		{
			string result = string.Empty;
			try
			{
				ManagementClass managementClass = new ManagementClass("Win32_Share");
				ManagementBaseObject methodParameters = managementClass.GetMethodParameters("Create");
				methodParameters["Description"] = string.Empty;
				methodParameters["Name"] = shareName;
				methodParameters["Path"] = folderPath;
				methodParameters["Type"] = 0u;
				methodParameters["MaximumAllowed"] = null;
				methodParameters["Password"] = null;
				methodParameters["Access"] = null;
				ManagementBaseObject createResult = managementClass.InvokeMethod("Create", methodParameters, null);
				if ((uint)createResult.Properties["ReturnValue"].Value != 0u)
				{
					Console.WriteLine("Error sharing folders. Please make sure you install as Administrator.");
				}
				// The Win32_Trustee needs the account's SID in binary form, so the name is first
				// translated to a SecurityIdentifier.
				IdentityReference identityReference = new NTAccount("Everyone");
				SecurityIdentifier identityReference2 = (SecurityIdentifier)identityReference.Translate(typeof(SecurityIdentifier));
				byte[] array = new byte[identityReference2.BinaryLength];
				identityReference2.GetBinaryForm(array, 0);
				ManagementObject managementObject = new ManagementClass(new ManagementPath("Win32_Trustee"), null);
				managementObject["Name"] = "Everyone";
				managementObject["SID"] = array;
				ManagementObject managementObject2 = new ManagementClass(new ManagementPath("Win32_Ace"), null);
				managementObject2["AccessMask"] = 2032127;
				managementObject2["AceFlags"] = (AceFlags.ObjectInherit | AceFlags.ContainerInherit);
				managementObject2["AceType"] = AceType.AccessAllowed;
				managementObject2["Trustee"] = managementObject;
				ManagementObject managementObject3 = new ManagementClass(new ManagementPath("Win32_SecurityDescriptor"), null);
				managementObject3["ControlFlags"] = 4;
				managementObject3["DACL"] = new object[]
				{
					managementObject2
				};
				// Binds to the share just created through its Name key so its security can be
				// changed.
				ManagementObject share = new ManagementObject(string.Concat(new object[]
				{
					managementClass.Path,
					".Name='",
					shareName,
					"'"
				}));
				share.InvokeMethod("SetShareInfo", new object[]
				{
					2147483647,
					string.Empty,
					managementObject3
				});
				result = share["Name"].ToString();
				// The returned path uses the local IPv4 address rather than the host name.
				string localIpAddress = BackupDatabase.LocalIpAddress();
				result = "\\\\" + StringUtils.ConcatPath(localIpAddress, shareName);
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error sharing folders. Please make sure you install as Administrator. ERROR: " + ex.Message, "Error!");
			}
			return result;
		}

		/// <summary>
		/// Returns the first IPv4 address in this host's DNS entry, or an empty string when there
		/// is none.
		/// </summary>
		private static string LocalIpAddress()
		{
			string result = string.Empty;
			IPHostEntry hostEntry = Dns.GetHostEntry(Dns.GetHostName());
			foreach (IPAddress current in hostEntry.AddressList.Where((IPAddress ip) => ip.AddressFamily == AddressFamily.InterNetwork))
			{
				result = current.ToString();
				break;
			}
			return result;
		}

		/// <summary>
		/// Deletes dst, moves src onto it, and reports whether dst exists afterwards; any exception
		/// yields false.
		/// </summary>
		private bool MoveFile(string src, string dst)
		{
			try
			{
				this.SafeDeleteFile(dst);
				this.fs.MoveFile(new FileProperties
				{
					path = src
				}, dst);
				return this.fs.Exists(new FileProperties
				{
					path = dst
				});
			}
			catch (Exception ex)
			{
				Console.WriteLine("Failed to move '" + src + "' to '" + dst + "'");
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);
			}
			return false;
		}

		/// <summary>
		/// Failures are logged and swallowed, so callers continue even when the file is locked or
		/// missing.
		/// </summary>
		private void SafeDeleteFile(string backupFilename)
		{
			try
			{
				this.fs.DeleteFile(new FileProperties
				{
					path = backupFilename
				});
			}
			catch (Exception ex)
			{
				Console.WriteLine("Failed to delete '" + backupFilename + "'");
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);
			}
		}

		/// <summary>
		/// Success means the command did not throw and fs can see the file at backupFilename from
		/// this machine. A path that is valid only on the SQL Server machine therefore reports
		/// false.
		/// </summary>
		private bool SafeBackupDb(string databaseCatalog, SqlConnection sqlConnection, string backupFilename)
		{
			bool result;
			try
			{
				BackupDatabase.BackupDb(databaseCatalog, backupFilename, sqlConnection);
				result = this.fs.Exists(new FileProperties
				{
					path = backupFilename
				});
			}
			catch (Exception ex)
			{
				Console.WriteLine("Failed to (safely) backup DB");
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Static overload with a different parameter order from the instance BackupDb. The catalog
		/// goes inside brackets with ] doubled and the path inside an N'' literal with ' doubled;
		/// for example catalog a]b becomes [a]]b]. INIT overwrites existing backup sets in the
		/// file, and CONTINUE_AFTER_ERROR keeps the backup going after checksum errors.
		/// </summary>
		private static void BackupDb(string databaseCatalog, string backupFilename, SqlConnection sqlConnection)
		{
			string command = string.Format("BACKUP DATABASE [{0}] TO  DISK = N'{1}' WITH NOFORMAT, INIT,  NAME = N'MirageDB-Full Database Backup', SKIP, NOREWIND, NOUNLOAD,  STATS = 10, CHECKSUM, CONTINUE_AFTER_ERROR", BackupDatabase.EscapeSqlIdentifier(databaseCatalog), BackupDatabase.EscapeSqlLiteral(backupFilename));
			Console.WriteLine();
			Console.WriteLine("Running command:");
			Console.WriteLine(command);
			ExportDbUtils.ExecuteNonQuery(sqlConnection, new StringBuilder(command), 21600);
		}

		/// <summary>
		/// Null passes through unchanged; the result is meant to be placed inside square brackets.
		/// </summary>
		private static string EscapeSqlIdentifier(string value)
		{
			return value == null ? null : value.Replace("]", "]]");
		}

		private static string EscapeSqlLiteral(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}

		/// <summary>
		/// Requires at least two arguments and ignores any beyond them. The server and catalog come
		/// from the tools config keys dbServer and dbServerCatalog under the install directory.
		/// </summary>
		private static bool GetOptions(IList<string> args, out string serverInstallDir, out string destinationBackupFilename, out string databaseServer, out string databaseCatalog)
		{
			if (args.Count < 2)
			{
				Console.WriteLine("Usage: {0} <server-install-dir> <destination-backup-file-name> ", typeof(BackupDatabase).Name);
				Console.WriteLine("destinationBackupFilename - should be shared file that both sql user and currect user running the tool has access to it");
				Console.WriteLine("If the tool fail to backup the DB to destinationBackupFilename it will  Environment Variable with the name \"UseMirageSharedForBackUp\" and if this value is 1");
				Console.WriteLine("it will create shared folder on local machine that is accessable for SQL login user and will delete this folder when finished ");
				serverInstallDir = null;
				destinationBackupFilename = null;
				databaseServer = null;
				databaseCatalog = null;
				return false;
			}
			serverInstallDir = args[0];
			destinationBackupFilename = args[1];
			databaseServer = ConfigurationManagerUtils.ReadParamFromServerToolsConfig(serverInstallDir, "dbServer");
			databaseCatalog = ConfigurationManagerUtils.ReadParamFromServerToolsConfig(serverInstallDir, "dbServerCatalog");
			return true;
		}

		/// <summary>
		/// Names for the return codes of the share methods; GetMethodStatus maps a returned value
		/// onto it so the result can be logged.
		/// </summary>
		private enum MethodStatus : uint
		{
			[Description("Operation succeeded")]
			Success = 0u,
			[Description("Access denied")]
			AccessDenied = 2u,
			[Description("Unknown failure")]
			UnknownFailure = 8u,
			[Description("Invalid name")]
			InvalidName = 9u,
			[Description("Invalid level")]
			InvalidLevel = 10u,
			[Description("Invalid parameter")]
			InvalidParameter = 21u,
			[Description("Duplicate share")]
			DuplicateShare = 22u,
			[Description("Redirected path")]
			RedirectedPath = 23u,
			[Description("Unknown device or directory")]
			UnknownDevice = 24u,
			[Description("Net name not found")]
			NetNameNotFound = 25u
		}
	}
}
