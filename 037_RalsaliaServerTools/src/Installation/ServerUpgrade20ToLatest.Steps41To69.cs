/*
 * Runs the database schema and data migrations for server versions 2.0 through 3.1 against SQL
 * Server. Each method is tagged with SqlUpgradeCommand carrying a ServerUpgradeSqlScript value. It
 * builds an array of T-SQL strings that opens with BEGIN TRANSACTION and ends with COMMIT, then
 * passes that array and the caller's connection to ServerUpgradeUtils.PerformDbCommands and
 * returns its bool result. Several steps rely on earlier ones: the BaseImageWithCvdCount view
 * reads columns added by the SecurityProducts and OsLicenseType steps, the branch reflector index
 * needs the column from Upgrade30_AddBRColumn, and the AdGroup rebuild fills columns added by
 * Upgrade31_ExtendAdGroupsTable. Most steps are ALTER TABLE statements, while a few rewrite
 * serialized work-queue tasks or XML filters by plain text replacement.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Xml.Serialization;
using Ralsalia.Common.Cli;
using Ralsalia.Common.SerializedObjects;
using System.Collections;
using Ralsalia.Common.Resources;
using Ralsalia.Server.Admin;

namespace Ralsalia.Server.Tools.Installation
{    
    public partial class ServerUpgrade20ToLatest
    {

        #region Server 2.0 Upgrade

        /// <summary>
        /// Removes orphaned assignments. The LEFT OUTER JOIN leaves Pvd.Id NULL whenever no Pvd row
        /// matches, so an Assignment with PvdId 7 and no Pvd 7 is deleted, and so is one whose
        /// PvdId is NULL.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.DeleteAssignmentsWithoutCvd)]
        public static bool Upgrade20_DeleteAssignmentsWithoutCvd(SqlConnection connection)
        {
            // The subquery gathers the orphan Ids first and the outer DELETE removes exactly those
            // rows from Assignment.
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Remove Assignments without Cvd's
                               @"DELETE FROM [Assignment] WHERE [Id] IN (SELECT [Assignment].[Id] FROM [Assignment] LEFT OUTER JOIN [Pvd] ON [Assignment].[PvdId] = [Pvd].[Id] WHERE [Pvd].[Id] IS NULL)",
                               "COMMIT",
                           };
            // The bool from PerformDbCommands is passed straight back to the caller, and the same
            // applies to every step below.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Adds three nonclustered indexes on the Assignment columns PvdId, BaseImageId and TaskId,
        /// which are used for joins.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.AddIndicesToAssignment)]
        public static bool Upgrade20_AddIndicesToAssignment(SqlConnection connection)
        {
            // There is no existence check, so none of the three index names may already exist on
            // Assignment when this step runs.
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               //create Indecies for Assignment's foreignKeys
                               "CREATE NONCLUSTERED INDEX [IX_Assignment_PvdId] ON [dbo].[Assignment] ([PvdId] ASC)",
                               "CREATE NONCLUSTERED INDEX [IX_Assignment_BaseImageId] ON [dbo].[Assignment] ([BaseImageId] ASC)",
                               "CREATE NONCLUSTERED INDEX [IX_Assignment_TaskId] ON [dbo].[Assignment] ([TaskId] ASC)",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Adds an integer StatusCode to TaskInfo and derives it from the text in Status.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.AddStatusCodeColumnToTaskInfo)]
        public static bool Upgrade20_AddStatusCodeColumnToTaskInfo(SqlConnection connection)
        {
            // NOT NULL DEFAULT 0 fills existing rows with 0 as the column is added, and the three
            // UPDATEs then overwrite it. For example, 'DONE with warnings' becomes Done, 'FAILED'
            // becomes Failed, and 'QUEUED' becomes Running. A row whose Status is NULL matches
            // none of the three predicates, because NOT over an unknown result stays unknown, so
            // it keeps 0.
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Add Status Code column
                               "ALTER TABLE [TaskInfo] ADD [StatusCode] [int] NOT NULL DEFAULT 0",
                               // Update Task with 'DONE' status
                               string.Format("UPDATE [TaskInfo] SET [StatusCode]={0} WHERE ([Status] LIKE 'DONE%')", (int)TaskStatusCode.Done),
                               // Update Task with 'FAIL' status
                               string.Format("UPDATE [TaskInfo] SET [StatusCode]={0} WHERE ([Status] LIKE 'FAIL%')", (int)TaskStatusCode.Failed),
                               // Update Tasks in all other states
                               string.Format("UPDATE [TaskInfo] SET [StatusCode]={0} WHERE (NOT(([Status] LIKE 'DONE%') OR ([Status] LIKE 'FAIL%')))", (int)TaskStatusCode.Running),
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Renames 'ContainerState' to 'DeviceState' inside the serialized Task text of MoveCvd,
        /// RestoreToNewCvd and ReCaptureToCvd work-queue entries.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.UpgradeMoveCvdWorkTask)]
        public static bool Upgrade20_UpgradeMoveCvdWorkTask(SqlConnection connection)
        {
            // REPLACE does not accept NTEXT, so Task is cast to NVARCHAR(MAX) for the replacement
            // and cast back to NTEXT for the assignment. Every occurrence is replaced, including
            // ones inside longer words; for example, 'ContainerStateInfo' becomes
            // 'DeviceStateInfo'. The type filter is built from the WorkTaskType values cast to
            // short.
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Update Work Queue: Move Cvd Work Task
                                 // Update the serialized state
                                @"UPDATE [WorkQueue]
											SET [Task]= CAST(REPLACE(CAST([Task] as NVARCHAR(MAX)), 'ContainerState', 'DeviceState') as NTEXT) " +
                                    string.Format(@"WHERE [Type] IN ({0}, {1}, {2})", (short)WorkTaskType.MoveCvd, (short)WorkTaskType.RestoreToNewCvd, (short)WorkTaskType.ReCaptureToCvd),
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Drops the DeviceConnectivityStats and CvdSizeStats tables if they exist.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.DeleteCvdSizeStatsAndDeviceConnectivityStatsTables)]
        public static bool Upgrade20_DeleteCvdSizeStatsAndDeviceConnectivityStatsTables(SqlConnection connection)
        {
            // Each DROP is guarded by an IF EXISTS lookup in sys.objects, so a database that lacks
            // either table passes this step unchanged. Both guarded drops are joined into one
            // string, so they form a single entry in the array.
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               "IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[DeviceConnectivityStats]'))" +
                                    "DROP TABLE [dbo].[DeviceConnectivityStats];" +
                               "IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[CvdSizeStats]'))" +
                                    "DROP TABLE [dbo].[CvdSizeStats];",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Adds OperationProgress to Container as a NOT NULL bigint. The DEFAULT 0 is what lets
        /// existing rows take the new column.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade20_AddDeviceOperationProgress)]
        public static bool Upgrade20_AddDeviceOperationProgress(SqlConnection connection)
        {
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Add OperationProgress Column the Container Table
                               "ALTER TABLE [Container] ADD [OperationProgress] [bigint] NOT NULL DEFAULT 0",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Rewrites stored collection filter XML so that field code 250 becomes 240 and 2280
        /// becomes 2270.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade20_UpdateCollectionFilters_UnifiedProgress)]
        public static bool Upgrade20_UpdateCollectionFilters_UnifiedProgress(SqlConnection connection)
        {
            // The match includes both tags, so '<Field>2500</Field>' is not touched by the first
            // REPLACE. The two codes do not feed each other: 240 and 2270 never match the other
            // pattern, so the order of the two statements does not matter.
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Update Collection Filters
                               @"UPDATE [Collection]   SET [Filter] = REPLACE([Filter],'<Field>250</Field>','<Field>240</Field>')",
                               @"UPDATE [Collection]   SET [Filter] = REPLACE([Filter],'<Field>2280</Field>','<Field>2270</Field>')",
                               
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Changes the serialized step name 'CopyFilesFromBIToCvd' to 'CopyFilesFromBiToCvd' in
        /// CreateReferenceCvdFromBi work-queue entries, using the same NTEXT cast round trip as the
        /// MoveCvd rewrite above.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.UpgradeCreateReferenceCvdFromBiWorkTask)]
        public static bool Upgrade20_UpgradeCreateReferenceCvdFromBiWorkTask(SqlConnection connection)
        {
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Update Work Queue: CreateReferenceCvdFromBiWorkTask
                                 // Update the serialized state
                                @"UPDATE [WorkQueue]
											SET [Task]= CAST(REPLACE(CAST([Task] as NVARCHAR(MAX)), 'CopyFilesFromBIToCvd', 'CopyFilesFromBiToCvd') as NTEXT) " +
                                    string.Format(@"WHERE [Type] IN ({0})", (short)WorkTaskType.CreateReferenceCvdFromBi),
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Adds ActivationSid and LocalUserName to UserProfile. Both are nullable, so existing
        /// profiles get NULL and no default value is needed.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade20_UpgradeUserProfileTable)]
        public static bool Upgrade20_UpgradeUserProfileTable(SqlConnection connection)
        {
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Update User Profile table
                               @"ALTER TABLE [UserProfile] ADD [ActivationSid] [nvarchar](100) NULL",
                               @"ALTER TABLE [UserProfile] ADD [LocalUserName] [nvarchar](256) NULL",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Adds a nullable DomainInfo column to Pvd. Existing rows read NULL until they are
        /// written.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade20_AddPvdDomainInfo)]
        public static bool Upgrade20_AddPvdDomainInfo(SqlConnection connection)
        {
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Update Pvd table
                               @"ALTER TABLE [Pvd] ADD [DomainInfo] [nvarchar](MAX) NULL",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Adds a nullable SecurityProducts column to both BaseImage and Pvd.
        /// BaseImage.SecurityProducts must exist before Upgrade20_UpdateBIWithCvdCountView runs,
        /// because that view selects it.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade20_AddSecurityProducts)]
        public static bool Upgrade20_AddSecurityProducts(SqlConnection connection)
        {
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Update Base Image table
                               @"ALTER TABLE [BaseImage] ADD [SecurityProducts] [nvarchar](MAX) NULL",
                               // Update Pvd table
                               @"ALTER TABLE [Pvd] ADD [SecurityProducts] [nvarchar](MAX) NULL",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Adds a nullable OsLicenseType of length 100 to Container, Pvd and BaseImage.
        /// Upgrade25_RaiseOsLicenseTypeLimit later widens all three columns to 256.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade20_AddOSLicenseType)]
        public static bool Upgrade20_AddOSLicenseType(SqlConnection connection)
        {
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Update Containers table
                               @"ALTER TABLE [Container] ADD [OsLicenseType] [nvarchar](100) NULL",
                               // Update Pvds table
                               @"ALTER TABLE [Pvd] ADD [OsLicenseType] [nvarchar](100) NULL",
                               // Update BaseImages table
                               @"ALTER TABLE [BaseImage] ADD [OsLicenseType] [nvarchar](100) NULL",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Redefines BaseImageWithCvdCount to add the OsLicenseType and SecurityProducts columns.
        /// It gives one row per non-obsolete base image, with counts of actual and pending Pvds and
        /// their average compliance.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade20_UpdateBIWithCvdCountView)]
        public static bool Upgrade20_UpdateBIWithCvdCountView(SqlConnection connection)
        {
            // The four SELECTs link each Pvd to a base image through ActualBaseImageId,
            // PendingBaseImageId, ActualLayerId and PendingLayerId. UNION, not UNION ALL, removes
            // identical rows, so a Pvd whose ActualBaseImageId and ActualLayerId both point to
            // base image 5 counts once in CvdsCount. COUNT(column) skips NULLs, so a base image
            // with no Pvds shows 0 and 0. Pending rows carry NULL Compliance, so AVG covers actual
            // Pvds only, and CASE turns an empty average into 0. Obsolete = 'false' converts the
            // string to bit 0.
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Update BaseImageWithCvdCount view
@"ALTER VIEW [dbo].[BaseImageWithCvdCount] AS
        SELECT
            RES.ID, RES.BIID, RES.MajorVersion, RES.MinorVersion, RES.Name, RES.Path, RES.Description, RES.FileCount, RES.ByteCount, RES.CaptureDate, 
            RES.MachineName, RES.BiDriveLetters, RES.OSVersion, RES.OsLicenseType, RES.Vendor,  RES.Laptop, RES.Obsolete, RES.LayerType, RES.SecurityProducts, COUNT(ActualPvdId) AS CvdsCount, 
            COUNT(PendingPvdId) AS PendingCvdsCount, (CASE WHEN AVG(Compliance) IS NULL THEN 0 ELSE AVG(Compliance) END) AS Compliance
            FROM
            ((SELECT	dbo.BaseImage.ID AS ID, dbo.BaseImage.BIID, dbo.BaseImage.MajorVersion, dbo.BaseImage.MinorVersion, dbo.BaseImage.Name, 
		                dbo.BaseImage.Path, dbo.BaseImage.Description, dbo.BaseImage.FileCount, dbo.BaseImage.ByteCount, dbo.BaseImage.CaptureDate, 
		                dbo.BaseImage.MachineName, dbo.BaseImage.BiDriveLetters,  dbo.BaseImage.OSVersion,  dbo.BaseImage.OsLicenseType, dbo.BaseImage.Vendor,  dbo.BaseImage.Laptop, 
		                dbo.BaseImage.Obsolete, dbo.BaseImage.LayerType, dbo.BaseImage.SecurityProducts, ActualPvd.ID AS ActualPvdId, NULL AS PendingPvdId, ActualPvd.Compliance AS Compliance
		                FROM	dbo.BaseImage LEFT OUTER JOIN dbo.Pvd AS ActualPvd ON ActualPvd.ActualBaseImageId = dbo.BaseImage.ID
		                WHERE	(dbo.BaseImage.Obsolete = 'false'))
		                UNION
            (SELECT     dbo.BaseImage.ID, dbo.BaseImage.BIID, dbo.BaseImage.MajorVersion, dbo.BaseImage.MinorVersion, dbo.BaseImage.Name, 
		                dbo.BaseImage.Path, dbo.BaseImage.Description, dbo.BaseImage.FileCount, dbo.BaseImage.ByteCount, dbo.BaseImage.CaptureDate, 
		                dbo.BaseImage.MachineName, dbo.BaseImage.BiDriveLetters, dbo.BaseImage.OSVersion, dbo.BaseImage.OsLicenseType, dbo.BaseImage.Vendor,  dbo.BaseImage.Laptop, 
		                dbo.BaseImage.Obsolete, dbo.BaseImage.LayerType, dbo.BaseImage.SecurityProducts, NULL AS ActualPvdId, PendingPvd.ID AS PendingPvdId, NULL AS Compliance
		                FROM	dbo.BaseImage LEFT OUTER JOIN dbo.Pvd AS PendingPvd ON PendingPvd.PendingBaseImageId = dbo.BaseImage.ID
		                WHERE   (dbo.BaseImage.Obsolete = 'false'))
		                UNION
            (SELECT	dbo.BaseImage.ID AS ID, dbo.BaseImage.BIID, dbo.BaseImage.MajorVersion, dbo.BaseImage.MinorVersion, dbo.BaseImage.Name, 
		                dbo.BaseImage.Path, dbo.BaseImage.Description, dbo.BaseImage.FileCount, dbo.BaseImage.ByteCount, dbo.BaseImage.CaptureDate, 
		                dbo.BaseImage.MachineName, dbo.BaseImage.BiDriveLetters,  dbo.BaseImage.OSVersion, dbo.BaseImage.OsLicenseType, dbo.BaseImage.Vendor,  dbo.BaseImage.Laptop, 
		                dbo.BaseImage.Obsolete, dbo.BaseImage.LayerType, dbo.BaseImage.SecurityProducts, ActualPvd.ID AS ActualPvdId, NULL AS PendingPvdId, ActualPvd.Compliance AS Compliance
		                FROM	dbo.BaseImage LEFT OUTER JOIN dbo.Pvd AS ActualPvd ON ActualPvd.ActualLayerId = dbo.BaseImage.ID
		                WHERE	(dbo.BaseImage.Obsolete = 'false'))
		                UNION
            (SELECT     dbo.BaseImage.ID, dbo.BaseImage.BIID, dbo.BaseImage.MajorVersion, dbo.BaseImage.MinorVersion, dbo.BaseImage.Name, 
		                dbo.BaseImage.Path, dbo.BaseImage.Description, dbo.BaseImage.FileCount, dbo.BaseImage.ByteCount, dbo.BaseImage.CaptureDate, 
		                dbo.BaseImage.MachineName, dbo.BaseImage.BiDriveLetters, dbo.BaseImage.OSVersion, dbo.BaseImage.OsLicenseType, dbo.BaseImage.Vendor,  dbo.BaseImage.Laptop, 
		                dbo.BaseImage.Obsolete, dbo.BaseImage.LayerType, dbo.BaseImage.SecurityProducts, NULL AS ActualPvdId, PendingPvd.ID AS PendingPvdId, NULL AS Compliance
		                FROM	dbo.BaseImage LEFT OUTER JOIN dbo.Pvd AS PendingPvd ON PendingPvd.PendingLayerId = dbo.BaseImage.ID
		                WHERE   (dbo.BaseImage.Obsolete = 'false'))) RES
            GROUP BY RES.ID, RES.BIID, RES.MajorVersion, RES.MinorVersion, RES.Name, RES.Path, RES.Description, RES.FileCount, RES.ByteCount, RES.CaptureDate, 
	                RES.MachineName, RES.BiDriveLetters, RES.OSVersion, RES.OsLicenseType, RES.Vendor,  RES.Laptop, RES.Obsolete, RES.LayerType, RES.SecurityProducts
		",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Widens CommonServerConfiguration.Value to NVARCHAR(MAX) so existing values are kept. No
        /// NULL or NOT NULL is given, so nullability follows the session's ANSI null default.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade20_RemoveCentralConfigSizeLimit)]
        public static bool Upgrade20_RemoveCentralConfigSizeLimit(SqlConnection connection)
        {
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Update CommonServerConfiguration.Value-width
                               @"ALTER TABLE [CommonServerConfiguration] ALTER COLUMN [Value] NVARCHAR(MAX)",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        #endregion // Server 2.0 Upgrade

        #region Version 2.1 Upgrade

        /// <summary>
        /// Makes Pvd.Laptop a nullable bit. Existing true and false values stay as they are.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade21_LaptopColumnNullable)]
        public static bool Upgrade21_LaptopColumnNullable(SqlConnection connection)
        {
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Update Pvd.Laptop
                               @"ALTER TABLE [Pvd] ALTER COLUMN [Laptop] Bit NULL",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        #endregion // Version 2.1 Upgrade

        #region Version 2.5 Upgrade

        /// <summary>
        /// Renames a configuration key, driverLibraryVolumeId to serviceFilesVolumeId, and keeps
        /// its value. A database without that key is left unchanged.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade25_DriverLibVolumeChange)]
        public static bool Upgrade25_DriverLibVolumeChange(SqlConnection connection)
        {
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Rename driverLibraryVolumeId to serviceFilesVolumeId
                               @"UPDATE [CommonServerConfiguration] SET [Name] = 'serviceFilesVolumeId' WHERE [Name] = 'driverLibraryVolumeId'",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Adds CharacteristicsUpdateTime to Container. SQL Server converts DEFAULT 0 on a datetime
        /// to 1900-01-01 00:00, so existing rows start at that time.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade25_AddContainerObjectUpdateTime)]
        public static bool Upgrade25_AddContainerObjectUpdateTime(SqlConnection connection)
        {
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Add Characteristics Update-Time
                               "ALTER TABLE [Container] ADD [CharacteristicsUpdateTime] [datetime] NOT NULL DEFAULT 0",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Creates LicenseKey with an identity ID that starts at 1 and steps by 1, and ties each
        /// key to a base image.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade25_AddLicenseKeyTable)]
        public static bool Upgrade25_AddLicenseKeyTable(SqlConnection connection)
        {
            // The table and its foreign key are created in one string. The FK_LicenseKey_BaseImage
            // constraint requires BiId to match an existing BaseImage.ID, and it blocks deleting a
            // base image that still has license keys.
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
							   //Add license key table
                               @"CREATE TABLE [LicenseKey](
													[ID] [bigint] IDENTITY(1,1) NOT NULL,
													[BiId] [int] NOT NULL,
													[Name] [nvarchar](MAX) NOT NULL,
													[License] [nvarchar](MAX) NULL,
													[Description] [nvarchar](MAX) NULL,
												CONSTRAINT [PK_LicenseKey] PRIMARY KEY([ID]))
												ALTER TABLE [LicenseKey] ADD CONSTRAINT [FK_LicenseKey_BaseImage] FOREIGN KEY([BiId])
												REFERENCES [BaseImage] ([ID])",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Links work-queue entries to TaskInfo rows. TaskId is nullable so existing entries need
        /// no value, and NULL values are not checked by the foreign key.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade25_AddTaskInfoIdToWorkQueue)]
        public static bool Upgrade25_AddTaskInfoIdToWorkQueue(SqlConnection connection)
        {
            // The column is added first and the constraint second, because the constraint refers
            // to the new column.
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
								// Add Foreign Key for TaskId
								@"ALTER TABLE [WorkQueue] ADD [TaskId] [int] NULL",
								@"ALTER TABLE [WorkQueue] ADD CONSTRAINT [FK_WorkQueue_Task] FOREIGN KEY([TaskId]) REFERENCES [TaskInfo] ([ID])",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Widens OsLicenseType from 100 to 256 characters on Container, Pvd and BaseImage.
        /// Widening keeps all stored text.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade25_RaiseOsLicenseTypeLimit)]
        public static bool Upgrade25_RaiseOsLicenseTypeLimit(SqlConnection connection)
        {
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Raise Container.OsLicenseType limit
                               @"ALTER TABLE [Container] ALTER COLUMN [OsLicenseType] NVARCHAR(256)",
                               // Raise Pvd.OsLicenseType limit
                               @"ALTER TABLE [Pvd] ALTER COLUMN [OsLicenseType] NVARCHAR(256)",
                               // Raise BaseImage.OsLicenseType limit
                               @"ALTER TABLE [BaseImage] ALTER COLUMN [OsLicenseType] NVARCHAR(256)",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Changes ServerNode.UpTime to bigint. Existing values convert without loss, and larger
        /// values fit afterward.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade25_ChangeUpTimeType)]
        public static bool Upgrade25_ChangeUpTimeType(SqlConnection connection)
        {
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Set ServerNode.UpTime Type to bigint
                               @"ALTER TABLE [ServerNode] ALTER COLUMN [UpTime] bigint",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Adds a nonclustered index on Assignment.Obsolete. As with the 2.0 indexes, there is no
        /// existence check.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade25_AddIndex)]
        public static bool Upgrade25_AddIndex(SqlConnection connection)
        {
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Create Index for Assignment's by Obsolete flag
                               "CREATE NONCLUSTERED INDEX [IX_Assignment_Obsolete] ON [dbo].[Assignment] ([Obsolete] ASC)",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        #endregion // Version 2.5 Upgrade

        #region Version 3.0 Upgrade

        /// <summary>
        /// Prefixes the serialized 'SerializableState' in MoveCvd work-queue entries to
        /// 'MoveCvdOldSerializableState'. It uses the NTEXT cast round trip, and every occurrence
        /// is replaced, so 'XSerializableState' becomes 'XMoveCvdOldSerializableState'.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade30_UpgradeMoveCvdWorkTask)]
        public static bool Upgrade30_UpgradeMoveCvdWorkTask(SqlConnection connection)
        {
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Update Work Queue: Move Cvd Work Task
                                 // Update the serialized state
                                @"UPDATE [WorkQueue]
											SET [Task]= CAST(REPLACE(CAST([Task] as NVARCHAR(MAX)), 'SerializableState', 'MoveCvdOldSerializableState') as NTEXT) " +
                                    string.Format(@"WHERE [Type] IN ({0})", (short)WorkTaskType.MoveCvd),
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Adds a nullable BranchReflectorId to Container. Upgrade31_AddBranchReflectorIndex builds
        /// its index on this column, so this step must run first.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade30_AddBRColumn)]
        public static bool Upgrade30_AddBRColumn(SqlConnection connection)
        {
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Add BranchReflectorId Column the Container Table
                               "ALTER TABLE [Container] ADD [BranchReflectorId] [bigint] NULL",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Adds NetRate to Container as a NOT NULL bigint. Existing rows take 0 from the default.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade30_AddNetRateColumn)]
        public static bool Upgrade30_AddNetRateColumn(SqlConnection connection)
        {
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Add NetRate Column the Container Table
                               "ALTER TABLE [Container] ADD [NetRate] [bigint] NOT NULL DEFAULT 0",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Updates snapshot-related configuration. The SQL comes from AddArchiveConfigs and
        /// UpgradeArchivePolicy rather than from literals.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade30_UpdateToHourlySnapshot)]
        public static bool Upgrade30_UpdateToHourlySnapshot(SqlConnection connection)
        {
            // Both helpers are called while the array is being built, so their work finishes
            // before any statement is sent. Their strings sit between BEGIN TRANSACTION and COMMIT
            // in that order.
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               // Update Snapshot related Configurations
                               AddArchiveConfigs(),
                               UpgradeArchivePolicy(),
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        #endregion // Version 3.0 Upgrade

        #region Version 3.1 Upgrade

        /// <summary>
        /// Adds nullable FullName and FullOrganizationalUnit columns to AdGroup.
        /// Upgrade31_RecreateAdGroupsTableIndex later fills them and makes them NOT NULL, so this
        /// step must come first.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade31_ExtendAdGroupsTable)]
        public static bool Upgrade31_ExtendAdGroupsTable(SqlConnection connection)
        {
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               @"ALTER TABLE [AdGroup] ADD [FullName] [nvarchar](MAX) NULL",
                               @"ALTER TABLE [AdGroup] ADD [FullOrganizationalUnit] [nvarchar](MAX) NULL",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Indexes Container.BranchReflectorId. The sys.indexes lookup skips creation when
        /// IX_Container_BranchReflectorId already exists, so running this step again is harmless.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade31_AddBranchReflectorIndex)]
        public static bool Upgrade31_AddBranchReflectorIndex(SqlConnection connection)
        {
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
							   // Create Index for BranchReflectorId
                               @"IF NOT EXISTS (SELECT * FROM sys.indexes WHERE object_id = OBJECT_ID(N'[dbo].[Container]') AND name = N'IX_Container_BranchReflectorId')
											BEGIN
											CREATE NONCLUSTERED INDEX [IX_Container_BranchReflectorId] ON [dbo].[Container] ([BranchReflectorId] ASC)
											END
											",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Rebuilds the AdGroup Checksum so that it covers the two new name columns as well.
        /// </summary>
        [SqlUpgradeCommand((int)ServerUpgradeSqlScript.Upgrade31_RecreateAdGroupsTableIndex)]
        public static bool Upgrade31_RecreateAdGroupsTableIndex(SqlConnection connection)
        {
            // The order matters. The index is dropped before its column, and the old Checksum
            // column is dropped before a new one of the same name is added. NULLs become '' before
            // the NOT NULL alters, which would fail on any NULL. The empty strings also matter
            // because concatenating a NULL gives NULL, which would make CHECKSUM NULL. For
            // example, Name 'Ops' with a NULL FullName would otherwise produce a NULL checksum.
            // The computed column is then recreated and its unique index rebuilt.
            string[] commands = new string[] {
                               "BEGIN TRANSACTION",
                               @"DROP INDEX [AdGroup].[IX_AdGroup_Checksum]",
                               @"ALTER TABLE [AdGroup] DROP COLUMN [Checksum]",
                               @"UPDATE [AdGroup] SET [FullName]='' WHERE [FullName] IS NULL",
                               @"UPDATE [AdGroup] SET [FullOrganizationalUnit]='' WHERE [FullOrganizationalUnit] IS NULL",
                               @"ALTER TABLE [AdGroup] ALTER COLUMN [FullName] [nvarchar](MAX) NOT NULL",
                               @"ALTER TABLE [AdGroup] ALTER COLUMN [FullOrganizationalUnit] [nvarchar](MAX) NOT NULL",
                               @"ALTER TABLE [AdGroup] ADD [Checksum] AS CHECKSUM([Name] + [FullName] + [OrganizationalUnit] + [FullOrganizationalUnit] + [Domain])",
                               @"CREATE UNIQUE INDEX [IX_AdGroup_Checksum] ON [AdGroup] ([Checksum] ASC)",
                               "COMMIT",
                           };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        #endregion
    }
}
