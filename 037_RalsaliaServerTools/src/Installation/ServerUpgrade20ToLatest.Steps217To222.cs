/*
 * Adds database upgrade steps to ServerUpgrade20ToLatest as static methods marked with
 * SqlUpgradeCommand; each takes an open SqlConnection and returns the bool from
 * ServerUpgradeUtils.PerformDbCommands. Every step builds an ordered list of T-SQL strings that
 * opens with BEGIN TRANSACTION and ends with COMMIT, then hands that list and the connection to
 * PerformDbCommands. The steps add a fixed role with its permissions, a record table, and
 * statistic columns, and they drop older statistic columns. They also add report functions and
 * procedures for data-protection status and centralization progress. Report objects are dropped if
 * present and then recreated, and any object another one calls is created before it.
 */
namespace Ralsalia.Server.Tools.Installation 
{
    using System.Collections.Generic;
    using System.Data.SqlClient;

    using Ralsalia.Server.Common;

    public partial class ServerUpgrade20ToLatest
    {
        /// <summary>
        /// Creates the fixed 'Web Image Manager' role and grants it a set of named permissions in
        /// the same batch.
        /// </summary>
        [SqlUpgradeCommand(UpgradeId.Upgrade52_AddImageManagerRole)]
        public static bool Upgrade53_AddImageManagerRole(SqlConnection connection)
        {
			// The role insert and all permission inserts sit in one string, so they run as one
			// batch and the local variable @webImageManagerId stays in scope for every insert;
			// IDENT_CURRENT('Role') reads the last identity value generated for the Role table,
			// which becomes the RoleId for each permission row.
			var dbCommands = new[]	 
					 { 
							@"BEGIN TRANSACTION", 
							@"INSERT INTO Role (Name, FixedRole) VALUES ('Web Image Manager', 'true')
										DECLARE @webImageManagerId as int
										SET @webImageManagerId =  (SELECT IDENT_CURRENT('Role'))

										INSERT INTO Permission (Name, RoleId) VALUES ('ListCvds',@webImageManagerId)
										INSERT INTO Permission (Name, RoleId) VALUES ('SupportCvds',@webImageManagerId)
										INSERT INTO Permission (Name, RoleId) VALUES ('ListDevices',@webImageManagerId)
										INSERT INTO Permission (Name, RoleId) VALUES ('SupportDevices',@webImageManagerId)
										INSERT INTO Permission (Name, RoleId) VALUES ('ListPolicies',@webImageManagerId)
										INSERT INTO Permission (Name, RoleId) VALUES ('AdministerPolicies',@webImageManagerId)
										INSERT INTO Permission (Name, RoleId) VALUES ('AdministerCvds',@webImageManagerId)
										INSERT INTO Permission (Name, RoleId) VALUES ('AdministerDevices',@webImageManagerId)
										INSERT INTO Permission (Name, RoleId) VALUES ('ListBaseImages',@webImageManagerId)
										INSERT INTO Permission (Name, RoleId) VALUES ('AdministerCollectionCvds',@webImageManagerId)
										INSERT INTO Permission (Name, RoleId) VALUES ('AdministerCollections',@webImageManagerId)
										INSERT INTO Permission (Name, RoleId) VALUES ('ListTransactions',@webImageManagerId)
										INSERT INTO Permission (Name, RoleId) VALUES ('ListLicense',@webImageManagerId)
										INSERT INTO Permission (Name, RoleId) VALUES ('AdministerLicense',@webImageManagerId)
										INSERT INTO Permission (Name, RoleId) VALUES ('ListReports',@webImageManagerId)
										INSERT INTO Permission (Name, RoleId) VALUES ('AdministerReports',@webImageManagerId)
										INSERT INTO Permission (Name, RoleId) VALUES ('ListEvents',@webImageManagerId)
										INSERT INTO Permission (Name, RoleId) VALUES ('ListTasks',@webImageManagerId)
										INSERT INTO Permission (Name, RoleId) VALUES ('ListReferenceCvds',@webImageManagerId)
										INSERT INTO Permission (Name, RoleId) VALUES ('AdministerReferenceCvds',@webImageManagerId)
										INSERT INTO Permission (Name, RoleId) VALUES ('AdministerBaseImages',@webImageManagerId)", 
							@"COMMIT"
					};

            // The bool from PerformDbCommands is returned unchanged as this step's result.
            return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
		}

