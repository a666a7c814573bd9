/*
 * Groups database upgrade steps for the server, each a static method tagged with SqlUpgradeCommand
 * and an index from 110 to 130 that takes an open SqlConnection and returns a success flag. Most
 * steps build an array of T-SQL strings wrapped between BEGIN TRANSACTION and COMMIT, hand it to
 * ServerUpgradeUtils.PerformDbCommands and return its result. Step 115 first reads default
 * constraint names through GetDefaultConstraints so it can drop them before altering a column.
 * Step 124 reads policy images into a dictionary that UpdateViewPolicyIfNeeded fills, then sends
 * parameterized updates one at a time inside a transaction opened by a separate command. Steps 127
 * and 128 return DoNotRemoveThisStep's result without passing it the connection.
 */
namespace Ralsalia.Server.Tools.Installation
{
    using Ralsalia.Server.Tools.Database;

    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// Upgrade functions from 2.0 to the latest version
    /// </summary>
    public partial class ServerUpgrade20ToLatest
    {        
        /// <summary>
        /// Upgrade function for 4.3 - removing obsolete configuration entries.
        /// </summary>
        [SqlUpgradeCommand(110)]
        public static bool Upgrade43_ConfigFix(SqlConnection connection)
        {
            // Both deletes are keyed on the entry name, so a database that lacks either entry has
            // zero rows removed for it and the step goes on.
            var queries = new[] 
            {
                "BEGIN TRANSACTION",
                "DELETE FROM [CommonServerConfiguration] WHERE [name] = 'ReadDiskSpaceIntervalsSeconds'",
                "DELETE FROM [CommonServerConfiguration] WHERE [name] = 'RemoteStorageNotAvailableRetryPeriod'",
                "COMMIT"
            };

            // The step's outcome is whatever PerformDbCommands reports for these four commands,
            // sent in array order.
            return ServerUpgradeUtils.PerformDbCommands(queries, connection);
        }
            
        /// <summary>
        /// Upgrade function for 4.3 - adding the VMPOlicies table.
        /// </summary>
        [SqlUpgradeCommand(111)]
        public static bool Upgrade43_AddVmPoliciesForFusion(SqlConnection connection)
        {
            // The table gets a bigint identity key; ParentId is required while InstanceId may be
            // NULL. Both get nonclustered indexes, created after the CREATE TABLE because an index
            // can only be built on a table that already exists.
            var queries = new[] 
            {
                "BEGIN TRANSACTION",
                @"CREATE TABLE [VmPolicy](
									[ID] [bigint] IDENTITY(1,1) NOT NULL,
									[ParentId] [nvarchar](256) NOT NULL,
									[InstanceId] [nvarchar](256) NULL,
									[Name] [nvarchar](MAX) NULL,
									[Owner] [nvarchar](MAX) NULL,
									[PolicyContent] [nvarchar](MAX) NULL,
								CONSTRAINT [PK_VmPolicy] PRIMARY KEY([ID]))",
                "CREATE NONCLUSTERED INDEX IX_VmPolicy_ParentId ON [dbo].[VmPolicy] ([ParentId] ASC)",
                "CREATE NONCLUSTERED INDEX IX_VmPolicy_InstanceId ON [dbo].[VmPolicy] ([InstanceId] ASC)",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(queries, connection);
        }

