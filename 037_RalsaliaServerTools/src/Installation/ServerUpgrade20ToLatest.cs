/*
 * Upgrades an existing SQL Server database schema one numbered step at a time. Each public static
 * method tagged with SqlUpgradeCommand(n) is one step that takes the shared connection and returns
 * true on success. PrepareUpgradeActions finds these steps by reflection and keys them by n;
 * RunUpgrade then invokes every step above the stored database version and up to the requested
 * one, writing the new version after each. Most steps hand a list of T-SQL strings, opened with
 * BEGIN TRANSACTION and closed with COMMIT, to ServerUpgradeUtils.PerformDbCommands. Step order
 * matters: step 4 creates the link table, step 5 fills it from BaseImage.VolumeId, step 6 drops
 * that column, and the Driver table from step 11 must exist before step 13's foreign key points at
 * it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Ralsalia.Server.Tools.Database;

namespace Ralsalia.Server.Tools.Installation
{
    using System.Data;

    public partial class ServerUpgrade20ToLatest
    {
        #region Upgrade Actions

        #region 51 - MSR#802

        /// <summary>
        /// Adds an Assignment.Type column; because it is NOT NULL, the DEFAULT 0 is what lets SQL
        /// Server add it to a table that already has rows, each of which gets 0.
        /// </summary>
        [SqlUpgradeCommand(1)]
        public static bool Upgrade20_AlterAssignmentTable(SqlConnection connection)
        {
            // BEGIN TRANSACTION and COMMIT are separate strings, but SQL Server keeps a
            // transaction open across batches on the same session, so every statement between them
            // shares one transaction.
            var commands = new[]{
                "BEGIN TRANSACTION", 
                "ALTER TABLE [Assignment] ADD [Type] [int] NOT NULL DEFAULT 0",
                "COMMIT",
            };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        #endregion 51 - MSR#802

        #region 52 - Task Processing (LayeredFS)

        /// <summary>
        /// Adds a nullable Pvd.Comment column of up to 150 characters; existing rows get NULL, so
        /// no default is needed.
        /// </summary>
        [SqlUpgradeCommand(2)]
        public static bool Upgrade20_AddPvdComment(SqlConnection connection)
        {
            var commands = new[]{
                "BEGIN TRANSACTION", 
                "ALTER TABLE [Pvd] ADD Comment nvarchar(150) NULL",
                "COMMIT",
            };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        #endregion 52 - Task Processing (LayeredFS)

        #region 53 - BI to multiple Volumes. MSR#806

        #region 53.1

        /// <summary>
        /// Redefines the per-volume summary view so that its counts leave out Pvd rows marked for
        /// removal.
        /// </summary>
        [SqlUpgradeCommand(3)]
        public static bool Upgrade20_ChangeVolumeWithCvdCountView(SqlConnection connection)
        {
            // The PendingRemoval test is in the join condition rather than a WHERE clause, so a
            // volume whose Pvds are all pending removal still appears, with counts of 0.
            // COUNT(Pvds) skips the NULL ids that the outer join produces, and the CASE turns a
            // NULL SUM into 0. For example, a volume with three Pvds, one pending removal, and
            // file counts 10 and 20 on the other two gives CvdsCount 2 and FilesCount 30.
            var commands = new[]{
                "BEGIN TRANSACTION",
				"ALTER VIEW [dbo].[VolumeWithCvdCount] AS\r\n" + 
					"								SELECT RES.ID, RES.Name, RES.Description, RES.Path, RES.Capacity, RES.FreeSpace, COUNT(Pvds) AS CvdsCount, (CASE WHEN SUM(Files) IS NULL THEN 0 ELSE SUM(Files) END) As FilesCount, RES.State, RES.UserState\r\n" + 
					"								FROM         \r\n" +
					"									(SELECT dbo.Volume.ID, dbo.Volume.Name, dbo.Volume.Description, dbo.Volume.Path, dbo.Volume.Capacity, dbo.Volume.FreeSpace, dbo.Volume.State AS State, dbo.Volume.UserState AS UserState, Pvd.ID AS Pvds, Pvd.PvdFileCount AS Files \r\n" + 
					"										FROM dbo.Volume LEFT OUTER JOIN dbo.Pvd AS Pvd ON Pvd.VolumeId = dbo.Volume.ID AND Pvd.PendingRemoval = 'false') RES\r\n" + 
					"								GROUP BY RES.ID, RES.Name, RES.Description, RES.Path, RES.Capacity, RES.FreeSpace, RES.State, RES.UserState\r\n" + 
					"								",
				"COMMIT",
            };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        #endregion 53.1

        #region 53.2

        /// <summary>
        /// Creates a many-to-many link between base images and volumes, replacing the single
        /// BaseImage.VolumeId column that step 6 drops. Both foreign keys must be satisfied when
        /// step 5 inserts rows.
        /// </summary>
        [SqlUpgradeCommand(4)]
        public static bool Upgrade20_BiToVolumeMapping(SqlConnection connection)
        {
            // The link table has no primary key or unique constraint, so nothing at the database
            // level rejects a repeated pair.
            var commands = new[]{
                "BEGIN TRANSACTION", 
				"CREATE TABLE [BaseImage_Volume](\r\n" + 
					"									[baseImage_id] [int] NOT NULL,\r\n" + 
					"									[volume_id] [int] NOT NULL)",
				"ALTER TABLE [BaseImage_Volume] ADD CONSTRAINT [FK_BaseImage_Volume_BaseImage] FOREIGN KEY([baseImage_id]) REFERENCES [BaseImage] ([ID])",
                "ALTER TABLE [BaseImage_Volume] ADD CONSTRAINT [FK_BaseImage_Volume_Volume] FOREIGN KEY([volume_id]) REFERENCES [Volume] ([ID])",
                "COMMIT",
            };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        #endregion 53.2

        #region 53.3

        /// <summary>
        /// Copies each base image's existing single volume into the new link table. It has to run
        /// after step 4 creates the table and before step 6 drops the VolumeId column it reads.
        /// </summary>
        [SqlUpgradeCommand(5)]
        public static bool Upgrade20_PopulateBaseImageVolumes(SqlConnection connection)
        {
            var res = new List<string>();
            // The SELECT reads every BaseImage row; there is no filter, so obsolete images are
            // mapped too.
            string sql = string.Format("SELECT ID, VolumeId FROM BaseImage");
            using (SqlDataAdapter da = new SqlDataAdapter())
            {
                da.SelectCommand = SqlUtils.CreateSqlCommand(connection, sql);
                // All rows are loaded into memory before any INSERT is built, so the reader is
                // finished before PerformDbCommands reuses the connection.
                DataSet ds = SqlUtils.ExecuteDataSetQuery(da, false);
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    // A NULL VolumeId becomes DBNull, whose ToString() is an empty string, so
                    // int.Parse would throw a FormatException; RunUpgrade then catches it and the
                    // whole step fails.
                    int biid = int.Parse(dr["ID"].ToString()), volume = int.Parse(dr["VolumeId"].ToString());
                    var msg = string.Format("Inserting Base Image to Volume mapping record. BIID {0}, VolumeID {1}", biid, volume);
                    Console.WriteLine(msg);
                    // Both values come out of int.Parse, so only digits, plus a sign for
                    // negatives, are put into the SQL text.
                    res.Add(string.Format("INSERT INTO BaseImage_Volume (baseImage_id, volume_id) VALUES ({0}, {1})", biid, volume));
                }
            }
            // Unlike the other steps, this list has no BEGIN TRANSACTION or COMMIT, so each INSERT
            // is sent as its own batch.
            return ServerUpgradeUtils.PerformDbCommands(res, connection);
        }

        #endregion 53.3

        #region 53.4

        /// <summary>
        /// Removes the old single-volume column now that step 5 has copied it into
        /// BaseImage_Volume.
        /// </summary>
        [SqlUpgradeCommand(6)]
        public static bool Upgrade20_DropBaseImageVolumeColumn(SqlConnection connection) {
            // SQL Server refuses to drop a column that a constraint still references, so the
            // FK_BaseImage_Volume constraint is dropped first.
            var commands = new[]{
				"BEGIN TRANSACTION",
				"Alter Table [dbo].[BaseImage] DROP Constraint [FK_BaseImage_Volume]",
				"ALTER Table [dbo].[BaseImage] DROP Column VolumeId",
                "COMMIT",
            };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        #endregion 53.4

        #region 53.5

        /// <summary>
        /// Redefines the base-image summary view without any volume reference, since step 6 removed
        /// BaseImage.VolumeId.
        /// </summary>
        [SqlUpgradeCommand(7)]
        public static bool Upgrade20_ChangeBiWithCvdCountView(SqlConnection connection)
        {
            // Each UNION branch fills only one of ActualPvdId and PendingPvdId and leaves the
            // other NULL; because COUNT and AVG skip NULLs, CvdsCount counts actual Pvds,
            // PendingCvdsCount counts pending ones, and Compliance averages only actual Pvds. For
            // example, two actual Pvds with compliance 80 and 100 and one pending Pvd give 2, 1
            // and 90. Obsolete images are left out.
            var commands = new[]{
                "BEGIN TRANSACTION",
				"Alter VIEW [dbo].[BaseImageWithCvdCount] AS\r\n" + 
					"								SELECT\r\n" + 
					"									RES.ID, RES.BIID, RES.MajorVersion, RES.MinorVersion, RES.Name, RES.Path, RES.Description, RES.FileCount, RES.ByteCount, RES.CaptureDate, \r\n" + 
					"									RES.MachineName, RES.BiDriveLetters, RES.OSVersion, RES.Vendor,  RES.Laptop, RES.Obsolete, COUNT(ActualPvdId) AS CvdsCount, \r\n" + 
					"									COUNT(PendingPvdId) AS PendingCvdsCount, (CASE WHEN AVG(Compliance) IS NULL THEN 0 ELSE AVG(Compliance) END) AS Compliance\r\n" + 
					"									FROM\r\n" + 
					"									((SELECT	dbo.BaseImage.ID AS ID, dbo.BaseImage.BIID, dbo.BaseImage.MajorVersion, dbo.BaseImage.MinorVersion, dbo.BaseImage.Name, \r\n" + 
					"												dbo.BaseImage.Path, dbo.BaseImage.Description, dbo.BaseImage.FileCount, dbo.BaseImage.ByteCount, dbo.BaseImage.CaptureDate, \r\n" + 
					"												dbo.BaseImage.MachineName, dbo.BaseImage.BiDriveLetters,  dbo.BaseImage.OSVersion,  dbo.BaseImage.Vendor,  dbo.BaseImage.Laptop, \r\n" + 
					"												dbo.BaseImage.Obsolete, ActualPvd.ID AS ActualPvdId, NULL AS PendingPvdId, ActualPvd.Compliance AS Compliance\r\n" + 
					"												FROM	dbo.BaseImage LEFT OUTER JOIN dbo.Pvd AS ActualPvd ON ActualPvd.ActualBaseImageId = dbo.BaseImage.ID\r\n" + 
					"												WHERE	(dbo.BaseImage.Obsolete = 'false'))\r\n" + 
					"												UNION\r\n" + 
					"								(SELECT     dbo.BaseImage.ID, dbo.BaseImage.BIID, dbo.BaseImage.MajorVersion, dbo.BaseImage.MinorVersion, dbo.BaseImage.Name, \r\n" + 
					"												dbo.BaseImage.Path, dbo.BaseImage.Description, dbo.BaseImage.FileCount, dbo.BaseImage.ByteCount, dbo.BaseImage.CaptureDate, \r\n" + 
					"												dbo.BaseImage.MachineName, dbo.BaseImage.BiDriveLetters, dbo.BaseImage.OSVersion, dbo.BaseImage.Vendor,  dbo.BaseImage.Laptop, \r\n" + 
					"												dbo.BaseImage.Obsolete, NULL AS ActualPvdId, PendingPvd.ID AS PendingPvdId, NULL AS Compliance\r\n" + 
					"												FROM	dbo.BaseImage LEFT OUTER JOIN dbo.Pvd AS PendingPvd ON PendingPvd.PendingBaseImageId = dbo.BaseImage.ID\r\n" + 
					"												WHERE   (dbo.BaseImage.Obsolete = 'false'))) RES\r\n" + 
					"									GROUP BY RES.ID, RES.BIID, RES.MajorVersion, RES.MinorVersion, RES.Name, RES.Path, RES.Description, RES.FileCount, RES.ByteCount, RES.CaptureDate, \r\n" + 
					"											RES.MachineName, RES.BiDriveLetters, RES.OSVersion,  RES.Vendor,  RES.Laptop, RES.Obsolete",
				"COMMIT",
            };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        #endregion 53.5
        #endregion 53 - BI to multiple Volumes. MSR#806

        #region 54 - Tasks conversion for version 4.0

        /// <summary>
        /// Hands the whole step to TasksUpgrader and returns its result unchanged as the step's
        /// success flag.
        /// </summary>
        [SqlUpgradeCommand(8)]
        public static bool Upgrade20_ConvertRemoveCvdTasks(SqlConnection connection)
        {
            return TasksUpgrader.UpgradeRemoveCvdTasks(connection);
        }

        #endregion

        #region 55 - MSR#812

        #region 55.1

        /// <summary>
        /// Adds pending and actual layer references to Pvd. Their foreign keys point at BaseImage,
        /// so a layer is stored as a BaseImage row.
        /// </summary>
        [SqlUpgradeCommand(9)]
        public static bool Upgrade20_AddAppLayer(SqlConnection connection)
        {
            // The ALTER VIEW comes after the ALTER TABLE statements because it refers to the new
            // PendingLayerId and ActualLayerId columns. The two added UNION branches mean a
            // BaseImage row also counts Pvds that use it as a layer. Because UNION removes
            // duplicate rows, a Pvd that names the same row both as ActualBaseImageId and as
            // ActualLayerId produces identical rows and is counted once.
            var commands = new[] { 
                "BEGIN TRANSACTION", 
				"ALTER TABLE [Pvd] ADD PendingLayerId int NULL",
				"ALTER TABLE [Pvd] ADD ActualLayerId int NULL",
				"ALTER TABLE [Pvd] ADD CONSTRAINT [FK_Pvd_Layer] FOREIGN KEY([PendingLayerId]) REFERENCES [BaseImage] ([ID])",
				"ALTER TABLE [Pvd] ADD CONSTRAINT [FK_Pvd_ActualLayer] FOREIGN KEY([ActualLayerId]) REFERENCES [BaseImage] ([ID])",
				"CREATE NONCLUSTERED INDEX [IX_PendingLayer] ON [dbo].[Pvd] ([PendingLayerId] ASC)",
				"CREATE NONCLUSTERED INDEX [IX_ActualLayer] ON [dbo].[Pvd] ([ActualLayerId] ASC)",
				"ALTER VIEW [dbo].[BaseImageWithCvdCount]\r\n" + 
					"AS\r\n" + 
					"	SELECT\r\n" + 
					"		RES.ID, RES.BIID, RES.MajorVersion, RES.MinorVersion, RES.Name, RES.Path, RES.Description, RES.FileCount, RES.ByteCount, RES.CaptureDate, \r\n" + 
					"		RES.MachineName, RES.BiDriveLetters, RES.OSVersion, RES.Vendor,  RES.Laptop, RES.Obsolete, COUNT(ActualPvdId) AS CvdsCount, \r\n" + 
					"		COUNT(PendingPvdId) AS PendingCvdsCount, (CASE WHEN AVG(Compliance) IS NULL THEN 0 ELSE AVG(Compliance) END) AS Compliance\r\n" + 
					"		FROM\r\n" + 
					"		((SELECT	dbo.BaseImage.ID AS ID, dbo.BaseImage.BIID, dbo.BaseImage.MajorVersion, dbo.BaseImage.MinorVersion, dbo.BaseImage.Name, \r\n" + 
					"					dbo.BaseImage.Path, dbo.BaseImage.Description, dbo.BaseImage.FileCount, dbo.BaseImage.ByteCount, dbo.BaseImage.CaptureDate, \r\n" + 
					"					dbo.BaseImage.MachineName, dbo.BaseImage.BiDriveLetters,  dbo.BaseImage.OSVersion,  dbo.BaseImage.Vendor,  dbo.BaseImage.Laptop, \r\n" + 
					"					dbo.BaseImage.Obsolete, ActualPvd.ID AS ActualPvdId, NULL AS PendingPvdId, ActualPvd.Compliance AS Compliance\r\n" + 
					"					FROM	dbo.BaseImage LEFT OUTER JOIN dbo.Pvd AS ActualPvd ON ActualPvd.ActualBaseImageId = dbo.BaseImage.ID\r\n" + 
					"					WHERE	(dbo.BaseImage.Obsolete = 'false'))\r\n" + 
					"					UNION\r\n" + 
					"		(SELECT     dbo.BaseImage.ID, dbo.BaseImage.BIID, dbo.BaseImage.MajorVersion, dbo.BaseImage.MinorVersion, dbo.BaseImage.Name, \r\n" + 
					"					dbo.BaseImage.Path, dbo.BaseImage.Description, dbo.BaseImage.FileCount, dbo.BaseImage.ByteCount, dbo.BaseImage.CaptureDate, \r\n" + 
					"					dbo.BaseImage.MachineName, dbo.BaseImage.BiDriveLetters, dbo.BaseImage.OSVersion, dbo.BaseImage.Vendor,  dbo.BaseImage.Laptop, \r\n" + 
					"					dbo.BaseImage.Obsolete, NULL AS ActualPvdId, PendingPvd.ID AS PendingPvdId, NULL AS Compliance\r\n" + 
					"					FROM	dbo.BaseImage LEFT OUTER JOIN dbo.Pvd AS PendingPvd ON PendingPvd.PendingBaseImageId = dbo.BaseImage.ID\r\n" + 
					"					WHERE   (dbo.BaseImage.Obsolete = 'false'))\r\n" + 
					"					UNION\r\n" + 
					"		(SELECT	dbo.BaseImage.ID AS ID, dbo.BaseImage.BIID, dbo.BaseImage.MajorVersion, dbo.BaseImage.MinorVersion, dbo.BaseImage.Name, \r\n" + 
					"					dbo.BaseImage.Path, dbo.BaseImage.Description, dbo.BaseImage.FileCount, dbo.BaseImage.ByteCount, dbo.BaseImage.CaptureDate, \r\n" + 
					"					dbo.BaseImage.MachineName, dbo.BaseImage.BiDriveLetters,  dbo.BaseImage.OSVersion,  dbo.BaseImage.Vendor,  dbo.BaseImage.Laptop, \r\n" + 
					"					dbo.BaseImage.Obsolete, ActualPvd.ID AS ActualPvdId, NULL AS PendingPvdId, ActualPvd.Compliance AS Compliance\r\n" + 
					"					FROM	dbo.BaseImage LEFT OUTER JOIN dbo.Pvd AS ActualPvd ON ActualPvd.ActualLayerId = dbo.BaseImage.ID\r\n" + 
					"					WHERE	(dbo.BaseImage.Obsolete = 'false'))\r\n" + 
					"					UNION\r\n" + 
					"		(SELECT     dbo.BaseImage.ID, dbo.BaseImage.BIID, dbo.BaseImage.MajorVersion, dbo.BaseImage.MinorVersion, dbo.BaseImage.Name, \r\n" + 
					"					dbo.BaseImage.Path, dbo.BaseImage.Description, dbo.BaseImage.FileCount, dbo.BaseImage.ByteCount, dbo.BaseImage.CaptureDate, \r\n" + 
					"					dbo.BaseImage.MachineName, dbo.BaseImage.BiDriveLetters, dbo.BaseImage.OSVersion, dbo.BaseImage.Vendor,  dbo.BaseImage.Laptop, \r\n" + 
					"					dbo.BaseImage.Obsolete, NULL AS ActualPvdId, PendingPvd.ID AS PendingPvdId, NULL AS Compliance\r\n" + 
					"					FROM	dbo.BaseImage LEFT OUTER JOIN dbo.Pvd AS PendingPvd ON PendingPvd.PendingLayerId = dbo.BaseImage.ID\r\n" + 
					"					WHERE   (dbo.BaseImage.Obsolete = 'false'))) RES\r\n" + 
					"		GROUP BY RES.ID, RES.BIID, RES.MajorVersion, RES.MinorVersion, RES.Name, RES.Path, RES.Description, RES.FileCount, RES.ByteCount, RES.CaptureDate, \r\n" + 
					"				RES.MachineName, RES.BiDriveLetters, RES.OSVersion,  RES.Vendor,  RES.Laptop, RES.Obsolete\r\n",
				"COMMIT",
            };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        #endregion 55.1

        #endregion 55 - MSR#812

        #region 56 DriverDB

        #region 56.1

        /// <summary>
        /// Grants driver-store permissions to three roles looked up by name: Administrator gets two
        /// permissions, Desktop Engineer and Helpdesk get only ListDriverStore.
        /// </summary>
        [SqlUpgradeCommand(10)]
        public static bool Upgrade20_DriverPermissions(SqlConnection connection)
        {
            // Table names carry a fixed database prefix, so the inserts target that database
            // whatever the connection's current database is. A role that is not found leaves its
            // variable NULL and skips its inserts; TOP 1 picks a single ID if several roles share
            // a name.
            var commands = new[]{
                "BEGIN TRANSACTION",
                @"DECLARE @adminId int;
                        SELECT TOP 1 @adminId = [ID] FROM  [MirageDB].[dbo].[Role] WHERE [Name] = 'Administrator'
                            IF @adminId IS NOT NULL 
                            BEGIN 
                            INSERT INTO [MirageDB].[dbo].[Permission] (Name, RoleId) VALUES ('ListDriverStore',  @adminId )
                            INSERT INTO [MirageDB].[dbo].[Permission] (Name, RoleId) VALUES ('AdministerDriverStore',  @adminId )
                                                        
                            END
                        DECLARE @engId int;
                        SELECT TOP 1 @engId = [ID] FROM  [MirageDB].[dbo].[Role] WHERE [Name] = 'Desktop Engineer'
                            IF @engId IS NOT NULL 
                            BEGIN 
                            INSERT INTO [MirageDB].[dbo].[Permission] (Name, RoleId) VALUES ('ListDriverStore',  @engId )
                                                                        
                            END
                        DECLARE @helpdeskId int;
                        SELECT TOP 1 @helpdeskId = [ID] FROM  [MirageDB].[dbo].[Role] WHERE [Name] = 'Helpdesk'
                            IF @helpdeskId IS NOT NULL 
                            BEGIN 
                            INSERT INTO [MirageDB].[dbo].[Permission] (Name, RoleId) VALUES ('ListDriverStore',  @helpdeskId )                  
                            END
                        ",
                "COMMIT",
            };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        #endregion 56.1

        #region 56.2

        /// <summary>
        /// Creates the Driver table. Its ID is bigint, which is why step 13 declares
        /// Folder_Driver.driver_id as bigint: a foreign key needs matching types.
        /// </summary>
        [SqlUpgradeCommand(11)]
        public static bool Upgrade20_AddDriverTable(SqlConnection connection)
        {
            // LogicalId and Signature are each stored as a High/Low pair of NOT NULL bigint
            // columns. Because the table is new, NOT NULL needs no default here.
            var commands = new[]{
                "BEGIN TRANSACTION",
                @"CREATE TABLE [Driver](
                                                    [ID] [bigint] IDENTITY(1,1) NOT NULL,
									[LogicalIdHigh] [bigint] NOT NULL,
									[LogicalIdLow] [bigint] NOT NULL,
	                                                [ClassGuid] [nvarchar] (250) NULL,
	                                                [ClassName] [nvarchar] (250) NULL,
	                                                [Provider] [nvarchar] (250) NULL,
	                                                [Version] [nvarchar] (250) NULL,
	                                                [Platforms] [nvarchar] (250) NULL,
	                                                [PnpIds] [nvarchar] (max) NULL,
	                                                [Catalogs] [nvarchar] (250) NULL,
	                                                [Date] [datetime] NULL,
	                                                [BootCritical][bit] NULL,
                                                    [ImportDate] [datetime] NOT NULL,
									[SignatureHigh] [bigint] NOT NULL,
									[SignatureLow] [bigint] NOT NULL,
                                                    [InfFileName] [nvarchar] (250) NOT NULL,
                                                CONSTRAINT [PK_Driver] PRIMARY KEY([ID]))",
                "COMMIT",
            };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        #endregion 56.2

        #region 56.3

        /// <summary>
        /// Adds nullable layer id and version columns to UploadCommit; existing rows get NULL.
        /// Unlike the Pvd layer columns in step 9, no foreign key is added.
        /// </summary>
        [SqlUpgradeCommand(12)]
        public static bool Upgrade20_UploadCommitAddLayer(SqlConnection connection)
        {
            var commands = new[]{
                "BEGIN TRANSACTION",
                @"ALTER TABLE [UploadCommit] ADD ActualLayerId int NULL",
                @"ALTER TABLE [UploadCommit] ADD ActualLayerVersionMajor int NULL",
                @"ALTER TABLE [UploadCommit] ADD ActualLayerVersionMinor int NULL",
                "COMMIT"
            };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        #endregion 56.3

        #region 56.4

        /// <summary>
        /// Creates a folder tree and a folder-to-driver link table in a single batch string, so the
        /// foreign keys are added right after both tables exist.
        /// </summary>
        [SqlUpgradeCommand(13)]
        public static bool Upgrade20_AddFolderTable(SqlConnection connection)
        {
            // Parent is nullable so top-level folders can have no parent, while FK_Folder_Parent
            // makes any non-NULL Parent an existing Folder ID.
            var commands = new[]{
                "BEGIN TRANSACTION",
                @"CREATE TABLE [Folder](
	                                                [ID] [int] IDENTITY(1,1) NOT NULL,
	                                                [Name] [nvarchar](100) NOT NULL,
                                                    [Parent] [int] NULL,
                                                 CONSTRAINT [PK_Folder] PRIMARY KEY([ID]))
                                              CREATE TABLE [Folder_Driver](
	                                                [folder_id] [int] NOT NULL,
	                                                [driver_id] [bigint] NOT NULL)

                                                ALTER TABLE [Folder] ADD CONSTRAINT [FK_Folder_Parent] FOREIGN KEY([Parent]) REFERENCES [Folder] ([ID])
                                                ALTER TABLE [Folder_Driver] ADD CONSTRAINT [FK_Folder_Driver_Folder] FOREIGN KEY([Folder_id]) REFERENCES [Folder] ([ID])
                                                ALTER TABLE [Folder_Driver] ADD CONSTRAINT [FK_Folder_Driver_Driver] FOREIGN KEY([Driver_id]) REFERENCES [Driver] ([ID])
                                            ",
                "COMMIT",
            };
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        #endregion 56.4
        #endregion
        #endregion

        #region Public Interface

        /// <summary>
        /// Entry point for a full upgrade: versionWanted caps the highest step applied, and the
        /// optional flag controls the final clean-up.
        /// </summary>
        public static bool Upgrade(SqlConnection sqlConnection, int versionWanted, bool dropDefaultConstraintInTheEnd = true)
        {
            Console.WriteLine("Running upgrade 2.0 ==> 5.x actions");

            // RunUpgrade iterates upgradeActions, so the collection must be filled first.
            PrepareUpgradeActions();
            // Because && short-circuits, default constraints are dropped only after a successful
            // upgrade and only when the flag is true. With the flag false the result is just
            // RunUpgrade's.
            return RunUpgrade(sqlConnection, versionWanted) &&
                   (!dropDefaultConstraintInTheEnd || DropDefaultConstraints(sqlConnection));
        }

        /// <summary>
        /// Writes the highest known version to the database without running any step, and returns a
        /// process exit code: 0 on success, 1 if writing the version failed.
        /// </summary>
        public static int InitOnly(SqlConnection sqlConnection)
        {
            Console.WriteLine("Running in 'init-only' mode");
            // The return value is the highest step number, or 51 if all steps are lower, so a
            // database stamped here counts as already at that version.
            var lastScriptToApply = PrepareUpgradeActions();
            bool ret = ServerUpgradeUtils.SetVersion(sqlConnection, lastScriptToApply);
            if (!ret)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Works out the release version from the step attributes, without touching upgradeActions
        /// or the database.
        /// </summary>
        public static int GetReleaseVersion()
        {
            // 51 is the floor: with only the steps numbered 1 to 13, Math.Max keeps the result at
            // 51.
            int v = 51;
            foreach (var mi in typeof(ServerUpgrade20ToLatest).GetMethods())
            {
                // GetMethods() returns only public methods, so a tagged non-public method would be
                // missed; false means inherited attributes are not searched.
                var attribute = mi.GetCustomAttributes(typeof(SqlUpgradeCommand), false);
                if (attribute.Length > 0)
                {
                    // If a method carried more than one SqlUpgradeCommand, only the first would be
                    // used.
                    var su = (SqlUpgradeCommand)attribute[0];
                    v = Math.Max(su.Version, v);
                }
            }
            return v;
        }

        /// <summary>
        /// Populates the available upgrade actions
        /// </summary>
        public static int PrepareUpgradeActions()
        {
            // Filling only while empty means repeated calls, such as from Upgrade followed by
            // InitOnly, do not add the same version key twice.
            if (!upgradeActions.Any())
            {
                foreach (var mi in typeof(ServerUpgrade20ToLatest).GetMethods())
                {
                    var attribute = mi.GetCustomAttributes(typeof(SqlUpgradeCommand), false);
                    if (attribute.Length > 0)
                    {
                        var su = (SqlUpgradeCommand)attribute[0];
                        // Each step is keyed by its attribute's Version number, which RunUpgrade
                        // then compares with the stored database version.
                        upgradeActions.Add(su.Version, mi);
                    }
                }
            }
            // Appending 51 keeps Max from throwing on an empty sequence and sets the floor: keys 1
            // to 13 give max(1..13, 51) = 51.
            return upgradeActions.Select(upgradeAction => upgradeAction.Key).Concat(new[] { 51 }).Max();
        }

        #endregion Public Interface

        #region Private Methods

        /// <summary>
        /// The main upgrade sequence
        /// </summary>
        private static bool RunUpgrade(SqlConnection connection, int versionWanted)
        {
            try
            {
                // GetVersion reports failure as -1, which is checked before the supported-range
                // test.
                int currentVersion = ServerUpgradeUtils.GetVersion(connection);
                if (currentVersion == -1)
                {
                    Console.WriteLine("Error getting server version, aborting upgrade");
                    return false;
                }
                // Stored versions below 51 are rejected outright, before any step runs.
                if (currentVersion < 51)
                {
                    Console.WriteLine("Database upgrade for versions prior to {0} are not supported",
                            51);
                    return false;
                }
                Console.WriteLine("Found existing version: {0}", currentVersion);
                // Steps run in the order the collection enumerates its keys; each one is judged on
                // its own by the test below.
                foreach (var upgradeAction in upgradeActions)
                {
                    var v = upgradeAction.Key;
                    var m = upgradeAction.Value;
                    // A step runs only if it lies above the stored version and at or below the
                    // target; for example, with a stored version of 51 and versionWanted 54, steps
                    // 52, 53 and 54 run, and 51 and 55 are skipped.
                    if (v > currentVersion && v <= versionWanted)
                    {
                        Console.WriteLine("Upgrading to version {0}", v);
                        // The steps are static, so the target is null. An exception thrown inside
                        // a step reaches the catch below wrapped in a TargetInvocationException.
                        object res = m.Invoke(null, new object[] { connection });
                        // The cast assumes every tagged method returns bool, as the steps shown
                        // do; any other return type would throw here.
                        bool b = (bool)res;
                        if (!b)
                        {
                            Console.WriteLine("Failed to run upgrade action, terminating upgrade sequence");
                            return false;
                        }
                        // The version is saved after each step, so a later failure leaves the
                        // database recording the last completed step, and a rerun resumes from
                        // there.
                        if (!ServerUpgradeUtils.SetVersion(connection, v))
                        {
                            // At this point the step's schema changes are already applied, but the
                            // stored version does not include them, so a rerun would try the same
                            // step again.
                            Console.WriteLine(
                                "Setting DB version failed.\nDB is in the inconsistent state. Try to manually set version to {0}.",
                                v);
                            return false;
                        }
                        // Keeps the in-memory version in step with the one just written to the
                        // database.
                        currentVersion = v;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Printing the exception itself includes its type, message and stack trace, not
                // just the message.
                Console.WriteLine("Upgrade failed. {0}", e);
                return false;
            }
        }

        /// <summary>
        /// Drop default constraints from columns so that we dont allow db objects with empty values (The constraints were initially created to populate the existing values in the DB)
        /// </summary>
        private static bool DropDefaultConstraints(SqlConnection connection)
        {
            Console.WriteLine("Dropping default constraints.");
            // Any failure here makes Upgrade return false even though every upgrade step already
            // succeeded and its version was recorded.
            if (!DropAllDefaultConstraints(connection))
            {
                Console.WriteLine("Failed to drop default constraints.");
                return false;
            }

            return true;
        }


        #endregion Private Methods
    }
}
