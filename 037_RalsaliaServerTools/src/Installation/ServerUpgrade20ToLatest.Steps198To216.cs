/*
 * Defines upgrade steps 198 through 216 of the partial class ServerUpgrade20ToLatest. Each step is
 * a static method tagged with SqlUpgradeCommand that builds an array of T-SQL statements and
 * passes it, with the caller's SqlConnection, to ServerUpgradeUtils.PerformDbCommands, returning
 * that call's boolean. Every array has BEGIN TRANSACTION as its first entry and COMMIT as its
 * last, so the statements between them are meant to take effect together on that one connection.
 * Later steps rely on earlier schema: the RvmInstanceView text at 203 and 207 reads columns added
 * at 201 and 206 and calls the GetInstanceMode signature set at 203. None of these methods reads
 * or writes class fields, so the database schema is the only thing linking them.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Management;
using System.Management.Instrumentation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using Ralsalia.Common;
using Ralsalia.Server.Common;

namespace Ralsalia.Server.Tools.Installation
{
	public partial class ServerUpgrade20ToLatest
	{
		#region 5.2 upgrade methods

		/// <summary>
		/// Redefines BaseImageWithCvdCount so each layer row carries its Details columns, Obsolete
		/// included, beside assigned and pending counts and an average compliance. The view does
		/// not filter on Obsolete, so obsolete layers stay listed with the flag set. Compliance is
		/// the sum of Pvd.Compliance over assigned rows divided by their count. NULLIF turns a zero
		/// count into NULL and the outer CASE then reports 0, so a base image whose LEFT OUTER JOIN
		/// found no Pvd shows both counts and Compliance as 0.
		/// </summary>
		[SqlUpgradeCommand(198)]
		public static bool Upgrade52_BaseCvdInfoIncludesObselete(SqlConnection connection)
		{
			// Three branches are unioned, chosen by LayerType. LayerType 0 weighs Pvd rows by
			// ActualBaseImageId (2) and PendingBaseImageId (1). LayerType above 0 weighs
			// Cvd_BaseImage rows by LayerStatus 0 (2) or 1 (1). The third branch gives zero counts
			// to layers above 0 that have no relation rows. A Pvd whose actual and pending ids
			// both match scores 2 + 1 = 3 and counts as assigned; pending alone scores 1 and
			// counts as pending. Layers with a negative LayerType match no branch and are absent.
			var commands = new string[]
                {
                    "BEGIN TRANSACTION",
					@"ALTER VIEW [dbo].[BaseImageWithCvdCount]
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

			// PerformDbCommands gets the array in the order written and the caller's connection,
			// and its boolean comes back unchanged as the step's result. Every step below ends the
			// same way.
			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
		}


		/// <summary>
		/// Adds a nullable uniqueidentifier VmId to Container. Existing rows get NULL, so no
		/// default is needed, and readers must allow a missing value.
		/// </summary>
		[SqlUpgradeCommand(199)]
		public static bool Upgrade52_AddVmInContainer(SqlConnection connection)
		{
			var commands = new string[]
                {
                    "BEGIN TRANSACTION",
                    @"ALTER TABLE [Container] Add [VmId] [uniqueidentifier] null",
                    "COMMIT"
                };

			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
		}

		/// <summary>
		/// Links a source VM to a Container row through a new DeviceId column.
		/// </summary>
		[SqlUpgradeCommand(200)]
		public static bool Upgrade52_AddContainerInSourceVm(SqlConnection connection)
		{
			// The column is added before the foreign key that references it, because the
			// constraint cannot be declared on a column that does not yet exist. Since DeviceId is
			// nullable, source VMs may stay unlinked. Once the key exists, any non-NULL value
			// written must match an existing Container.ID.
			var commands = new string[]
                {
                    "BEGIN TRANSACTION",
                    @"ALTER TABLE [RvmSourceVm] Add [DeviceId] [bigint] null",
                    @"ALTER TABLE [RvmSourceVm] ADD CONSTRAINT [FK_RvmSourceVm_Container] FOREIGN KEY([DeviceID]) REFERENCES [Container] ([ID])",
                    "COMMIT"
                };

			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
		}

		/// <summary>
		/// Adds an Obsolete flag to RvmInstance and exposes it through RvmInstanceView.
		/// </summary>
		[SqlUpgradeCommand(201)]
		public static bool Upgrade52_AddObsoleteInInstance(SqlConnection connection)
		{
			// The new bit column is NOT NULL with DEFAULT 0, so SQL Server writes 0 into every
			// existing RvmInstance row and no instance becomes obsolete through the upgrade. The
			// view is redefined in the same batch with Obsolete as its last column, while it still
			// calls GetInstanceMode with three arguments.
			var commands = new string[]
                {
                    "BEGIN TRANSACTION",
                    @"ALTER TABLE [RvmInstance] Add [Obsolete] [bit] NOT NULL DEFAULT 0",
					@"ALTER VIEW [dbo].[RvmInstanceView]
                                            AS
	                                            SELECT  ID, Guid, UserId,
                                                   BytesDownloaded,BytesTotal,Progress,SecondsElapsed,[dbo].[GetInstanceMode] (ExpirationDate,CacheExpirationDate,Mode) As Mode,Retries,LastSync,SourceVmId,Revoked,
                                                   RevokingUser,RevokingTime,LastPolicyUpdateTime,ExpirationDate,ActivationDate,AllowUsb,AllowFileCopyOperations,AllowFileDragDropOperations,CacheExpirationDate,
                                                   RequirePasswordChange,ServerPolling,ServerPollingUnits,CacheLifetime,ServerUrl,ExpirationMsg,ShowWarningMsg,WarningMsgText,WarningMsgTime,
                                                   Version,UploadPolicyId,BaseImageId,PvdId,Domain,DomainAdmin,AdminPassword,Pattern,DjoinBlob,Obsolete
  
	                                            FROM  dbo.RvmInstance",
                    "COMMIT"
                };

			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
		}

		/// <summary>
		/// Both WebReportContainer steps, this one and 205, add nullable columns, so existing
		/// report containers keep NULL for the interval and start time until they are written.
		/// </summary>
		[SqlUpgradeCommand(202)]
		public static bool Upgrade52_AddIntervalColumnToWebReportContainerTable(SqlConnection connection)
		{
			var commands = new string[]
                {
                    "BEGIN TRANSACTION",
                    @"ALTER TABLE [WebReportContainer] ADD [IntervalByDays] [int] NULL",
                    "COMMIT"
                };

			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
		}

		[SqlUpgradeCommand(203)]
		public static bool Upgrade52_AlterGetInstanceModeFunction(SqlConnection connection)
		{
			// The checks run in order. @obsolete = 1 returns 32768 whatever else is set. Mode 8 or
			// 16384 is returned unchanged. Otherwise a past expirationDate gives 16384, else a
			// past cacheExpirationDate gives 16, else @mode. Example: mode 2, obsolete 0,
			// expirationDate one day before SYSUTCDATETIME() yields 16384. A NULL date makes its
			// comparison unknown, so that test falls through; with both dates NULL the stored mode
			// comes back. A NULL @obsolete likewise skips the first test.
			var commands = new string[]
                {
                    "BEGIN TRANSACTION",

					@"ALTER FUNCTION [dbo].[GetInstanceMode](@expirationDate AS datetime, @cacheExpirationDate AS datetime,@mode AS int, @obsolete AS bit)
                                             RETURNS INT

                                            AS
                                            BEGIN
 	                                            IF @obsolete=1
		                                            RETURN 32768  
                                                ELSE IF (@mode=8 OR @mode=16384)
		                                            RETURN @mode
	                                            ELSE
		                                            BEGIN
			                                            IF @expirationDate < SYSUTCDATETIME()
				                                            RETURN 16384
			                                            ELSE IF @cacheExpirationDate < SYSUTCDATETIME()
				                                            RETURN 16
			                                            ELSE
				                                            RETURN @mode
		                                            END
	                                            RETURN 0;
                                            END",


					@"ALTER VIEW [dbo].[RvmInstanceView]
                                            AS
	                                            SELECT  ID, Guid, UserId,
                                                   BytesDownloaded,BytesTotal,Progress,SecondsElapsed,[dbo].[GetInstanceMode] (ExpirationDate,CacheExpirationDate,Mode,Obsolete) As Mode,Retries,LastSync,SourceVmId,Revoked,
                                                   RevokingUser,RevokingTime,LastPolicyUpdateTime,ExpirationDate,ActivationDate,AllowUsb,AllowFileCopyOperations,AllowFileDragDropOperations,CacheExpirationDate,
                                                   RequirePasswordChange,ServerPolling,ServerPollingUnits,CacheLifetime,ServerUrl,ExpirationMsg,ShowWarningMsg,WarningMsgText,WarningMsgTime,
											   Version,UploadPolicyId, BaseImageId,PvdId,Domain,DomainAdmin,AdminPassword,Pattern,DjoinBlob,Obsolete
  
	                                            FROM  dbo.RvmInstance
											",
                    "COMMIT"
                };

			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
		}

		/// <summary>
		/// Creates Certificate with an identity primary key. The UNIQUE constraint on Thumbprint
		/// makes a second insert of the same thumbprint fail, and Name is the only optional text
		/// column.
		/// </summary>
		[SqlUpgradeCommand(204)]
		public static bool Upgrade52_AddCertificateTable(SqlConnection connection)
		{
			var commands = new string[]
                {
                    "BEGIN TRANSACTION",
                    @"CREATE TABLE [Certificate](
	                                        [ID] [bigint] IDENTITY(1,1) NOT NULL,
                                            [Thumbprint] [nvarchar](256) NOT NULL UNIQUE,
	                                        [Name] [nvarchar](MAX) NULL,
	                                        [Subject] [nvarchar](MAX) NOT NULL,
	                                        [IssuedBy] [nvarchar](MAX) NOT NULL,
	                                        [ActivationDate] [datetime] NOT NULL,
	                                        [ExpirationDate] [datetime] NOT NULL,
	                                        [Payload] [nvarchar](MAX) NOT NULL,
                                            CONSTRAINT [PK_Certificate] PRIMARY KEY([ID]))",
                    "COMMIT"
                };

			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
		}

		[SqlUpgradeCommand(205)]
		public static bool Upgrade52_AddScheduleStartTimeToWebReportContainerTable(SqlConnection connection)
		{
			var commands = new string[]
                {
                    "BEGIN TRANSACTION",
                    @"ALTER TABLE [WebReportContainer] ADD [ScheduleStartTime] [datetime] NULL",
                    "COMMIT"
                };

			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
		}

		/// <summary>
		/// Both OU columns are nullable nvarchar(500), so existing entitlements and instances hold
		/// NULL until written. The view exposing the instance column follows in step 207.
		/// </summary>
		[SqlUpgradeCommand(206)]
		public static bool Upgrade52_AddOuToInstanceAndEntitlement(SqlConnection connection)
		{
			var commands = new string[]
                {
                    "BEGIN TRANSACTION",
                    @"ALTER TABLE [RvmEntitlement] ADD [OU] [nvarchar](500) NULL",
                    @"ALTER TABLE [RvmInstance] ADD [OU] [nvarchar](500) NULL",
                    "COMMIT"
                };

			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
		}

		[SqlUpgradeCommand(207)]
		public static bool Upgrade52_AddOuToInstanceView(SqlConnection connection)
		{
			// OU sits between Pattern and DjoinBlob, so DjoinBlob and Obsolete each move one
			// position later in the view's column list. The text reads OU from step 206 and uses
			// the four-argument GetInstanceMode from step 203, so it cannot compile where either
			// is absent.
			var commands = new string[]
                {
                    "BEGIN TRANSACTION",
					@"ALTER VIEW [dbo].[RvmInstanceView]
                                            AS
	                                            SELECT  ID, Guid, UserId,
                                                   BytesDownloaded,BytesTotal,Progress,SecondsElapsed,[dbo].[GetInstanceMode] (ExpirationDate,CacheExpirationDate,Mode,Obsolete) As Mode,Retries,LastSync,SourceVmId,Revoked,
                                                   RevokingUser,RevokingTime,LastPolicyUpdateTime,ExpirationDate,ActivationDate,AllowUsb,AllowFileCopyOperations,AllowFileDragDropOperations,CacheExpirationDate,
                                                   RequirePasswordChange,ServerPolling,ServerPollingUnits,CacheLifetime,ServerUrl,ExpirationMsg,ShowWarningMsg,WarningMsgText,WarningMsgTime,
											   Version,UploadPolicyId, BaseImageId,PvdId,Domain,DomainAdmin,AdminPassword,Pattern,OU,DjoinBlob,Obsolete
  
	                                            FROM  dbo.RvmInstance
											",
                    "COMMIT"
                };

			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
		}

		/// <summary>
		/// Stores individual metric samples as rows keyed by entity type, parent, entity and
		/// metric, each with its own time and float value.
		/// </summary>
		[SqlUpgradeCommand(208)]
		public static bool Upgrade52_AddSparseStatisticDataTable(SqlConnection connection)
		{
			// The schema puts no foreign keys on ParentId or EntityId, so nothing ties these rows
			// to existing entities. The nonclustered index on Time supports queries filtered or
			// ordered by time, separate from the clustered ID key.
			var commands = new string[]
                {
                    "BEGIN TRANSACTION",
                    @"CREATE TABLE StatisticSparse(
	                                            [ID] [bigint] IDENTITY(1,1) NOT NULL,
	                                            [EntityType] [smallint] NOT NULL,
	                                            [ParentId] [bigint] NOT NULL,
	                                            [EntityId] [bigint] NOT NULL,
	                                            [Metric] [int] NOT NULL,
	                                            [Time] [datetime] NOT NULL,
	                                            [Value] [float] NOT NULL,
                                            CONSTRAINT [PK_StatisticSparse] PRIMARY KEY([ID]))",
                    @"CREATE NONCLUSTERED INDEX [IX_Time_StatisticSparse] ON [dbo].[StatisticSparse] ([Time] ASC)",
                    "COMMIT"
                };

			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
		}

		[SqlUpgradeCommand(209)]
		public static bool Upgrade52_GatewayServerNodeTableColumnFix(SqlConnection connection)
		{
			// Each ALTER COLUMN restates the type and makes the column nullable. Existing values
			// are kept, and afterwards a gateway node row may be stored with any of these seven
			// metrics missing.
			var commands = new string[]
                {
                    "BEGIN TRANSACTION",
                    @"ALTER TABLE [GatewayServerNode]  ALTER COLUMN [UpTime] [bigint] NULL",
                    @"ALTER TABLE [GatewayServerNode]  ALTER COLUMN [Port] [int] NULL",
                    @"ALTER TABLE [GatewayServerNode]  ALTER COLUMN [MaxConnections] [int] NULL",
                    @"ALTER TABLE [GatewayServerNode]  ALTER COLUMN [Up] [bit] NULL",
                    @"ALTER TABLE [GatewayServerNode]  ALTER COLUMN [Cpu] [int] NULL",
                    @"ALTER TABLE [GatewayServerNode]  ALTER COLUMN [UsedMemory] [bigint] NULL",
                    @"ALTER TABLE [GatewayServerNode]  ALTER COLUMN [TotalRam] [bigint] NULL",
                    "COMMIT"
                };

			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
		}

		[SqlUpgradeCommand(210)]
		public static bool Upgrade52_AddAdMemberGuid(SqlConnection connection)
		{
			// nvarchar(36) is exactly the length of a GUID in its hyphenated 8-4-4-4-12 text form,
			// which is 32 hex digits plus 4 hyphens. Longer forms, such as one wrapped in braces,
			// would not fit.
			var commands = new string[]
                {
                    "BEGIN TRANSACTION",
                    @"ALTER TABLE [ActiveDirectoryEntity] ADD [Guid] [nvarchar](36) NULL",
                    "COMMIT"
                };

			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
		}

		[SqlUpgradeCommand(211)]
		public static bool Upgrade52_AddBranchReflectorCacheDrive(SqlConnection connection)
		{
			// nchar(1) is fixed-length, so a non-NULL value always holds exactly one character.
			var commands = new string[]
                {
                    "BEGIN TRANSACTION",
                    @"ALTER TABLE [Container] ADD [BranchReflectorCacheDrive] [nchar](1) NULL",
                    "COMMIT"
                };

			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
		}

		/// <summary>
		/// This is relevant since we have changed the time column in every row and now 
		/// this table takes much space with undetermined usage.
		/// </summary>
		[SqlUpgradeCommand(212)]
		public static bool Upgrade52_ClearWebReportDataTable(SqlConnection connection)
		{
			// DELETE removes every row inside the surrounding transaction and logs each one,
			// unlike TRUNCATE, so on a large table the step holds locks and log space until
			// COMMIT.
			var commands = new string[]
                {
                    "BEGIN TRANSACTION",
                    @"DELETE FROM [WebReportData]",
                    "COMMIT"
                };

			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
		}

		/// <summary>
		///  Add a PK for SubnetInfo table.
		/// </summary>
		[SqlUpgradeCommand(213)]
		public static bool Upgrade52_AddPkForSubnetInfoTable(SqlConnection connection)
		{
			// The guard looks for any primary key on dbo.SubnetInfo, not one named PK_SubnetInfo.
			// A table that already has a differently named key is therefore left alone, and
			// rerunning the step changes nothing. Adding the key requires ID to be non-nullable
			// and free of duplicates; otherwise the ALTER fails.
			var commands = new string[]
                {
                    "BEGIN TRANSACTION",
                    @"IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS 
                                                WHERE CONSTRAINT_TYPE = 'PRIMARY KEY' AND TABLE_NAME = 'SubnetInfo' 
                                                AND TABLE_SCHEMA ='dbo')
                                                BEGIN
                                                   ALTER TABLE [SubnetInfo] ADD CONSTRAINT [PK_SubnetInfo] PRIMARY KEY (ID)
                                                END",
                    "COMMIT"
                };

			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
		}

		/// <summary>
		/// Rewrites GetInstanceMode with the same four-parameter signature. The only change is the
		/// set of modes returned unchanged, which goes from 8 and 16384 to 8, 4 and 4096. Example:
		/// mode 4 with a past expirationDate now returns 4, where the step 203 body returned 16384.
		/// Mode 16384 with both dates in the future still comes back as 16384, through the final
		/// ELSE.
		/// </summary>
		[SqlUpgradeCommand(214)]
		public static bool Upgrade52_AlterGetInstanceModeFunctionHandleExpire(SqlConnection connection)
		{
			// RvmInstanceView is not rebuilt here because the signature is unchanged; the view
			// keeps calling the function with the same four arguments and gets the new body.
			var commands = new string[]
                {
                    "BEGIN TRANSACTION",

					@"ALTER FUNCTION [dbo].[GetInstanceMode](@expirationDate AS datetime, @cacheExpirationDate AS datetime,@mode AS int, @obsolete AS bit)
                                             RETURNS INT

                                            AS
                                            BEGIN
 	                                            IF @obsolete=1
		                                            RETURN 32768  
                                                ELSE IF (@mode=8 OR @mode=4 OR @mode=4096)
		                                            RETURN @mode
	                                            ELSE
		                                            BEGIN
			                                            IF @expirationDate < SYSUTCDATETIME()
				                                            RETURN 16384
			                                            ELSE IF @cacheExpirationDate < SYSUTCDATETIME()
				                                            RETURN 16
			                                            ELSE
				                                            RETURN @mode
		                                            END
	                                            RETURN 0;
                                            END",

                    "COMMIT"
                };

			return ServerUpgradeUtils.PerformDbCommands(commands, connection);
		}

        [SqlUpgradeCommand(215)]
        public static bool Upgrade52_AlterGetCvdHistoryFunctionNotToReturnSyncEvents(SqlConnection connection)
        {
            // Each source adds a fixed offset to its ROW_NUMBER (0, 1000, 2000 and so on), which
            // keeps Ids apart because no source returns more than 200 rows; the third-newest audit
            // row gets Id 1003. Transaction types 5 and 16 are left out when
            // @includeSteadyStateTransactions is False, and Severity 3 events when
            // @includeDebugEvents is False. STR pads numbers to ten characters, hence the LTRIM on
            // versions: image Win at 5.2 becomes "Win 5.2". End and close rows skip a NULL EndTime
            // or CloseTime.
            var commands = new string[]
                {
                    "BEGIN TRANSACTION",
                    @"ALTER FUNCTION [dbo].[GetCvdHistory](@CvdId as bigint, @reference as bit, @includeSteadyStateTransactions as bit, @includeDebugEvents as bit)
									RETURNS @CvdHistory Table (
											Id [bigint],
											ElementId [bigint],
											Type [tinyint],
											Time [datetime],
											Description [nvarchar](MAX),
											Parameters [nvarchar](MAX)
										)
								AS
								BEGIN

								INSERT INTO @CvdHistory(Id, ElementId, Type, Time, Description, Parameters)
									(SELECT * FROM (SELECT TOP 200 ROW_NUMBER() OVER (ORDER BY Event.LastTime DESC) AS Id, Event.ID as ElementId, 0 as Type, 
									Event.LastTime as Time, ShortEventCodes.Value + (CASE WHEN LongEventCodes.ID = 999 THEN '' ELSE ', ' + LongEventCodes.Value END) as Description,
									LongDescriptionParams as Parameters
								FROM [dbo].[Event] Event
									LEFT OUTER JOIN [dbo].[ShortEventCodes] ShortEventCodes ON ShortEventCodes.ID = Event.ShortDescription
									LEFT OUTER JOIN [dbo].[LongEventCodes] LongEventCodes ON LongEventCodes.ID = Event.LongDescription
									LEFT OUTER JOIN [dbo].[Pvd] Cvd ON Cvd.Id = Event.CvdId
								WHERE ((@includeDebugEvents = 'False' AND Event.Severity != '3') OR (@includeDebugEvents = 'True')) AND CvdId = @CvdId AND Cvd.Reference = @reference ORDER BY Event.LastTime DESC) AS EventRows
								UNION
								SELECT * FROM (SELECT TOP 200 1000 + ROW_NUMBER() OVER (ORDER BY AuditEvent.Time DESC) AS Id, AuditEvent.ID as ElementId, 1 as Type, AuditEvent.Time as Time, 
										OperationCodes.Value + ', ' + AuditEvent.Details as Descrtiption, '' as Parameters
								FROM [dbo].[AuditEvent] AuditEvent
									LEFT OUTER JOIN [dbo].[OperationCodes] OperationCodes ON  OperationCodes.ID = AuditEvent.Operation
									LEFT OUTER JOIN [dbo].[Pvd] Cvd ON Cvd.Id = AuditEvent.CvdId
								WHERE CvdId = @CvdId AND Cvd.Reference = @reference ORDER BY AuditEvent.Time DESC) AS AuditRows
								UNION
								SELECT * FROM (SELECT TOP 200 2000 + ROW_NUMBER() OVER (ORDER BY Transactions.StartTime DESC) AS Id, Transactions.ID as ElementId, 2 as Type, Transactions.StartTime as Time,
										'' as Description, Transactions.PvdName + ', ' + STR(Transactions.TrnType) + ', ' + STR(Transactions.TrnStatus)  
										+ ', ' + CASE WHEN Transactions.BaseImageId IS NULL THEN '' ELSE (BaseImage.Name + ' ' + LTRIM(STR(BaseImage.MajorVersion)) 
										+ '.' + LTRIM(STR(BaseImage.MinorVersion))) END AS Parameters
								FROM [dbo].[DataTransaction] Transactions
									LEFT OUTER JOIN [dbo].[Pvd] Cvd ON Cvd.Id = Transactions.PvdId
									LEFT OUTER JOIN [dbo].[BaseImage] BaseImage ON Transactions.BaseImageId = BaseImage.ID
								WHERE ((@includeSteadyStateTransactions = 'False' AND Transactions.TrnType NOT IN ('5','16') /*steady state or sync*/) 
									OR (@includeSteadyStateTransactions = 'True')) AND PvdId = @CvdId AND Cvd.Reference = @reference ORDER BY Transactions.StartTime DESC) AS StartRows)
								UNION
								SELECT * FROM (SELECT TOP 200 3000 + ROW_NUMBER() OVER (ORDER BY Transactions.EndTime DESC) AS Id, Transactions.ID as ElementId, 3 as Type, Transactions.EndTime as Time,
										'' as Description, Transactions.PvdName + ', ' + STR(Transactions.TrnType) + ', ' + STR(Transactions.TrnStatus)  + ', ' 
										+ CASE WHEN Transactions.BaseImageId IS NULL THEN '' ELSE (BaseImage.Name + ' ' + LTRIM(STR(BaseImage.MajorVersion)) + '.' 
										+ LTRIM(STR(BaseImage.MinorVersion))) END AS Parameters
								FROM [dbo].[DataTransaction] Transactions
									LEFT OUTER JOIN [dbo].[Pvd] Cvd ON Cvd.Id = Transactions.PvdId
									LEFT OUTER JOIN [dbo].[BaseImage] BaseImage ON Transactions.BaseImageId = BaseImage.ID
								WHERE ((@includeSteadyStateTransactions = 'False' AND Transactions.TrnType NOT IN ('5','16') /*steady state or sync*/) OR
									(@includeSteadyStateTransactions = 'True')) AND PvdId = @CvdId AND Cvd.Reference = @reference AND EndTime IS NOT NULL ORDER BY Transactions.EndTime DESC) AS EndRows
								UNION
								SELECT * FROM (SELECT TOP 200 4000 + ROW_NUMBER() OVER (ORDER BY Alarm.OpenTime DESC) AS Id, Alarm.ID as ElementId, 4 as Type, Alarm.OpenTime as Time, '' as Description,
										STR(Alarm.AlarmType) as Parameters
								FROM [dbo].[Alarm] Alarm
									LEFT OUTER JOIN [dbo].[Pvd] Cvd ON Cvd.Id = Alarm.PvdId
								WHERE Alarm.PvdId = @CvdId AND Cvd.Reference = @reference ORDER BY Alarm.OpenTime DESC) AS OpenRows
								UNION
								SELECT * FROM (SELECT TOP 200 5000 + ROW_NUMBER() OVER (ORDER BY Alarm.CloseTime DESC) AS Id, Alarm.ID as ElementId, 5 as Type, Alarm.CloseTime as Time,
										'' as Description, STR(Alarm.AlarmType) as Parameters
								FROM [dbo].[Alarm] Alarm
									LEFT OUTER JOIN [dbo].[Pvd] Cvd ON Cvd.Id = Alarm.PvdId
								WHERE Alarm.PvdId = @CvdId AND Cvd.Reference = @reference AND Alarm.CloseTime IS NOT NULL ORDER BY Alarm.CloseTime DESC) AS CloseRows
								ORDER BY Time DESC
								RETURN;
								END",

                    "COMMIT"
                };

            // The boolean from PerformDbCommands is this step's result, as in every other step
            // here.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }
		
		#endregion



		#region 5.3 upgrade methods

		/// <summary>
		/// Opens the 5.3 steps. It drops dbo.VmPolicy only when sys.objects lists it, so a database
		/// without the table passes through with no error.
		/// </summary>
		[SqlUpgradeCommand(216)]
        public static bool Upgrade53_DropOldVmPolicyTable(SqlConnection connection)
        {
		    // The two literals join into one statement with no space between the closing
		    // parenthesis and DROP, which T-SQL still parses as IF EXISTS followed by DROP TABLE.
		    var commands = new string[]
                {
                    "BEGIN TRANSACTION",

                    "IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[VmPolicy]'))" +
                    "DROP TABLE [dbo].[VmPolicy]",                    
                    
                    "COMMIT"
                };

            // As in the other steps, PerformDbCommands gets the array and the caller's connection
            // and its boolean is returned unchanged.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        #endregion
	}
}
