/*
 * Applies schema upgrade steps 223 through 236, each a static method tagged with its step number
 * that receives an open SqlConnection and returns a bool. Most steps build an ordered set of T-SQL
 * batches, with BEGIN TRANSACTION first and COMMIT last, and hand them to
 * ServerUpgradeUtils.PerformDbCommands, whose result becomes the step's result. The others return
 * the result of a shared helper of the class without building SQL here. Several steps add columns
 * and then re-ALTER views that list columns explicitly. Each such view definition repeats columns
 * added by earlier steps, so the steps rely on running in ascending number order.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Tools.Installation
{
    public partial class ServerUpgrade20ToLatest
	{
		/// <summary>
		/// The attribute number places the step in the upgrade sequence. Step 223 (re)creates a
		/// view that reduces the state of each Pvd's Type 2 assignment and its Type 32770
		/// assignments to a single code: 1 Failed, 2 Downloading, 3 Done, as listed in the view's
		/// own comment block.
		/// </summary>
		[SqlUpgradeCommand(223)]
		public static bool Upgrade53_AddCvdDownladOnlyStatusView(SqlConnection connection)
		{
			// The view is dropped first because CREATE VIEW fails on an existing name, so the step
			// can run against a database that already has the view. CREATE VIEW must also be the
			// only statement in its batch, which is why it is a separate string. In the subquery,
			// MIN over the mapped codes lets any failed layer (1) win over in-progress (2), and
			// in-progress win over done (3). ISNULL(...,3) treats a Pvd with no app layers as
			// done. Worked cases: BI status 3 with layer statuses {3,1} maps to {3,2}, MIN 2,
			// result 2. BI status 1 with one layer at status 4 maps to 1 and falls to ELSE 1. BI
			// status 7 is in neither WHEN list, so it also yields 1. The inner join emits one row
			// per matching non-obsolete Type 2 assignment, and Pvds without one are absent.
			var dbCommands = new[]
			{
				@"BEGIN TRANSACTION",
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
												inner join dbo.Assignment bi on bi.PvdId=p.ID and bi.Type=2 and Obsolete=0
												LEFT OUTER JOIN 
												(
													select pvdid parentCVDId, MIN(CASE WHEN [Status] in (0, 1, 9, 5) THEN 2
																						   WHEN [Status] in (3, 7) THEN 3
																						   ELSE 1
																						   END) as AppLayerStatus
													from dbo.Assignment where [Type] = 32770 and Obsolete = 0
													GROUP BY PvdId
												) appLayersStatus on appLayersStatus.parentCVDId = p.ID
												",
				@"COMMIT"
			};

        // The helper's bool is passed straight back as the step's outcome.
        return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
		}
        
		/// <summary>
		/// Step 224 grants the AdministerTasks permission to the role found by name.
		/// </summary>
		[SqlUpgradeCommand(224)]
		public static bool Upgrade53_AddMoreImageManagerRole(SqlConnection connection)
		{
			// The role ID is read by a scalar subquery. If no role has that name, the variable
			// stays NULL and the inserted row carries a NULL RoleId. If several roles share the
			// name, the subquery raises an error and the batch fails.
			var dbCommands = new[]
			{
				@"BEGIN TRANSACTION",
				@"DECLARE @webImageManagerId as int
											SET @webImageManagerId = (SELECT ID FROM Role WHERE Name = 'Web Image Manager')
											INSERT INTO Permission (Name, RoleId) VALUES ('AdministerTasks',@webImageManagerId)",				
				@"COMMIT"
			};
		
			return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
		}
        
		/// <summary>
		/// Step 225 (re)creates two table-valued report functions and two procedures that turn them
		/// into day-bucketed time series with running totals.
		/// </summary>
		[SqlUpgradeCommand(225)]
		public static bool Upgrade53_AddOsMigEpProvFunc(SqlConnection connection)
		{
			// A list is used here instead of an array because the batches are appended one by one.
			// The helper receives it the same way as the arrays in the other steps.
			IList<string> dbCommands = new List<string>();
			
			dbCommands.Add(@"BEGIN TRANSACTION");
			
			// The type filter covers scalar, inline, table-valued and CLR function kinds, so the
			// drop applies whichever kind an existing object of that name is.
			dbCommands.Add(@"		
					IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Func_Report_OSMig_Details]') AND type in (N'FN', N'IF', N'TF', N'FS', N'FT'))
					DROP FUNCTION [dbo].[Func_Report_OSMig_Details]
			");
			
			// Returns one row for the window: its bounds plus three distinct-Pvd counts.
			// In-progress counts TrnType 13 transactions that start inside the window. Complete
			// counts those that end inside it with TrnStatus 0. Both comparisons are strict, so a
			// time equal to either bound is not counted. Pending counts Pvds with a Type 0
			// assignment in status 1, 2, 5 or 9 whose non-obsolete task (name 20) started before
			// the window end. That count is nonzero only when the window end lies before the
			// current UTC time.
			dbCommands.Add(@"		
					CREATE FUNCTION  [dbo].[Func_Report_OSMig_Details]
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
                        on taskinfo.Id=assignment.TaskId where taskinfo.name =  20 and taskinfo.obsolete = 0 and assignment.[type] = 0 and 
                        assignment.[status] in (1,2,5,9) and taskinfo.starttime < @endTime and @endtime < GetUTCDate()) as OSMigPending, 
						(select count(distinct(PvdId)) FROM [DataTransaction] where TrnType = 13 and @startTime < EndTime and EndTime < @endTime and TrnStatus=0) as OSMigComplete
					)
			");
			
			// Same drop-if-exists guard as above, so the create that follows does not collide with
			// an existing function.
			dbCommands.Add(@"		
					IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Func_Report_EPProv_Details]') AND type in (N'FN', N'IF', N'TF', N'FS', N'FT'))
					DROP FUNCTION [dbo].[Func_Report_EPProv_Details]
			");
			
			// Mirrors the migration function for TrnType 14, with the same strict window bounds,
			// but returns no pending count.
			dbCommands.Add(@"	
					Create FUNCTION  [dbo].[Func_Report_EPProv_Details]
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
						(select count(distinct(PvdId)) from [DataTransaction] where TrnType = 14 and @startTime < Starttime and Starttime < @endTime) as OSProvInProgress, 
						(select count(distinct(PvdId)) FROM [DataTransaction] where TrnType = 14 and @startTime < EndTime and EndTime < @endTime and TrnStatus=0) as OSProvComplete
					)
			");
			
			// Only a stored procedure (type P) of this name is dropped here.
			dbCommands.Add(@"		
					IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[SP_Report_OSMig_Sum]') AND type in (N'P'))
					DROP PROCEDURE [dbo].[SP_Report_OSMig_Sum]
			");
			
			// The while loop cuts the range into windows of @resolution days and stores one
			// function row per window. The body runs at least once, and the loop ends only when
			// @diff reaches 0 or below, so @resolution must be positive for a range of a day or
			// more. Trace with a 10-day range and resolution 3: windows start at days 0, 3, 6 and
			// 9. The last end is clamped from 12 to 10, and @diff goes 10→7→4→1→-2, giving four
			// rows. TotalOSMig is first seeded with the window's complete count. The cursor then
			// overwrites it with the running sum, so completes 2, 0, 5 become totals 2, 2, 7.
			dbCommands.Add(@"		
                    CREATE PROCEDURE [dbo].[SP_Report_OSMig_Sum]
	                    @starttime datetime,
	                    @endtime datetime,
	                    @resolution int
                    as 	
	                    declare @from datetime
	                    declare @to datetime
	                    declare @diff int
	                    declare @sum int
	
	                    Declare @id int
	                    Declare @osmigtotal int
	                    Declare @osmigcomplete int
	
	                    set @from = @starttime
	                    set @to = @endtime
	                    set @diff = datediff(day,@starttime,@endtime) 
	                    set @sum = 0
	                    set @osmigtotal = 0
	
	                    CREATE TABLE #timeseries          
                         ( 	
		                    ID INT IDENTITY(1,1),
		                    starttime datetime,
		                    endtime datetime,
		                    OSMigInProgress int,
		                    OSMigPending int,
		                    OSMigComplete int,
		                    TotalOSMig int) 
	
	                    while 1=1
	                    begin
		                    set @to = DateAdd(day, @resolution, @from)
		
		                    if( @to > @endtime)
		                    begin
			                    set @to = @endtime
		                    end  
		
		                    insert into #timeseries select starttime,endtime, OSMigInProgress, OSMigPending, OSMigComplete, OSMigComplete from [dbo].[Func_Report_OSMig_Details](@from, @to, @starttime)
		
		  
		                    SET NOCOUNT ON  
		                    set @from=dateadd(day,@resolution,@from)
		                    set @diff= @diff - @resolution
		                    SET NOCOUNT Off  

		                    if( @diff <= 0)
		                    begin
		                    break
		                    end  

	                    end
	
	                    Declare curP cursor For
	                    select id, OSMigComplete from #timeseries

	                    OPEN curP 
	                    Fetch Next From curP Into @id, @osmigcomplete

	                    While @@Fetch_Status = 0 Begin
		
		                    set @osmigtotal = @osmigtotal + @osmigcomplete

		                    update #timeseries SET TotalOSMig = @osmigtotal where id=@id

	                    Fetch Next From curP Into @id, @osmigcomplete

	                    End

	                    Close curP
	                    Deallocate curP
	
	                    select e.id, e.starttime as starttime,e.endtime as endtime, e.OSMigInProgress as OSMigInProgress, e.OSMigPending as OSMigPending, e.OSMigComplete as OSMigComplete, 
	                    e.TotalOSMig as TotalOSMig from #timeseries e

			");
			
			// Guard for the provisioning procedure, matching the migration one.
			dbCommands.Add(@"
					IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[SP_Report_EPProv_Sum]') AND type in (N'P'))
					DROP PROCEDURE [dbo].[SP_Report_EPProv_Sum]
			");
			
			// Same windowing loop and cursor running total as the migration procedure, fed by the
			// provisioning function. The seeded total column is again replaced by the cumulative
			// sum of OSProvComplete. Unlike the migration procedure, the final select omits the id
			// column.
			dbCommands.Add(@"
                    CREATE PROCEDURE [dbo].[SP_Report_EPProv_Sum]
	                    @starttime datetime,
	                    @endtime datetime,
	                    @resolution int
                    as 	
	                    declare @from datetime
	                    declare @to datetime
	                    declare @diff int
	                    declare @sum int
	
	                    Declare @id int
	                    Declare @epprovtotal int
	                    Declare @epprovcomplete int
	
	                    set @from = @starttime
	                    set @to = @endtime
	                    set @diff = datediff(day,@starttime,@endtime) 
	                    set @sum = 0
	                    set @epprovtotal = 0
	
	                    CREATE TABLE #timeseries          
                         ( 	
		                    ID INT IDENTITY(1,1),
		                    starttime datetime,
		                    endtime datetime,
		                    OSProvInProgress int,
		                    OSProvComplete int,
		                    TotalOSProv int) 
	
	                    while 1=1
	                    begin
		                    set @to = DateAdd(day, @resolution, @from)
		
		                    if( @to > @endtime)
		                    begin
			                    set @to = @endtime
		                    end  
		
		                    insert into #timeseries select starttime,endtime, OSProvInProgress, OSProvComplete, OSProvComplete from [dbo].[Func_Report_EPProv_Details](@from, @to, @starttime)
		
		                    SET NOCOUNT ON  
		                    set @from=dateadd(day,@resolution,@from)
		                    set @diff= @diff - @resolution
		                    SET NOCOUNT Off  

		                    if( @diff <= 0)
		                    begin
		                    break
		                    end  

	                    end
	
	                    Declare curP cursor For
	                    select id, OSProvComplete from #timeseries

	                    OPEN curP 
	                    Fetch Next From curP Into @id, @epprovcomplete

	                    While @@Fetch_Status = 0 Begin
		
		                    set @epprovtotal = @epprovtotal + @epprovcomplete

		                    update #timeseries SET TotalOSProv = @epprovtotal where id=@id

	                    Fetch Next From curP Into @id, @epprovcomplete

	                    End

	                    Close curP
	                    Deallocate curP
	
	                    select e.starttime as starttime,e.endtime as endtime, e.OSProvInProgress as OSProvInProgress, e.OSProvComplete as OSProvComplete, 
	                    e.TotalOSProv as TotalOSProv from #timeseries e			
			");
			
			// All drops and creates of the step sit between this COMMIT and the opening BEGIN
			// TRANSACTION.
			dbCommands.Add(@"COMMIT");

			return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
		}
        
		/// <summary>
		/// Step 226 adds AllowMultipleInstances to instances and restrictions and re-exposes it
		/// through both views.
		/// </summary>
		[SqlUpgradeCommand(226)]
		public static bool Upgrade53_Flex_AllowMultipleInstances(SqlConnection connection)
		{
        	// The columns are NOT NULL with DEFAULT 1, so SQL Server fills every existing row with
        	// 1 while adding them. RvmInstanceView lists its columns explicitly, so the new column
        	// must be appended there. The restriction view selects RvmRestriction.* together with
        	// COUNT, so every column in the table must also appear in GROUP BY. Adding a column
        	// without extending that list would make the view definition invalid. The LEFT OUTER
        	// JOIN with COUNT(RvmEntitlement.ID) gives 0 for restrictions with no entitlements.
        	var dbCommands = new[]
            {
                @"BEGIN TRANSACTION",

                @"ALTER TABLE [RvmInstance] ADD [AllowMultipleInstances] [bit] NOT NULL DEFAULT 1",
                @"ALTER TABLE [RvmRestriction] ADD [AllowMultipleInstances] [bit] NOT NULL DEFAULT 1",

                @"ALTER VIEW [dbo].[RvmInstanceView]
                        AS
        	                SELECT  ID, Guid, UserId,
                                BytesDownloaded,BytesTotal,Progress,SecondsElapsed,[dbo].[GetInstanceMode] (ExpirationDate,CacheExpirationDate,Mode,Obsolete) As Mode,Retries,LastSync,SourceVmId,Revoked,
                                RevokingUser,RevokingTime,LastPolicyUpdateTime,ExpirationDate,ActivationDate,AllowUsb,AllowFileCopyOperations,AllowFileDragDropOperations,CacheExpirationDate,
                                RequirePasswordChange,ServerPolling,ServerPollingUnits,CacheLifetime,ServerUrl,ExpirationMsg,ShowWarningMsg,WarningMsgText,WarningMsgTime,
        					    Version,UploadPolicyId, BaseImageId,PvdId,Domain,DomainAdmin,AdminPassword,Pattern,OU,DjoinBlob,Obsolete,AllowMultipleInstances
        	                FROM  dbo.RvmInstance",
                
                @"ALTER VIEW [dbo].[RvmRestrictionWithEntitlementCount]
                        AS
        	                SELECT     RvmRestriction.*, COUNT(RvmEntitlement.ID) AS EntitlementCount
        	                FROM         RvmRestriction LEFT OUTER JOIN
        						                    RvmEntitlement ON RvmEntitlement.RestrictionId = RvmRestriction.ID
        	                GROUP BY RvmRestriction.ID, RvmRestriction.Guid, RvmRestriction.Name, RvmRestriction.Description, RvmRestriction.ExpirationDate, RvmRestriction.ActivationDate, 
        						                    RvmRestriction.AllowUsb, RvmRestriction.AllowFileCopyOperations, RvmRestriction.AllowFileDragDropOperations, RvmRestriction.RequirePasswordChange, RvmRestriction.ServerPolling, RvmRestriction.ServerPollingUnits, 
        						                    RvmRestriction.CacheLifetime, RvmRestriction.ServerUrl, RvmRestriction.ExpirationMsg,
        						                    RvmRestriction.ShowWarningMsg, RvmRestriction.WarningMsgText, RvmRestriction.WarningMsgTime, RvmRestriction.Version, RvmRestriction.AllowMultipleInstances",
				
				@"COMMIT"
            };

			// Result of the batch run is the step's result.
			return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
		}

		/// <summary>
		/// Step 227 adds a nullable CvdStatus to Alarm. Existing alarms get NULL, since no default
		/// is given.
		/// </summary>
		[SqlUpgradeCommand(227)]
		public static bool Upgrade53_AddAlarmCvdStatus(SqlConnection connection)
		{
			// A single ALTER still goes inside the transaction wrapper used by every step.
			var dbCommands = new[]
			{
				@"BEGIN TRANSACTION",
				
				@"ALTER TABLE [Alarm] ADD [CvdStatus] [int] NULL",

				@"COMMIT"
			};

			return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
		}

		/// <summary>
		/// Step 228 adds CvdVersion to Pvd as NOT NULL with a named default of 0, so every existing
		/// Pvd row reads 0 afterwards.
		/// </summary>
		[SqlUpgradeCommand(228)]
		public static bool Upgrade54_AddCvdVersionToPvdTable(SqlConnection connection)
		{
			// The constraint is given an explicit name, unlike the unnamed DEFAULT clauses in
			// steps 226 and 231.
			var dbCommands = new[]
			{
				@"BEGIN TRANSACTION",
                
				@"ALTER TABLE [Pvd] ADD [CvdVersion] [int] NOT NULL CONSTRAINT [CvdVersionConstraint] DEFAULT 0",
				@"COMMIT"
			};

			return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
		}

		/// <summary>
		/// Step 229 leaves the connection unused and returns DoNotRemoveThisStep(), so number 229
		/// stays present in the attributed sequence.
		/// </summary>
		[SqlUpgradeCommand(229)]
		public static bool Upgrade54_DropCvdVersionDefaultConstraint(SqlConnection connection)
		{
			return DoNotRemoveThisStep();
		}
		
		/// <summary>
		/// Step 230 delegates all of its work and its result to DropAllDefaultConstraints with the
		/// same connection.
		/// </summary>
		[SqlUpgradeCommand(230)]
		public static bool Upgrade54_DropAllDefaultConstraints(SqlConnection connection)
		{
			return DropAllDefaultConstraints(connection);
		}
		
		/// <summary>
		/// Step 231 adds AllowSharedFoldersSetting and AllowChangeMemoryAndCpuSettings, both NOT
		/// NULL with default 0, to instances and restrictions.
		/// </summary>
		[SqlUpgradeCommand(231)]
		public static bool Upgrade54_Flex_AllowSharedFoldersAndChangeMemoryAndCpuSettings(SqlConnection connection)
		{
			// Both view definitions carry forward AllowMultipleInstances from step 226 and append
			// the two new columns. The restriction view's GROUP BY is extended in step with
			// RvmRestriction.* as required above.
			var dbCommands = new[]
			                 	{
			                 		@"BEGIN TRANSACTION",
			                 		@"ALTER TABLE [RvmInstance] ADD [AllowSharedFoldersSetting] [bit] NOT NULL DEFAULT 0",
			                 		@"ALTER TABLE [RvmRestriction] ADD [AllowSharedFoldersSetting] [bit] NOT NULL DEFAULT 0",
			                 		@"ALTER TABLE [RvmInstance] ADD [AllowChangeMemoryAndCpuSettings] [bit] NOT NULL DEFAULT 0",
			                 		@"ALTER TABLE [RvmRestriction] ADD [AllowChangeMemoryAndCpuSettings] [bit] NOT NULL DEFAULT 0",

			                 		@"ALTER VIEW [dbo].[RvmInstanceView]
                        AS
        	                SELECT  ID, Guid, UserId,
                                BytesDownloaded,BytesTotal,Progress,SecondsElapsed,[dbo].[GetInstanceMode] (ExpirationDate,CacheExpirationDate,Mode,Obsolete) As Mode,Retries,LastSync,SourceVmId,Revoked,
                                RevokingUser,RevokingTime,LastPolicyUpdateTime,ExpirationDate,ActivationDate,AllowUsb,AllowFileCopyOperations,AllowFileDragDropOperations,CacheExpirationDate,
                                RequirePasswordChange,ServerPolling,ServerPollingUnits,CacheLifetime,ServerUrl,ExpirationMsg,ShowWarningMsg,WarningMsgText,WarningMsgTime,
        					    Version,UploadPolicyId, BaseImageId,PvdId,Domain,DomainAdmin,AdminPassword,Pattern,OU,DjoinBlob,Obsolete,AllowMultipleInstances,AllowSharedFoldersSetting,AllowChangeMemoryAndCpuSettings
        	                FROM  dbo.RvmInstance",

			                 		@"ALTER VIEW [dbo].[RvmRestrictionWithEntitlementCount]
                        AS
        	                SELECT     RvmRestriction.*, COUNT(RvmEntitlement.ID) AS EntitlementCount
        	                FROM         RvmRestriction LEFT OUTER JOIN
        						                    RvmEntitlement ON RvmEntitlement.RestrictionId = RvmRestriction.ID
        	                GROUP BY RvmRestriction.ID, RvmRestriction.Guid, RvmRestriction.Name, RvmRestriction.Description, RvmRestriction.ExpirationDate, RvmRestriction.ActivationDate, 
        						                    RvmRestriction.AllowUsb, RvmRestriction.AllowFileCopyOperations, RvmRestriction.AllowFileDragDropOperations, RvmRestriction.RequirePasswordChange, RvmRestriction.ServerPolling, RvmRestriction.ServerPollingUnits, 
        						                    RvmRestriction.CacheLifetime, RvmRestriction.ServerUrl, RvmRestriction.ExpirationMsg,
        						                    RvmRestriction.ShowWarningMsg, RvmRestriction.WarningMsgText, RvmRestriction.WarningMsgTime, RvmRestriction.Version, RvmRestriction.AllowMultipleInstances, RvmRestriction.AllowSharedFoldersSetting, RvmRestriction.AllowChangeMemoryAndCpuSettings",
			                 		
			                 		@"COMMIT"
			                 	};

			return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
		}
		
		/// <summary>
		/// Step 232 does no database work here and returns DoNotRemoveThisStep(), keeping the
		/// number in sequence.
		/// </summary>
		[SqlUpgradeCommand(232)]
		public static bool Upgrade54_DropAllQuartzTables(SqlConnection connection)
		{
			return DoNotRemoveThisStep();
		}
		
		/// <summary>
		/// Step 233 adds Wiped to RvmInstance only, with a named default of 0, and appends it to
		/// RvmInstanceView.
		/// </summary>
		[SqlUpgradeCommand(233)]
		public static bool Upgrade54_Flex_AddWipe(SqlConnection connection)
		{
			// RvmRestriction gains no column here, so its view is left as step 231 defined it.
			var dbCommands = new[]
			                 	{
			                 		@"BEGIN TRANSACTION",
			                 		@"ALTER TABLE [RvmInstance] ADD [Wiped] [bit] NOT NULL CONSTRAINT [WipedConstraint] DEFAULT 0",
			                 		@"ALTER VIEW [dbo].[RvmInstanceView]
                                            AS
        	                                    SELECT  ID, Guid, UserId,
                                                    BytesDownloaded,BytesTotal,Progress,SecondsElapsed,[dbo].[GetInstanceMode] (ExpirationDate,CacheExpirationDate,Mode,Obsolete) As Mode,Retries,LastSync,SourceVmId,Revoked,
                                                    RevokingUser,RevokingTime,LastPolicyUpdateTime,ExpirationDate,ActivationDate,AllowUsb,AllowFileCopyOperations,AllowFileDragDropOperations,CacheExpirationDate,
                                                    RequirePasswordChange,ServerPolling,ServerPollingUnits,CacheLifetime,ServerUrl,ExpirationMsg,ShowWarningMsg,WarningMsgText,WarningMsgTime,
        					                        Version,UploadPolicyId, BaseImageId,PvdId,Domain,DomainAdmin,AdminPassword,Pattern,OU,DjoinBlob,Obsolete,AllowMultipleInstances,AllowSharedFoldersSetting,AllowChangeMemoryAndCpuSettings,Wiped
        	                                    FROM  dbo.RvmInstance",
			                 		@"COMMIT"
			                 	};

			return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
		}
		
		/// <summary>
		/// Step 234 is another placeholder that returns DoNotRemoveThisStep() without touching the
		/// connection.
		/// </summary>
		[SqlUpgradeCommand(234)]
		public static bool Upgrade54_Flex_DropWipeConstraint(SqlConnection connection)
		{
			return DoNotRemoveThisStep();
		}
		
		/// <summary>
		/// Step 235 recomputes the supported OS list from file version info and writes it into
		/// UsmtStore rows whose OsVersions contains the text XP; anywhere in the value.
		/// </summary>
		[SqlUpgradeCommand(235)]
		public static bool Upgrade54_UpgradeUsmtToSupportWindows7Embedded(SqlConnection connection)
		{
			// The version analysis runs in managed code before any SQL string is built, so the
			// resulting list is fixed for the whole update.
			UsmtVersionAnalyzer.UsmtVersion usmt5Version = UsmtVersionAnalyzer.AnalyzeVersion(FileVersionInfoWrapper.GetSimpleVersionInfo(UsmtVersionAnalyzer.Usmt5Version));
			// The store object is used only to turn SupportedOses into the OsVersions string that
			// gets written.
			UsmtStoreObject newUsmtStore = new UsmtStoreObject();
			newUsmtStore.SetSupportedOsVersions(usmt5Version.SupportedOses);

			// The value is embedded as a string literal, so single quotes are doubled to keep it
			// from ending the literal early. A null OsVersions becomes an empty string, which then
			// overwrites every matching row.
			var dbCommands = new[]
			                 	{
									@"BEGIN TRANSACTION",
									string.Format(@"UPDATE [UsmtStore]
												SET [OsVersions] = '{0}'
												WHERE [OsVersions] LIKE '%XP;%'", (newUsmtStore.OsVersions ?? string.Empty).Replace("'", "''")),
									@"COMMIT"
			                 	};

			return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
		}

		/// <summary>
		/// Step 236 adds a nullable EncryptionKey column of up to 500 characters to RvmInstance.
		/// Existing rows get NULL, and the column is appended to RvmInstanceView after Wiped from
		/// step 233.
		/// </summary>
		[SqlUpgradeCommand(236)]
		public static bool Upgrade54_Flex_AddEncryptionKey(SqlConnection connection)
		{
			// As in steps 231 and 233, the view is redefined in full, so its column list must
			// include every column added by the earlier steps.
			var dbCommands = new[]
			                 	{
			                 		@"BEGIN TRANSACTION",
			                 		@"ALTER TABLE [RvmInstance] ADD [EncryptionKey] [nvarchar](500) NULL",
			                 		@"ALTER VIEW [dbo].[RvmInstanceView]
                                            AS
        	                                    SELECT  ID, Guid, UserId,
                                                    BytesDownloaded,BytesTotal,Progress,SecondsElapsed,[dbo].[GetInstanceMode] (ExpirationDate,CacheExpirationDate,Mode,Obsolete) As Mode,Retries,LastSync,SourceVmId,Revoked,
                                                    RevokingUser,RevokingTime,LastPolicyUpdateTime,ExpirationDate,ActivationDate,AllowUsb,AllowFileCopyOperations,AllowFileDragDropOperations,CacheExpirationDate,
                                                    RequirePasswordChange,ServerPolling,ServerPollingUnits,CacheLifetime,ServerUrl,ExpirationMsg,ShowWarningMsg,WarningMsgText,WarningMsgTime,
        					                        Version,UploadPolicyId, BaseImageId,PvdId,Domain,DomainAdmin,AdminPassword,Pattern,OU,DjoinBlob,Obsolete,AllowMultipleInstances,AllowSharedFoldersSetting,AllowChangeMemoryAndCpuSettings,Wiped,EncryptionKey
        	                                    FROM  dbo.RvmInstance",
			                 		@"COMMIT"
			                 	};

			return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
		}
    }
}