		/// <summary>
		/// Adds the CeipRecord table with an auto-incrementing bigint key.
		/// </summary>
		[SqlUpgradeCommand(UpgradeId.Upgrade52_AddCeipRecordTable)]
		public static bool Upgrade53_AddCeipRecordTable(SqlConnection connection)
		{
            // EntityId is the only nullable column; FeatureName, Time and the xml Data column must
            // be supplied on every insert.
            var dbCommands = new[]	 
					 { 
							@"BEGIN TRANSACTION", 
							@"CREATE TABLE [CeipRecord](
															    [ID] [bigint] IDENTITY(1,1) NOT NULL,
	                                                            [FeatureName] [nvarchar](200) NOT NULL,
	                                                            [EntityId] [bigint] NULL,
	                                                            [Time] [datetime] NOT NULL,
	                                                            [Data] [xml] NOT NULL,
                                                            CONSTRAINT [PK_CeipRecord] PRIMARY KEY([ID]))", 
							@"COMMIT"
					};

			return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
		}

	    /// <summary>
	    /// Installs four inline table functions that each list CVDs in one backup status, a scalar
	    /// helper for error codes, and two procedures that summarise or concatenate those lists.
	    /// </summary>
	    [SqlUpgradeCommand(UpgradeId.Upgrade52_AddDataProtectionFunc)]
	    public static bool Upgrade53_AddDataProtectionFunc(SqlConnection connection)
	    {
		    // A List is used rather than an array literal because the commands are appended one by
		    // one, grouped by report object.
		    IList<string> dbCommands = new List<string>();

			dbCommands.Add(@"BEGIN TRANSACTION");

			#region func_report_dp_disconnected

			// Each drop-if-exists check is its own command, and each CREATE is another, because
			// SQL Server requires CREATE FUNCTION and CREATE PROCEDURE to be the only statement in
			// their batch; dropping first lets the step run against a database that already has
			// the object.
			dbCommands.Add(@"
					IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Func_Report_DP_Disconnected]') AND type in (N'FN', N'IF', N'TF', N'FS', N'FT'))
						DROP FUNCTION [dbo].[Func_Report_DP_Disconnected]
				");

		    // Disconnected rows are non-reference CVDs not pending removal, on upload-enabled
		    // policies, whose machine version fields sum to more than 1, and which have a
		    // Container row connected before @starttime; @endtime is accepted but not used.
		    // Example: major 1, minor 0 sums to 1 and is left to the Centralizing list, while 1.1
		    // sums to 2 and qualifies here.
		    dbCommands.Add(@"
					CREATE FUNCTION [dbo].[Func_Report_DP_Disconnected]
					(	
						@starttime datetime,
						@endtime datetime
					)
					RETURNS TABLE 
					AS
					RETURN 
					(
						SELECT p.Name as CVDName, p.LastUser as UserName, 'Disconnected' as BackupStatus , p.LastUploadTime as LastUpload, c.ConnectTime as LastSeen, '' as Error 
						From Pvd p, Container c
						where c.PvdId = p.ID and p.ID in (
							SELECT distinct [PvdId] from [Container]
							where [ConnectTime] < @startTime and [PvdId] in(
							SELECT pvd.[ID] from [Pvd] pvd join [Policy] policy on policy.[ID] = pvd.[PolicyId]
							where pvd.[PendingRemoval] = 0 and pvd.[Reference] = 0
							and pvd.[MachineVersionMajor] + pvd.[MachineVersionMinor] > 1 and policy.NoUploads = 0))
					)
				");

			#endregion

			#region func_report_dp_centralizing

			// Both time parameters are declared so this function has the same signature as the
			// other status functions, which the summary and detail procedures call uniformly.
			dbCommands.Add(@"
					IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Func_Report_DP_Centralizing]') AND type in (N'FN', N'IF', N'TF', N'FS', N'FT'))
						DROP FUNCTION [dbo].[Func_Report_DP_Centralizing]
				");

			// Centralizing rows are CVDs whose machine version is exactly 1.0 and that otherwise
			// meet the same removal, reference and policy filters; neither time parameter
			// restricts the result.
			dbCommands.Add(@"

					CREATE FUNCTION [dbo].[Func_Report_DP_Centralizing]
					(	
						@starttime datetime,
						@endtime datetime
					)
					RETURNS TABLE 
					AS
					RETURN 
					(
						SELECT p.Name as CVDName, p.LastUser as UserName, 'Centralizing' as BackupStatus , p.LastUploadTime as LastUpload, c.ConnectTime as LastSeen, '' as Error 
						From Pvd p, Container c
						where c.PvdId = p.ID and p.ID in (
							SELECT pvd.[ID] from [Pvd] pvd join [Policy] policy on policy.[ID] = pvd.[PolicyId]
							where pvd.[PendingRemoval] = 0 and pvd.[Reference] = 0 and pvd.[MachineVersionMajor] = 1
							and pvd.[MachineVersionMinor] = 0 and policy.NoUploads = 0)
					)
				");

			#endregion

			#region func_report_dp_protected

			// GetTransactionErrorCode is created ahead of Func_Report_DP_FailUpload, which calls
			// it for its Error column.
			dbCommands.Add(@"
					IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[GetTransactionErrorCode]') AND type in (N'FN', N'IF', N'TF', N'FS', N'FT'))
						DROP FUNCTION [dbo].[GetTransactionErrorCode]
				");

			// Returns the TrnStatus of the CVD's most recently ended transaction with a nonzero
			// status, and 0 through isnull when there is none.
			dbCommands.Add(@"
					CREATE FUNCTION [dbo].[GetTransactionErrorCode] 
					(
						@PvdId int
					)
					RETURNS int
					AS
					BEGIN
						declare @trnstatus int;
						set @trnstatus = isnull((Select Top 1 [TrnStatus] FROM [DataTransaction] where PvdId = @PvdId and [TrnStatus] != 0 Order By EndTime DESC),0);
						return @trnstatus;
					END
				");

			// Protected is the only status function whose result is bounded by both @starttime and
			// @endtime.
			dbCommands.Add(@"
					IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Func_Report_DP_Protected]') AND type in (N'FN', N'IF', N'TF', N'FS', N'FT'))
						DROP FUNCTION [dbo].[Func_Report_DP_Protected]
				");

			// Protected rows are non-reference CVDs not pending removal that have a
			// DataTransaction of type 5 or 6 with TrnStatus 0 and EndTime inside the inclusive
			// range from @starttime to @endtime.
			dbCommands.Add(@"
					CREATE FUNCTION [dbo].[Func_Report_DP_Protected]
					(	
						@starttime datetime,
						@endtime datetime
					)
					RETURNS TABLE 
					AS
					RETURN 
					(
						SELECT p.Name as CVDName, p.LastUser as UserName, 'Protected' as BackupStatus , p.LastUploadTime as LastUpload, c.ConnectTime as LastSeen, '' as Error 
						From Pvd p, Container c
						where c.PvdId = p.ID and p.ID in (
							SELECT distinct [PvdId] FROM [DataTransaction] 
							where TrnType in (5,6) and TrnStatus = 0 and EndTime >= @starttime and EndTime <= @endtime
							and [PvdId] in (SELECT ID from [Pvd] where [PendingRemoval] = 0 and [Reference] = 0))
					)
				");

			#endregion

			#region func_report_dp_failUpload

			// Unlike the other status lists, the failed-upload list fills its Error column from
			// GetTransactionErrorCode rather than with an empty string.
			dbCommands.Add(@"
					IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Func_Report_DP_FailUpload]') AND type in (N'FN', N'IF', N'TF', N'FS', N'FT'))
						DROP FUNCTION [dbo].[Func_Report_DP_FailUpload]
				");

			// Fail-upload rows are CVDs that connected after @starttime but have no type 5 or 6
			// transaction with status 0 ending at or after @starttime, restricted to the same
			// version, removal, reference and policy filters as the Disconnected list.
			dbCommands.Add(@"
					CREATE FUNCTION [dbo].[Func_Report_DP_FailUpload] 
					(	
						@starttime datetime,
						@endtime datetime
					)
					RETURNS TABLE 
					AS
					RETURN 
					(
						SELECT p.Name as CVDName, p.LastUser as UserName, 'Fail Upload' as BackupStatus , p.LastUploadTime as LastUpload, c.ConnectTime as LastSeen, dbo.GetTransactionErrorCode(p.ID) as Error 
						From Pvd p
						inner join Container c on c.PvdId = p.ID
						where p.ID in (
							SELECT distinct c.PvdId from Container c where c.ConnectTime > @startTime and c.PvdId not in (
								SELECT distinct(d.PvdId) from DataTransaction d where d.TrnType in (5,6) 
								and d.TrnStatus = 0 and d.EndTime >= @starttime) and c.PvdId in (
									SELECT pvd.[ID] from [Pvd] pvd join [Policy] policy on policy.[ID] = pvd.[PolicyId]
									where pvd.[PendingRemoval] = 0 and pvd.[Reference] = 0 and pvd.[MachineVersionMajor] + pvd.[MachineVersionMinor] > 1
									and policy.NoUploads = 0))
					)
				");

			#endregion

			#region func_report_dp_summary

			// The summary procedure is created only after all four status functions it counts from
			// exist.
			dbCommands.Add(@"
					IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[SP_Report_DP_Summary]') AND type in (N'P'))
					DROP PROCEDURE [dbo].[SP_Report_DP_Summary]
				");

			// Counts each status list for the range and returns four rows of status, count and
			// percentage of the total. The total is forced from 0 to 1 to avoid division by zero,
			// so all percentages then read 0.00%. Example: 1 protected out of a total of 3 gives
			// 1.0/3*100 = 33.333, rounded by DECIMAL(10,2) to 33.33 and returned as '33.33%'.
			dbCommands.Add(@"
					CREATE PROCEDURE [dbo].[SP_Report_DP_Summary]
						@starttime datetime,
						@endtime datetime
					AS
					BEGIN
						SET NOCOUNT ON;
						
						declare @protected int
						declare @disconnected int
						declare @uploadfailed int
						declare @centralizing int
						declare @sum int
						
						set @protected = (select count(*) from dbo.Func_report_dp_protected(@starttime,@endtime))
						set @disconnected = (select count(*) from dbo.Func_report_dp_disconnected(@starttime,@endtime))
						set @centralizing = (select count(*) from dbo.Func_report_dp_centralizing(@starttime,@endtime))
						set @uploadfailed = (select count(*) from dbo.Func_report_dp_failupload(@starttime,@endtime))
						set @sum = @protected + @disconnected + @centralizing + @uploadfailed

	                    if @sum=0
	                    begin
		                    set @sum=1
	                    end

						select 'Upload Failed' as BackupStatus, @uploadfailed as Numbers, CAST(CAST(CAST(@uploadfailed AS FLOAT)/@sum * 100 AS DECIMAL(10,2)) AS VARCHAR) + '%' as percentage
						union	
						select 'Disconnected' as BackupStatus,@disconnected as Numbers, CAST(CAST(CAST(@disconnected AS FLOAT)/@sum * 100 AS DECIMAL(10,2)) AS VARCHAR) + '%' as percentage
						union
						select 'Centralizing' as BackupStatus, @centralizing as Numbers, CAST(CAST(CAST(@centralizing AS FLOAT)/@sum * 100 AS DECIMAL(10,2)) AS VARCHAR) + '%' as percentage
						union
						select 'Protected' as BackupStatus,@protected as Numbers, CAST(CAST(CAST(@protected AS FLOAT)/@sum * 100 AS DECIMAL(10,2)) AS VARCHAR) + '%' as percentage

					END
				");

			#endregion

			#region func_report_dp_details

			// The detail procedure likewise depends on all four status functions created above.
			dbCommands.Add(@"
					IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[SP_Report_DP_Details]') AND type in (N'P'))
						DROP PROCEDURE [dbo].[SP_Report_DP_Details]
				");

			// The four lists share one column layout, so UNION ALL stacks them and keeps every
			// row, including any CVD that appears under more than one status.
			dbCommands.Add(@"
					CREATE PROCEDURE [dbo].[SP_Report_DP_Details] 
						@starttime datetime,
						@endtime datetime
					AS
					BEGIN
						SET NOCOUNT ON;

						select * from dbo.Func_report_dp_failupload(@starttime,@endtime)
						union all
						select * from dbo.Func_report_dp_disconnected(@starttime,@endtime)
						union all
						select * from dbo.Func_report_dp_centralizing(@starttime,@endtime)
						union all
						select * from dbo.Func_report_dp_protected(@starttime,@endtime)
						
					END
				");
			#endregion

			// COMMIT closes the transaction opened by the first command in this list.
			dbCommands.Add(@"COMMIT");

			return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
		}

        /// <summary>
        /// Adds PerspectiveId to the three statistic tables.
        /// </summary>
        [SqlUpgradeCommand(UpgradeId.Upgrade52_AddPerspectiveIdColumn)]
        public static bool Upgrade53_AddPerspectiveIdColumn(SqlConnection connection)
        {
            // Declaring the new column NOT NULL with DEFAULT 0 lets SQL Server fill the existing
            // rows with 0, so the ALTER succeeds on tables that already hold data.
            var dbCommands = new[]	 
					 { 
							@"BEGIN TRANSACTION",
                            @"ALTER TABLE [StatisticSparse] ADD [PerspectiveId] [bigint] NOT NULL DEFAULT 0",  
                            @"ALTER TABLE [StatisticDiscrete] ADD [PerspectiveId] [bigint] NOT NULL DEFAULT 0",  
                            @"ALTER TABLE [StatisticTimespan] ADD [PerspectiveId] [bigint] NOT NULL DEFAULT 0", 
							@"COMMIT"
					};

            return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
        }

        /// <summary>
        /// Installs a per-window centralization detail function and a procedure that calls it once
        /// for each window of a date range.
        /// </summary>
        [SqlUpgradeCommand(UpgradeId.Upgrade52_AddCeProgressFunc)]
        public static bool Upgrade53_AddCeProgressFunc(SqlConnection connection)
        {
            IList<string> dbCommands = new List<string>();

            dbCommands.Add(@"BEGIN TRANSACTION");

            #region func_report_ce_Details

            // Func_Report_CE_Details must exist before SP_Report_CE_Sum, which inserts its output
            // into a temporary table.
            dbCommands.Add(@"
					IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Func_Report_CE_Details]') AND type in (N'FN', N'IF', N'TF', N'FS', N'FT'))
						DROP FUNCTION [dbo].[Func_Report_CE_Details]
				");

            // Returns one row for the window from @starttime to @endtime. It holds counts and
            // averages over type-6 transactions with status 0 that ended strictly inside the
            // window, a count of completions since @fromtime, and a count of CVDs started in the
            // window. CountCurrentCvdInCE counts 1.0 CVDs only when the window ends before the
            // current UTC time, otherwise 0. With no matching transactions the AVG columns come
            // back NULL.
            dbCommands.Add(@"
					CREATE FUNCTION [dbo].[Func_Report_CE_Details]
					(	
						@starttime datetime,
						@endtime datetime,
						@fromtime datetime
					)
					RETURNS TABLE
					AS
					RETURN 
					(
                        select @startTime as starttime, 
                        @endTime as endtime, 
                        CountCvdCompleteCEBetween, 
                        (select count(PvdId) FROM [DataTransaction] where TrnType = 6 and @fromtime < Endtime and Endtime < @endTime and TrnStatus = 0) as CountCvdCurrentCompleteCE, 
                        (SELECT count(1) from [Pvd] pvd join [Policy] policy on policy.[ID] = pvd.[PolicyId] 
	                    where pvd.[PendingRemoval] = 0 and pvd.[Reference] = 0 and pvd.[MachineVersionMajor] = 1 and pvd.[MachineVersionMinor] = 0
                        and policy.NoUploads = 0 and @endtime < GetUTCDate()) as CountCurrentCvdInCE, 
	                    (select count(distinct(PvdId)) FROM [DataTransaction] where TrnType= 6 and @startTime < Starttime and Starttime < @endTime) as CountCvdStartedCEBetween, 
	                    CalcAvgCESecondsBetween, 
	                    CalcAvgCvdSizeBetween, 
	                    CalcAvgTransferSize
	                    FROM
	                    (
	                    select count(PvdId) as CountCvdCompleteCEBetween, AVG(DateDiff(SECOND,starttime,endtime)) CalcAvgCESecondsBetween, 
	                    AVG(TotalDataSize) as CalcAvgCvdSizeBetween, AVG(ActualTransferSize) as CalcAvgTransferSize
	                    FROM [DataTransaction] where TrnType = 6 and @startTime < Endtime and Endtime < @endTime and TrnStatus = 0
	                    ) as #temptable
					)
				");

            // The procedure is dropped and recreated like the functions so this step can run
            // again.
            dbCommands.Add(@"
				IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[SP_Report_CE_Sum]') AND type in (N'P'))
					DROP PROCEDURE [dbo].[SP_Report_CE_Sum]
			");

            // Splits the range into windows of @resolution days and collects one detail row per
            // window, always passing the original @starttime as @fromtime so the completion count
            // is cumulative. Example: a range of 10 days with resolution 3 gives windows ending at
            // days 3, 6, 9 and 10, while @diff goes 7, 4, 1, -2 and the loop stops after the
            // fourth row. The check comes after the insert, so a range under one day still yields
            // one row. The column list of #timeseries must match the function's output order,
            // because the insert uses select *.
            dbCommands.Add(@"
				CREATE PROCEDURE [dbo].[SP_Report_CE_Sum]
					@starttime datetime,
					@endtime datetime,
					@resolution int
				as 	
					declare @from datetime
					declare @to datetime
					declare @diff int
					
					set @from = @starttime
					set @to = @endtime
					set @diff = datediff(day,@starttime,@endtime) 
					
					CREATE TABLE #timeseries          
					 ( 	starttime datetime,
						endtime datetime,
						CountCvdCompleteCEBetween int,
						CountCvdCurrentCompleteCE int,
						CountCurrentCvdInCE int,
						CountCvdStartedCEBetween int,
						CalcAvgCESecondsBetween bigint,
						CalcAvgCvdSizeBetween bigint,
						CalcAvgTransferSize bigint) 
					   
					while 1=1
					begin
						set @to = DateAdd(day, @resolution, @from)
						
						if( @to > @endtime)
						begin
							set @to = @endtime
						end  
						
						insert into #timeseries select * from [dbo].[Func_Report_CE_Details](@from, @to, @starttime)
						
						SET NOCOUNT ON  
						set @from=dateadd(day,@resolution,@from)
						set @diff= @diff - @resolution
						SET NOCOUNT Off  

						if( @diff <= 0)
						begin
						break
						end  
					end
					
					select * from #timeseries
			");

            #endregion

            // Ends the transaction opened at the start of this step.
            dbCommands.Add(@"COMMIT");

            return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
        }

        /// <summary>
        /// Removes the ParentId and EntityType columns from the three statistic tables.
        /// </summary>
        [SqlUpgradeCommand(UpgradeId.Upgrade52_RemoveParentIdColumn)]
        public static bool Upgrade53_RemoveParentIdColumn(SqlConnection connection)
        {
            // All six drops run between BEGIN TRANSACTION and COMMIT, and ParentId is dropped from
            // every table before EntityType is dropped from any of them.
            var dbCommands = new[]	 
					 { 
							@"BEGIN TRANSACTION",
                            @"ALTER TABLE [StatisticSparse] DROP COLUMN [ParentId]",  
                            @"ALTER TABLE [StatisticDiscrete] DROP COLUMN [ParentId]",  
                            @"ALTER TABLE [StatisticTimespan] DROP COLUMN [ParentId]", 
                            @"ALTER TABLE [StatisticSparse] DROP COLUMN [EntityType]",  
                            @"ALTER TABLE [StatisticDiscrete] DROP COLUMN [EntityType]",  
                            @"ALTER TABLE [StatisticTimespan] DROP COLUMN [EntityType]", 
							@"COMMIT"
					};

            return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
        }
    }
}
