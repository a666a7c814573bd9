/*
 * Applies database schema upgrade steps 285 to 298 to a SQL Server database. Each step is a static
 * method tagged with SqlUpgradeCommand and its number; it takes an open SqlConnection and returns
 * a bool. Each step that does work builds an ordered array of T-SQL strings, opened by BEGIN
 * TRANSACTION and closed by COMMIT, and returns the result of ServerUpgradeUtils.PerformDbCommands
 * for that array. Steps 290, 296 and 297 only return DoNotRemoveThisStep(). Some steps rely on
 * earlier ones: 289 reads the Invisible column added by 288, and 298 reads VolumeHaveEnoughSpace
 * added by 295.
 */
using System;
using System.Data.SqlClient;
using System.Linq;

namespace Ralsalia.Server.Tools.Installation
{
    public partial class ServerUpgrade20ToLatest
    {
        #region Upgrade Functions

        /// <summary>
        /// Replaces CvdMigrationDownloadStatusView with a view that gives one row per Pvd having a
        /// non-obsolete type 85 assignment, with a status of 1, 2 or 3.
        /// </summary>
        [SqlUpgradeCommand(285)]
        public static bool Upgrade55_UpdateCvdDownladOnlyStatusViewAfterAssignmentTypeUpdate_FixFlagsAgain(SqlConnection connection)
        {
            // DROP and CREATE VIEW are separate strings because CREATE VIEW must be the first
            // statement in its T-SQL batch. The app layer subquery maps each type 86 assignment to
            // 2 or 3, or 1 for any other status, and takes the MIN. Example: layers with statuses
            // 3 and 0 map to 3 and 2, giving MIN 2; with BI status 1 the view returns 2. If any
            // layer has status 6 the MIN is 1, so every branch fails and the result is 1. BI
            // status 3 with no layers gives ISNULL(NULL, 3) = 3. A BI status of 7 falls to ELSE 1.
            var commands = new[]
            {
                "BEGIN TRANSACTION",
                @"IF OBJECT_ID ('CvdMigrationDownloadStatusView', 'view') IS NOT NULL
					DROP VIEW [dbo].[CvdMigrationDownloadStatusView]",
				@"CREATE VIEW [dbo].[CvdMigrationDownloadStatusView]

						/*
							The range of possible statuses:
								Downloading [2], Done [3], Failed [1]
							The state machine is:
								Return Cancelled when the BI’s status is cancelled
								Return Failed when:
									The BI’s status is one of the following: (Rejected, Blocked, Total)
									At least one of the app layers has one of the following statuses: (Rejected, Blocked, Total)
								Return Downloading when the BI’s status is downloading and none of the App layers are failed (see above)
								Return Done when the BI’s status is done and none of the App layers are failed (see above) or downloading

							Return status:
								1 - Failed
								2 - Downloading
								3 - Done

						DECLARE @PendingStaus int = 0
						DECLARE @DownloadingStaus int = 1
						DECLARE @ComittingStaus int = 2
						DECLARE @DoneStaus int = 3
						DECLARE @BlockedStaus int = 4
						DECLARE @ThrottledStaus int = 5
						DECLARE @RejectedStaus int = 6
						DECLARE @CancelledStaus int = 7
						DECLARE @TotalStaus int = 8
						DECLARE @PendingBICopyStaus int = 9
						*/

						AS

						select CASE WHEN bi.[Status] in (1, 9, 0,5) AND ISNULL(appLayersStatus.AppLayerStatus, 3) >= 2 THEN 2
										WHEN bi.[Status] = 3 and ISNULL(appLayersStatus.AppLayerStatus, 3) >= 2 THEN ISNULL(appLayersStatus.AppLayerStatus, 3)
										ELSE 1
										END as MigrationDownloadOnlyStatus, p.id from dbo.Pvd p
						inner join dbo.Assignment bi on bi.PvdId=p.ID and bi.Type=85 and Obsolete=0
						LEFT OUTER JOIN 
						(
							select pvdid parentCVDId, MIN(CASE WHEN [Status] in (0, 1, 9, 5) THEN 2
																	   WHEN [Status] in (3, 7) THEN 3
																	   ELSE 1
																	   END) as AppLayerStatus
							from dbo.Assignment where [Type] = 86 and Obsolete = 0
							GROUP BY PvdId
						) appLayersStatus on appLayersStatus.parentCVDId = p.ID
						",
			"COMMIT"
            };

            // The step's success flag is whatever PerformDbCommands reports for this command list.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        [SqlUpgradeCommand(286)]
        public static bool Upgrade55_UpdateOsMigrationReportFuncAfterAssignmentTypeUpdate_Again(SqlConnection connection)
        {
            // The IF EXISTS check matches every function type code, so whatever kind of function
            // has this name is dropped first. In-progress counts distinct Pvds with a TrnType 13
            // transaction whose Starttime is strictly inside the window. Complete uses EndTime
            // inside the window with TrnStatus 0. Pending counts only while @endtime is earlier
            // than GetUTCDate(); for a window that ends in the future it yields 0.
            var commands = new[]
                {
                    "BEGIN TRANSACTION",
                    @"IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Func_Report_OSMig_Details]') AND type in (N'FN', N'IF', N'TF', N'FS', N'FT'))
						DROP FUNCTION [dbo].[Func_Report_OSMig_Details]",
					@"CREATE FUNCTION  [dbo].[Func_Report_OSMig_Details]
					                            (
						                            @starttime datetime,
						                            @endtime datetime,
						                            @fromtime datetime
					                            )
					                            RETURNS Table
					                            AS
					                            RETURN 
					                            (
						                            select @startTime as starttime, 
						                            @endTime as endtime, 
						                            (select count(distinct(PvdId)) from [DataTransaction] where TrnType = 13 and @startTime < Starttime and Starttime < @endTime) as OSMigInProgress, 
						                            (select count(distinct(pvd.id)) From [Assignment] assignment join [Pvd] pvd on assignment.PvdId=Pvd.ID join [TaskInfo] taskinfo 
                                                    on taskinfo.Id=assignment.TaskId where taskinfo.name =  20 and taskinfo.obsolete = 0 and assignment.[type] = 69 and 
                                                    assignment.[status] in (1,2,5,9) and taskinfo.starttime < @endTime and @endtime < GetUTCDate()) as OSMigPending, 
						                            (select count(distinct(PvdId)) FROM [DataTransaction] where TrnType = 13 and @startTime < EndTime and EndTime < @endTime and TrnStatus=0) as OSMigComplete
					                            )
			                            ",
                    "COMMIT"
                };

            // Returns the bool from PerformDbCommands as the outcome of step 286.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Creates LayerGroupWithBaselayerView, which gives every LayerGroup row the name, ID and
        /// version of its LayerType 0 layer.
        /// </summary>
        [SqlUpgradeCommand(287)]
        public static bool Upgrade55_CreateLayerGroupWithBaseLayerView(SqlConnection connection)
        {
            // Unlike steps 285 and 289 there is no drop beforehand, so this CREATE VIEW expects
            // the view not to exist yet. Groups with no matching base layer still appear, because
            // of the outer join to the CTE, with NULL baselayer columns.
            var commands = new[]
                {
                    "BEGIN TRANSACTION",
                    @"CREATE VIEW [dbo].[LayerGroupWithBaselayerView]
                    AS
                    WITH baselayer_layergroup AS 
                        (SELECT dbo.LayerGroup_BaseImage.group_id, dbo.BaseImage.Name AS baselayerName, dbo.BaseImage.ID AS baselayerId, 
                                dbo.BaseImage.MajorVersion AS baselayerMajorVersion, dbo.BaseImage.MinorVersion AS baselayerMinorVersion
                         FROM   dbo.LayerGroup_BaseImage 
                        LEFT OUTER JOIN dbo.BaseImage ON dbo.LayerGroup_BaseImage.layer_id = dbo.BaseImage.ID
                        WHERE (dbo.BaseImage.LayerType = 0))
                    SELECT dbo.LayerGroup.ID, dbo.LayerGroup.Name, dbo.LayerGroup.Description, dbo.LayerGroup.Obsolete, baselayer_layergroup_1.baselayerName, 
                           baselayer_layergroup_1.baselayerId, baselayer_layergroup_1.baselayerMajorVersion, baselayer_layergroup_1.baselayerMinorVersion
                    FROM  dbo.LayerGroup 
                    LEFT OUTER JOIN baselayer_layergroup AS baselayer_layergroup_1 ON dbo.LayerGroup.ID = baselayer_layergroup_1.group_id",
                    "COMMIT"
                };

            // Returns the bool from PerformDbCommands as the outcome of step 287.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Adds the Invisible flag to BaseImage. Step 289's view selects it, so this step has to
        /// run first.
        /// </summary>
        [SqlUpgradeCommand(288)]
        public static bool Upgrade55_AddingInvisibleColumnToBaseImage(SqlConnection connection)
        {
            // Since the column is NOT NULL with DEFAULT 0, SQL Server fills 0 into every existing
            // BaseImage row.
            var commands = new[]
                {
                    "BEGIN TRANSACTION",
                    @"ALTER TABLE [BaseImage] ADD [Invisible] [bit] NOT NULL DEFAULT 0",
                    "COMMIT"
                };

            // Returns the bool from PerformDbCommands as the outcome of step 288.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Rebuilds BaseImageWithCvdCount so that each layer's details are listed with counts of
        /// assigned and pending CVDs and an average compliance.
        /// </summary>
        [SqlUpgradeCommand(289)]
        public static bool Upgrade55_BaseImageWithcvdCountView(SqlConnection connection)
        {
            // UNION merges three sets. Base layers (LayerType 0) are scored from
            // Pvd.ActualBaseImageId (2) and PendingBaseImageId (1). App layers are scored from
            // Cvd_BaseImage.LayerStatus 0 (2) and 1 (1). App layers with no Cvd_BaseImage row get
            // zero counts. A per-CVD ComplexSum of 3 (actual plus pending) or 2 counts as
            // assigned, and 1 counts as pending. Example: two actual CVDs with compliance 80 and
            // 60 give 140 / 2 = 70. With no samples, NULLIF makes the average NULL, which the
            // outer CASE turns into 0.
            var commands = new[]
                {
                    "BEGIN TRANSACTION",
                    @"IF OBJECT_ID ('BaseImageWithCvdCount', 'view') IS NOT NULL DROP VIEW [dbo].[BaseImageWithCvdCount]",
					@"CREATE VIEW [dbo].[BaseImageWithCvdCount]
					AS
					SELECT Details.ID, Details.BIID, Details.MajorVersion, Details.MinorVersion, Details.Name, Details.Path, Details.Description, 
						   Details.FileCount, Details.ByteCount, Details.CaptureDate, Details.MachineName, Details.BiDriveLetters, Details.OSVersion, 
						   Details.OsLicenseType, Details.Vendor,  Details.Laptop, Details.Obsolete, Details.Invisible, Details.LayerType, Details.SecurityProducts, 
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
									WHERE BaseImage.LayerType = 0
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
									WHERE BaseImage.LayerType > 0 AND RelateA.layer_id = BaseImage.ID AND RelateA.cvd_id = Pvd.ID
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
							  WHERE BaseImage.LayerType > 0 AND Cvd_BaseImage.layer_id IS NULL)
						 )
						 RES
					JOIN BaseImage AS Details ON Details.ID = RES.LayerId",
                    "COMMIT"
                };

            // Returns the bool from PerformDbCommands as the outcome of step 289.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Keeps upgrade number 290 bound to a method. The VolumeWithCvdCount view is built in step
        /// 293.
        /// </summary>
        [SqlUpgradeCommand(290)]
        public static bool Upgrade55_VolumeWithcvdCountView(SqlConnection connection)
        {
			// Returns DoNotRemoveThisStep() as this step's result.
			return DoNotRemoveThisStep();
        }

        /// <summary>
        /// Creates the UserPreference table of name/value strings keyed by Sid.
        /// </summary>
        [SqlUpgradeCommand(291)]
        public static bool Upgrade55_CreateUserPreferenceTable(SqlConnection connection)
        {
            // The nonclustered index on Sid backs lookups by Sid. No unique constraint covers Sid
            // and Name, so the schema allows one Sid to have several rows with the same Name.
            var commands = new[]
                {
                    "BEGIN TRANSACTION",
                    @"CREATE TABLE UserPreference(
	                [ID] [bigint] IDENTITY(1,1) NOT NULL,
	                [Sid] [nvarchar](256) NOT NULL,
	                [Name] [nvarchar](260) NOT NULL,	
	                [Value] [nvarchar](MAX) NOT NULL,
                 CONSTRAINT [PK_UserPreference] PRIMARY KEY([ID]))",
                    @"CREATE NONCLUSTERED INDEX [IX_UserPreference_Sid] ON [dbo].[UserPreference] ([Sid] ASC)",
                    "COMMIT"
                };

            // Returns the bool from PerformDbCommands as the outcome of step 291.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Adds a ProgramFilesHash uniqueidentifier to ContainerObjects.
        /// </summary>
        [SqlUpgradeCommand(292)]
        public static bool Upgrade55_AddProgramFilesHash(SqlConnection connection)
        {
            // string.Format writes Guid.Empty into the DEFAULT clause, so existing and newly
            // inserted rows that have no value get Guid.Empty.
            var commands = new[]
                {
                    "BEGIN TRANSACTION",
                    string.Format("ALTER TABLE [ContainerObjects] ADD [ProgramFilesHash] [uniqueIdentifier] NOT NULL DEFAULT '{0}'",Guid.Empty),
                    "COMMIT"
                };

            // Returns the bool from PerformDbCommands as the outcome of step 292.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

		/// <summary>
		/// Replaces any existing VolumeWithCvdCount view with one built only from Volume, Pvd and
		/// CommonServerConfiguration. It does not use MongoServerNodes.VolumeId, which step 294
		/// drops.
		/// </summary>
		[SqlUpgradeCommand(293)]
		public static bool Upgrade55_RemoveVolumeIdInMongoServerNodeForVolumeWithCvdCount(SqlConnection connection)
        {
			// CvdsCount and FilesCount include only Pvds with a VolumeId and PendingRemoval false;
			// ISNULL turns volumes with none into 0. VolumeType is 2 times the number of
			// serviceFilesVolumeId settings that equal the volume ID. Example: with the setting
			// '7', volume 7 gets 2 and other volumes get 0.
			var commands = new[]
					{
						"BEGIN TRANSACTION",
						@"IF OBJECT_ID ('VolumeWithCvdCount', 'view') IS NOT NULL DROP VIEW [dbo].[VolumeWithCvdCount]",
						@"CREATE VIEW [dbo].[VolumeWithCvdCount]
					AS
					SELECT v.ID, v.Name, v.Description, v.Path, v.Capacity, v.FreeSpace, ISNULL(VolumeStats.CvdsCount, 0) AS CvdsCount, 
								ISNULL(VolumeStats.Files, 0) AS FilesCount, ServiceVolume.IsUsmtVolume as VolumeType, v.State, v.UserState
							FROM Volume AS v
							LEFT OUTER JOIN   
								(SELECT VolumeId, COUNT(*) AS CvdsCount, SUM(PvdFileCount) AS Files
									FROM Pvd
									WHERE VolumeId IS NOT NULL
									AND PendingRemoval = 'false'
									GROUP BY VolumeId) AS VolumeStats
								ON v.ID = VolumeStats.VolumeId
							LEFT OUTER JOIN
								(SELECT ID, 2 * COUNT(sv.ServiceVolumeId) AS IsUsmtVolume
									FROM Volume
									LEFT OUTER JOIN
										(SELECT CAST(Value as int) as ServiceVolumeId
											FROM CommonServerConfiguration
										WHERE Name = 'serviceFilesVolumeId') AS sv
									ON Volume.ID = sv.ServiceVolumeId
									GROUP BY Volume.ID) AS ServiceVolume
								ON v.ID = ServiceVolume.ID",
						"COMMIT"
					};

			// Returns the bool from PerformDbCommands as the outcome of step 293.
			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

		/// <summary>
		/// Removes the VolumeId column from MongoServerNodes, after step 293 has rebuilt
		/// VolumeWithCvdCount without it.
		/// </summary>
		[SqlUpgradeCommand(294)]
		public static bool Upgrade55_RemoveVolumeIdFromMongoServerNode(SqlConnection connection)
        {
            // A single ALTER inside the transaction. Steps that come later must not reference
            // VolumeId.
            var commands = new[]
                {
                    "BEGIN TRANSACTION",
                    @"ALTER TABLE [MongoServerNodes] DROP COLUMN [VolumeId]",
                    "COMMIT"
                };

			// Returns the bool from PerformDbCommands as the outcome of step 294.
			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

		/// <summary>
		/// Adds disk space fields to MongoServerNodes. Step 298's view reads VolumeHaveEnoughSpace.
		/// </summary>
		[SqlUpgradeCommand(295)]
		public static bool Upgrade55_AddVolumeDetailsToMongoServerNode(SqlConnection connection)
        {
            // The byte counts can be NULL and stay NULL until they are written.
            // VolumeHaveEnoughSpace is NOT NULL DEFAULT 1, so existing nodes read as having enough
            // space.
            var commands = new[]
                {
                    "BEGIN TRANSACTION",
                    @"ALTER TABLE MongoServerNodes ADD [FreeAvailableBytes] bigint NULL,
					[TotalAvailableBytes] bigint NULL,
					[VolumeHaveEnoughSpace] bit NOT NULL DEFAULT 1",
                    "COMMIT"
                };

			// Returns the bool from PerformDbCommands as the outcome of step 295.
			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

		/// <summary>
		/// Keeps upgrade number 296 bound to a method. The CombinedMgmtNode view is built in step
		/// 298.
		/// </summary>
		[SqlUpgradeCommand(296)]
		public static bool Upgrade55_AddNotEnoughDiskSpaceToCombinedMgmtNodeView(SqlConnection connection)
        {
			// Returns DoNotRemoveThisStep() as this step's result.
			return DoNotRemoveThisStep();
        }

		/// <summary>
		/// Keeps upgrade number 297 bound to a method, like step 296.
		/// </summary>
		[SqlUpgradeCommand(297)]
		public static bool Upgrade55_AddsuspsendedUploadsToCombinedMgmtNodeView(SqlConnection connection)
        {
			// Returns DoNotRemoveThisStep() as this step's result.
			return DoNotRemoveThisStep();
        }

		/// <summary>
		/// Rebuilds CombinedMgmtNode, which gives one row per live management server and
		/// MongoServerNodes match, with a computed Status.
		/// </summary>
		[SqlUpgradeCommand(298)]
		public static bool Upgrade55_AddSuspendedUploadsToCombinedMgmtNodeViewButAfterMongoDownStatus(SqlConnection connection)
        {
			// The CASE takes the first branch that matches. A node's own full volume gives 4 even
			// when Up is 0. Otherwise Up 0 gives 0. If any non-arbiter node of a live management
			// server lacks space, the result is 5. Then Up 1 with MongoServiceStatus 4 gives 1,
			// and any other status gives 3, and Up 2 gives 2. With Up 1 and a NULL
			// MongoServiceStatus, both comparisons are unknown, so Status ends as NULL. A NULL
			// mongo.ServiceName fails NOT LIKE, so servers without a MongoServerNodes row are left
			// out.
			var commands = new[]
                {
                    "BEGIN TRANSACTION",
					@"IF OBJECT_ID ('CombinedMgmtNode', 'view') IS NOT NULL
											DROP VIEW [dbo].[CombinedMgmtNode]",
					@"CREATE VIEW [dbo].[CombinedMgmtNode]
											AS
												SELECT mgmt.ID as ID, mgmt.Server as Name, 
													CASE 
													WHEN mongo.VolumeHaveEnoughSpace = 0 THEN 4
                                                            WHEN mgmt.Up = 0 THEN 0
															WHEN (select count(1) as numDownNodes from MongoServerNodes as msn
																	join ServerNode as sn on sn.ID = msn.ServerId
																where msn.VolumeHaveEnoughSpace = 0 
																	and sn.Management=1 
																	AND sn.Obsolete=0 
																	AND msn.ServiceName NOT LIKE '%Arbiter%') > 0 THEN 5
															WHEN mgmt.Up = 1 AND mongo.MongoServiceStatus = 4 THEN 1
															WHEN mgmt.Up = 1 AND mongo.MongoServiceStatus <> 4 THEN 3
															WHEN mgmt.Up = 2 THEN 2
														END as Status,    
															mgmt.Cpu as Cpu, mgmt.UsedMemory as Ram, mgmt.TotalRam as TotalRam, mgmt.Version as Version, mongo.VolumePath as MongoVolumePath
												from dbo.ServerNode mgmt
												LEFT OUTER JOIN dbo.MongoServerNodes mongo on mgmt.ID = mongo.ServerId
												WHERE mgmt.Management=1 AND mgmt.Obsolete=0 AND mongo.ServiceName NOT LIKE '%Arbiter%'
											",
                    "COMMIT"
                };

			// Returns the bool from PerformDbCommands as the outcome of step 298.
			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        #endregion
    }
}