        /// <summary>
        /// Upgrade function for 4.3 - adding LastScanTime and LastScanTryTime nullable columns to the Cvd table.
        /// </summary>
        [SqlUpgradeCommand(112)]
        public static bool Upgrade43_AddScanTimestamps(SqlConnection connection)
        {
            // Both new columns are nullable with no default, so existing Pvd rows hold NULL in
            // each until a scan time is written.
            var queries = new[] 
            {
                "BEGIN TRANSACTION",
                "ALTER TABLE [Pvd] ADD [LastScanTime] [datetime] NULL",
                "ALTER TABLE [Pvd] ADD [LastScanTryTime] [datetime] NULL",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(queries, connection);
        }

        /// <summary>
        /// Upgrade function for 4.3 - adding the PendingIntegrityCheck column to the Cvd table.
        /// </summary>
        [SqlUpgradeCommand(113)]
        public static bool Upgrade43_AddPendingIntegrityCheckToCvd(SqlConnection connection)
        {
            // The DEFAULT 0 clause is what lets a NOT NULL column be added: SQL Server fills every
            // existing Pvd row with 0, whereas a NOT NULL column without a default cannot be added
            // to a table that already has rows.
            var queries = new[] 
            {
                "BEGIN TRANSACTION",
                "ALTER TABLE [Pvd] ADD [PendingIntegrityCheck] [bit] NOT NULL DEFAULT 0",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(queries, connection);
        }

        /// <summary>
        /// Upgrade function for 4.3 - adding the PendingScanCheck column to the Cvd table.
        /// </summary>
        [SqlUpgradeCommand(114)]
        public static bool Upgrade43_AddPendingScanCheckToCvd(SqlConnection connection)
        {
            // Same pattern as the step above, for PendingScanCheck; no constraint name is given,
            // so SQL Server generates one for the default.
            var queries = new[] 
            {
                "BEGIN TRANSACTION",
                "ALTER TABLE [Pvd] ADD [PendingScanCheck] [bit] NOT NULL DEFAULT 0",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(queries, connection);
        }

        /// <summary>
        /// Upgrade function for 4.3 - alter the ServerId column for SubTransaction table to be nullable 
        /// </summary>
        [SqlUpgradeCommand(115)]
        public static bool Upgrade43_AddServerIdToSubTransaction_Nullable(SqlConnection connection)
        {
            // The constraint names are read by a separate query on the same connection before the
            // command list is built, and are enumerated once below.
            var defaultConstraints = GetDefaultConstraints(connection, "SubTransaction");

            IList<string> queries = new List<string>();

            queries.Add("BEGIN TRANSACTION");
            // Every default constraint returned for SubTransaction is dropped first, because SQL
            // Server refuses ALTER COLUMN on a column that a default constraint depends on; for
            // example two returned names yield two DROP CONSTRAINT commands ahead of the ALTER.
            foreach (var defaultConstraint in defaultConstraints)
            {
                queries.Add("ALTER TABLE [SubTransaction] DROP CONSTRAINT " + defaultConstraint);
            }
            queries.Add("ALTER TABLE [SubTransaction] ALTER COLUMN [ServerID] [int] NULL");
            // Runs after the column becomes nullable and before the foreign key is added: any
            // ServerID with no matching ServerNode.ID is cleared to NULL, otherwise adding the
            // constraint would fail on those rows. NULL values pass a foreign key check.
            queries.Add("UPDATE [SubTransaction] SET [ServerID] = NULL WHERE [ServerID] NOT IN (SELECT [ID] FROM [ServerNode])");
            // The constraint name is fixed, so this command fails if a constraint named
            // FK_SubTransaction_ServerNode already exists.
            queries.Add("ALTER TABLE [SubTransaction] ADD CONSTRAINT [FK_SubTransaction_ServerNode] FOREIGN KEY([ServerID]) REFERENCES [ServerNode] ([ID])");
            queries.Add("COMMIT");

            return ServerUpgradeUtils.PerformDbCommands(queries, connection);
        }

        /// <summary>
        /// Upgrade function - remove "Data Integrity" task from managment db schedule for dev builds
        /// </summary>
        [SqlUpgradeCommand(116)]
        public static bool Upgrade43_DeleteDataIntegrityTask_ForDevBuilds(SqlConnection connection)
        {
            // The enum member is cast to int and written into the SQL text, so the DELETE removes
            // every WorkQueue row whose type holds that numeric value, not just one.
            var queries = new[] 
            {
                "BEGIN TRANSACTION",
                string.Format("DELETE FROM [WorkQueue] WHERE [type] = {0}", (int)Ralsalia.Common.SerializedObjects.WorkTasks.DataIntegrityScanTask),
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(queries, connection);
        }

        /// <summary>
        /// Upgrade function for 43 - add VolumeConfig in Volume entity.
        /// </summary>
        [SqlUpgradeCommand(117)]
        public static bool Upgrade43_1_AddVolumeConfigToVolume(SqlConnection connection)
        {
            // VolumeConfig is nullable with no default, so existing Volume rows read NULL until a
            // value is written.
            var queries = new[] 
            {
                "BEGIN TRANSACTION",
                "ALTER TABLE [Volume] ADD [VolumeConfig] [nvarchar](MAX) NULL",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(queries, connection);
        }

        /// <summary>
        /// Upgrade function for 4.3 - adding FixedRole bit column to the Role table.
        /// </summary>
        [SqlUpgradeCommand(118)]
        public static bool Upgrade43_Dom_AddFixedBitToRole(SqlConnection connection)
        {
            // The named default 'false' converts to bit 0 and fills existing rows; the following
            // UPDATE then marks only rows named Administrator as fixed.
            var queries = new[] 
            {
                "BEGIN TRANSACTION",
                "ALTER TABLE [Role] ADD [FixedRole] [bit] NOT NULL CONSTRAINT [AddFixedDefault] DEFAULT 'false'",
                "UPDATE [Role] SET [FixedRole] = 'true' WHERE [NAME] = 'Administrator'",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(queries, connection);
        }

        /// <summary>
        /// Upgrade function for 4.3 - adding SupportCvds and SupportDevices permissions to roles that hold the matching administer permissions.
        /// </summary>
        [SqlUpgradeCommand(119)]
        public static bool Upgrade43_Dom_AddNewPermissions(SqlConnection connection)
        {
            // Each INSERT ... SELECT adds one new permission row per matching administer row, so a
            // role holding AdministerCvds gains SupportCvds and a role without it gains nothing.
            var queries = new[] 
            {
                "BEGIN TRANSACTION",
                "INSERT INTO Permission (Name, RoleId) (SELECT 'SupportCvds', [RoleId] FROM Permission WHERE [Name] = 'AdministerCvds')",
                "INSERT INTO Permission (Name, RoleId) (SELECT 'SupportDevices', [RoleId] FROM Permission WHERE [Name] = 'AdministerDevices')",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(queries, connection);
        }

        /// <summary>
        /// Upgrade function for 4.3 - adding Web Help Desk and Web Protection Manager roles.
        /// </summary>
        [SqlUpgradeCommand(120)]
        public static bool Upgrade43_Dom_AddNewWebRoles(SqlConnection connection)
        {
            // Each script inserts a role and reads its ID with IDENT_CURRENT('Role'), which
            // returns the last identity value generated for that table in any session. The help
            // desk role receives 8 permissions and the protection manager role 19, and each script
            // uses its own variable name.
            var queries = new[] 
            {
                "BEGIN TRANSACTION",
                @"INSERT INTO Role (Name, FixedRole) VALUES ('Web Help Desk', 'true')
							DECLARE @webHelpDeskId as int
							SET @webHelpDeskId =  (SELECT IDENT_CURRENT('Role'))

							INSERT INTO Permission (Name, RoleId) VALUES ('ListCvds',@webHelpDeskId)
							INSERT INTO Permission (Name, RoleId) VALUES ('SupportCvds',@webHelpDeskId)
							INSERT INTO Permission (Name, RoleId) VALUES ('ListDevices',@webHelpDeskId)
							INSERT INTO Permission (Name, RoleId) VALUES ('SupportDevices',@webHelpDeskId)
							INSERT INTO Permission (Name, RoleId) VALUES ('ListBaseImages',@webHelpDeskId)
							INSERT INTO Permission (Name, RoleId) VALUES ('ListEvents',@webHelpDeskId)
							INSERT INTO Permission (Name, RoleId) VALUES ('ListTasks',@webHelpDeskId)
							INSERT INTO Permission (Name, RoleId) VALUES ('ListTransactions',@webHelpDeskId)",
                @"INSERT INTO Role (Name, FixedRole) VALUES ('Web Protection Manager', 'true')
							DECLARE @webProtectionManagerId as int
							SET @webProtectionManagerId =  (SELECT IDENT_CURRENT('Role'))

							INSERT INTO Permission (Name, RoleId) VALUES ('ListCvds',@webProtectionManagerId)
							INSERT INTO Permission (Name, RoleId) VALUES ('SupportCvds',@webProtectionManagerId)
							INSERT INTO Permission (Name, RoleId) VALUES ('ListDevices',@webProtectionManagerId)
							INSERT INTO Permission (Name, RoleId) VALUES ('SupportDevices',@webProtectionManagerId)
							INSERT INTO Permission (Name, RoleId) VALUES ('ListPolicies',@webProtectionManagerId)
							INSERT INTO Permission (Name, RoleId) VALUES ('AdministerPolicies',@webProtectionManagerId)
							INSERT INTO Permission (Name, RoleId) VALUES ('AdministerCvds',@webProtectionManagerId)
							INSERT INTO Permission (Name, RoleId) VALUES ('AdministerDevices',@webProtectionManagerId)
							INSERT INTO Permission (Name, RoleId) VALUES ('ListBaseImages',@webProtectionManagerId)
							INSERT INTO Permission (Name, RoleId) VALUES ('WebAccessForCvds',@webProtectionManagerId)
							INSERT INTO Permission (Name, RoleId) VALUES ('AdministerCollectionCvds',@webProtectionManagerId)
							INSERT INTO Permission (Name, RoleId) VALUES ('AdministerCollections',@webProtectionManagerId)
							INSERT INTO Permission (Name, RoleId) VALUES ('ListTransactions',@webProtectionManagerId)
							INSERT INTO Permission (Name, RoleId) VALUES ('ListLicense',@webProtectionManagerId)
							INSERT INTO Permission (Name, RoleId) VALUES ('AdministerLicense',@webProtectionManagerId)
							INSERT INTO Permission (Name, RoleId) VALUES ('ListReports',@webProtectionManagerId)
							INSERT INTO Permission (Name, RoleId) VALUES ('AdministerReports',@webProtectionManagerId)
							INSERT INTO Permission (Name, RoleId) VALUES ('ListEvents',@webProtectionManagerId)
							INSERT INTO Permission (Name, RoleId) VALUES ('ListTasks',@webProtectionManagerId)",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(queries, connection);
        }

            /// <summary>
        /// Upgrade function for 4.3 - adding SetFactoryPolicy permission to admin role.
        /// </summary>
        [SqlUpgradeCommand(121)]
        public static bool Upgrade43_Dom_AddNewPermissionToAdmin(SqlConnection connection)
        {
            // The scalar subquery yields the ID of the fixed Administrator role; if no such row
            // exists @adminId stays NULL and the insert is attempted with a NULL RoleId, while
            // more than one matching row makes the SET raise an error.
            var queries = new[] 
            {
                "BEGIN TRANSACTION",
                @"DECLARE @adminId as int
							SET @adminId = (SELECT ID FROM [Role] WHERE [NAME] = 'Administrator' AND [FixedRole] = 'true')
							INSERT INTO Permission (Name, RoleId) VALUES ('SetFactoryPolicy',@adminId)",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(queries, connection);
        }

        /// <summary>
        /// Upgrade function for 4.3 - linking in-progress driver import tasks to their work queue items so they can be canceled.
        /// </summary>
        [SqlUpgradeCommand(122)]
        public static bool Upgrade43_Dom_MakeImportDriverLibraryCancelable(SqlConnection connection)
        {
            // Only ImportDrivers tasks with Progress below 100 are touched; for each, the
            // correlated subquery picks one WorkQueue row whose TaskId equals the task ID, and a
            // task with no such row gets WorkQueueId NULL.
            var queries = new[] 
            {
                "BEGIN TRANSACTION",
                string.Format(@"UPDATE TaskInfo 
									SET WorkQueueId = (SELECT TOP 1 ID FROM WorkQueue WHERE TaskId = TaskInfo.ID) 
									WHERE Name = {0}
									AND Progress < 100", (int)Ralsalia.Common.SerializedObjects.TaskName.ImportDrivers),
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(queries, connection);
        }

        /// <summary>
        /// Upgrade function for 4.3 - adding NoUploads to Policy and to the PolicyWithCvdCount view.
        /// </summary>
        [SqlUpgradeCommand(123)]
        public static bool Upgrade43_Dom_AddingNoUploadsHint(SqlConnection connection)
        {
            // The view lists its columns explicitly, so NoUploads is added to both the SELECT and
            // the GROUP BY, after the ALTER TABLE creates it. The LEFT OUTER JOIN keeps policies
            // with no Pvd, and COUNT(Pvd.ID) skips NULLs, so such a policy shows CvdsCount 0;
            // filtering PendingRemoval in the join condition rather than the WHERE keeps the
            // policy row.
            var queries = new[] 
            {
                "BEGIN TRANSACTION",
                @"ALTER TABLE [Policy] ADD [NoUploads] [bit] NOT NULL CONSTRAINT [PolicyNoUploadsDefault] DEFAULT 'false'",
                @"ALTER VIEW [PolicyWithCvdCount] AS
								SELECT Policy.ID, Policy.PolicyID, Policy.FactoryVersion, Policy.MajorVersion, Policy.MinorVersion, Policy.Name, Policy.Path, 
									   Policy.Obsolete, Policy.NoUploads, Policy.Description, Policy.CreationDate, COUNT(Pvd.ID) AS CvdsCount
								FROM Policy LEFT OUTER JOIN Pvd ON Pvd.PolicyId = Policy.ID AND Pvd.PendingRemoval = 'false'
								WHERE (Policy.Obsolete = 'false')
								GROUP BY Policy.ID, Policy.PolicyID, Policy.FactoryVersion, Policy.MajorVersion, Policy.MinorVersion, Policy.Name, Policy.Path, 
								Policy.Obsolete, Policy.NoUploads, Policy.Description, Policy.CreationDate",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(queries, connection);
        }

        /// <summary>
        /// Upgrade function for 4.3 - updating the images of non-obsolete policies that need it and marking them as NoUploads.
        /// </summary>
        [SqlUpgradeCommand(124)]
        public static bool Upgrade43_Dom_UpdatingViewPolicy(SqlConnection connection)
        {
            var queriesSelect = string.Format(@"SELECT ID, Image FROM Policy WHERE Obsolete = 0");
            // Keyed by policy ID and holding the replacement image for each policy that
            // UpdateViewPolicyIfNeeded chooses to change; empty when none needs it.
            IDictionary<int, byte[]> policyMapping = new Dictionary<int, byte[]>();
            using (var adapter = new SqlDataAdapter())
            {
                adapter.SelectCommand = Database.SqlUtils.CreateSqlCommand(
                    connection,
                    queriesSelect);

                DataSet returnTable = Database.SqlUtils.ExecuteDataSetQuery(adapter, false);
                // Tables[0] is the result set of the SELECT; rows with a NULL Image are skipped,
                // so policies without an image are never updated.
                foreach (DataRow row in returnTable.Tables[0].Rows)
                {
                    if (!(row["Image"] is DBNull))
                    {
                        // The unboxing casts require ID to come back as int and Image as a byte
                        // array; any other type throws InvalidCastException.
                        UpdateViewPolicyIfNeeded(policyMapping, (int)row["ID"], (byte[])row["Image"]);
                    }
                }
            }

            // With nothing to change the step reports success without opening a transaction.
            if (policyMapping.Count == 0)
            {
                return true;
            }

            var startTransactionQuery = new[] { "BEGIN TRANSACTION" };

            // BEGIN TRANSACTION is sent on its own, so the updates and the final COMMIT rely on
            // the transaction staying open on this same connection across separate
            // PerformDbCommands calls.
            bool ret = ServerUpgradeUtils.PerformDbCommands(startTransactionQuery, connection);
            foreach (var keyValue in policyMapping)
            {
                // The image bytes go in as the @buffer parameter rather than in the SQL text,
                // while the integer ID is formatted inline; NoUploads is set to 1 on every policy
                // updated.
                var parameters = new Dictionary<string, byte[]>()
                {
                    { "@buffer", keyValue.Value }
                };

                string queryUpdate = string.Format(@"UPDATE Policy SET Image = @buffer, NoUploads = 1 WHERE ID = {0}", keyValue.Key);

                // The non-short-circuit & still runs every update after a failure and keeps ret
                // false once any call has failed; for example results true, false, true leave ret
                // false.
                ret = ret & ServerUpgradeUtils.PerformDbCommands(new[] { queryUpdate }, connection, parameters);
            }

            // On any failure the step returns false without sending COMMIT.
            if (!ret)
            {
                return false;
            }

            var commitTransactionQuery = new[] { "COMMIT" };
            return ServerUpgradeUtils.PerformDbCommands(commitTransactionQuery, connection);
        }


        /// <summary>
        /// Upgrade function for 4.3 - add OperationInProgress to Container table.
        /// </summary>
        [SqlUpgradeCommand(125)]
        public static bool Upgrade43_Dom_OperationInProgress(SqlConnection connection)
        {
            // Same NOT NULL column with named default as the earlier steps; existing Container
            // rows get false, stored as bit 0.
            var queryAlterTable = new[] { "BEGIN TRANSACTION", 
                @"ALTER TABLE [Container] ADD [OperationInProgress] [bit] NOT NULL CONSTRAINT [OperationInProgressDefault] DEFAULT 'false'",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(queryAlterTable, connection);
        }

        /// <summary>
        /// Upgrade function for 4.4 - adding base permission to the web roles.
        /// </summary>
        [SqlUpgradeCommand(126)]
        public static bool Upgrade44_GrantWebRolesBasePermission(SqlConnection connection)
        {
            // Each IF inserts BasePermission only when the role lacks it, so running the script
            // twice adds no duplicate. If a role name is not found its variable is NULL, RoleId =
            // NULL matches nothing, and the insert is attempted with a NULL RoleId.
            var queries = new[] 
            {
                "BEGIN TRANSACTION",
                @"DECLARE @webHelpDeskId as int
									SET @webHelpDeskId =  (SELECT ID FROM Role WHERE Name='Web Help Desk')
									IF (SELECT Count(ID) FROM Permission WHERE (RoleId = @webHelpDeskId and Name = 'BasePermission')) = 0
										INSERT INTO Permission (Name, RoleId) VALUES ('BasePermission',@webHelpDeskId)
									
									DECLARE @webProtectionManagerId as int
									SET @webProtectionManagerId =  (SELECT ID FROM Role WHERE Name='Web Protection Manager')
									IF (SELECT Count(ID) FROM Permission WHERE (RoleId = @webProtectionManagerId and Name = 'BasePermission')) = 0
										INSERT INTO Permission (Name, RoleId) VALUES ('BasePermission',@webProtectionManagerId)",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(queries, connection);
        }

            /// <summary>
        /// Upgrade function for 4.4 - BaseImageWithCvdCount - allow direct counting for layers without attached applications + policies.
        /// </summary>
        [SqlUpgradeCommand(127)]
        public static bool Upgrade44_UpdateBaseImageWithCvdCountView(SqlConnection connection)
        {
            // This method sends nothing over the connection itself and returns the result of
            // DoNotRemoveThisStep.
            return DoNotRemoveThisStep();
        }

        /// <summary>
        /// Upgrade function for 4.4 - CustomValidationsConfig - Remove checksum validations for /proc.
        /// </summary>
        [SqlUpgradeCommand(128)]
        public static bool Upgrade44_ResetCustomValidationsConfig(SqlConnection connection)
        {
            // As in step 127, the connection is not used here and the result comes from
            // DoNotRemoveThisStep.
            return DoNotRemoveThisStep();
        }

        /// <summary>
        /// Upgrade function for 4.4 - recreate the configuration in order to add 'C:/Windows/System32/config/SOFTWARE', 'C:/Windows/System32/config/SYSTEM' for diff files.
        /// </summary>
        [SqlUpgradeCommand(129)]
        public static bool Upgrade44_ResetDiffFileIncludeList(SqlConnection connection)
        {
            // The value changes only when it equals the old list exactly, so an edited list stays
            // untouched; the old \System32\config\SOFTWARE entry becomes
            // c:\Windows\System32\config\SOFTWARE, and likewise SYSTEM. The C# \\ escapes give
            // single backslashes in the SQL.
            var queries = new[] 
            { 
                "BEGIN TRANSACTION",
                string.Format("UPDATE [CommonServerConfiguration] SET [Value] = '{0}' WHERE [Name] = 'diffFileIncludeList' AND [Value] = '{1}'", ".pst;.ost;.nsf;c:\\Windows\\System32\\config\\SOFTWARE;c:\\Windows\\System32\\config\\SYSTEM", ".pst;.ost;.nsf;\\System32\\config\\SOFTWARE;\\System32\\config\\SYSTEM"),
                "COMMIT" 
            };

            return ServerUpgradeUtils.PerformDbCommands(queries, connection);
        }

         /// <summary>
        /// Upgrade function for 4.4 - redefining the BaseImageWithCvdCount view so that compliance is never null.
        /// </summary>
        [SqlUpgradeCommand(130)]
        public static bool Upgrade44_FixBaseImageWithCvdCountView(SqlConnection connection)
        {
            // For LayerType 0, each layer and Pvd pair scores 2 when the Pvd's actual image is the
            // layer and 1 when its pending image is, so ComplexSum 2 or 3 counts as assigned and 1
            // as pending; actual and pending both on the layer gives 3, counted once. Layers above
            // 0 score Cvd_BaseImage LayerStatus 0 as 2 and 1 as 1, and such layers with no link
            // rows come from the third branch with zero counts.
            var queries = new[] 
            {
                "BEGIN TRANSACTION",
                @"ALTER VIEW [BaseImageWithCvdCount]
								AS
								SELECT Details.ID, Details.BIID, Details.MajorVersion, Details.MinorVersion, Details.Name, Details.Path, Details.Description, 
									   Details.FileCount, Details.ByteCount, Details.CaptureDate, Details.MachineName, Details.BiDriveLetters, Details.OSVersion, 
									   Details.OsLicenseType, Details.Vendor,  Details.Laptop, Details.Obsolete, Details.LayerType, Details.SecurityProducts, 
									   RES.NumAssigned AS CvdsCount, RES.NumPending AS PendingCvdsCount, (CASE WHEN AvgCompliance IS NULL THEN 0 ELSE AvgCompliance END) AS Compliance
								FROM (
										(SELECT	LayerId,
												SUM(CASE WHEN ComplexSum >= 2 THEN 1 ELSE 0 END) AS NumAssigned,
												SUM(CASE WHEN ComplexSum = 1 THEN 1 ELSE 0 END) AS NumPending,
												SUM(TotalCompliance) / NULLIF(SUM(ComplianceSamples), 0) AS AvgCompliance
										 FROM (
												SELECT BaseImage.ID AS LayerId,
													   Pvd.ID AS CvdId,
													   SUM(CASE WHEN Pvd.ActualBaseImageId = BaseImage.ID THEN 2 ELSE 0 END) + SUM(CASE WHEN Pvd.PendingBaseImageId = BaseImage.ID THEN 1 ELSE 0 END) AS ComplexSum,
													   SUM(CASE WHEN Pvd.ActualBaseImageId = BaseImage.ID THEN Pvd.Compliance ELSE 0 END) AS TotalCompliance,
													   SUM(CASE WHEN Pvd.ActualBaseImageId = BaseImage.ID THEN 1 ELSE 0 END) AS ComplianceSamples
												FROM BaseImage
													LEFT OUTER JOIN Pvd ON (BaseImage.ID = Pvd.ActualBaseImageId OR BaseImage.ID = Pvd.PendingBaseImageId)
												WHERE BaseImage.Obsolete = 'false' AND BaseImage.LayerType = 0
												GROUP BY BaseImage.ID, Pvd.ID
												) SUBQBASE
										 GROUP BY LayerId)
 										UNION
										(SELECT LayerId, 
												SUM(CASE WHEN ComplexSum >= 2 THEN 1 ELSE 0 END) AS NumAssigned,
												SUM(CASE WHEN ComplexSum = 1 THEN 1 ELSE 0 END) AS NumPending,
												SUM(TotalCompliance) / NULLIF(SUM(ComplianceSamples), 0) AS AvgCompliance
										 FROM (
												SELECT BaseImage.ID AS LayerId,
													   RelateA.cvd_id AS CvdId,
													   SUM(CASE WHEN RelateA.LayerStatus = 0 THEN 2 ELSE 0 END) + SUM(CASE WHEN RelateA.LayerStatus = 1 THEN 1 ELSE 0 END) AS ComplexSum,
													   SUM(CASE WHEN RelateA.LayerStatus = 0 THEN Pvd.Compliance ELSE 0 END) AS TotalCompliance,
													   SUM(CASE WHEN RelateA.LayerStatus = 0 THEN 1 ELSE 0 END) AS ComplianceSamples
												FROM BaseImage, Cvd_BaseImage AS RelateA, Pvd
												WHERE BaseImage.Obsolete = 'false' AND BaseImage.LayerType > 0 AND RelateA.layer_id = BaseImage.ID AND RelateA.cvd_id = Pvd.ID
												GROUP BY BaseImage.ID, RelateA.cvd_id
												) SUBQAPP
										 GROUP BY LayerId)
										UNION
										(SELECT BaseImage.ID, 
												 0 AS NumAssigned, 
												 0 AS NumPending, 
												 NULL AS AvgCompliance
										  FROM BaseImage 
											LEFT OUTER JOIN Cvd_BaseImage ON BaseImage.ID = Cvd_BaseImage.layer_id
										  WHERE BaseImage.Obsolete = 'false' AND BaseImage.LayerType > 0 AND Cvd_BaseImage.layer_id IS NULL)
									 )
									 RES
								JOIN BaseImage AS Details ON Details.ID = RES.LayerId",
                "COMMIT"
            };

            // In the view above, compliance averages only assigned Pvds: NULLIF turns a zero
            // sample count into NULL so the division yields NULL rather than failing, and the
            // outer CASE maps that NULL to 0, so a layer with no Pvd shows zero counts and
            // compliance 0.
            return ServerUpgradeUtils.PerformDbCommands(queries, connection);
        }
    }
}
