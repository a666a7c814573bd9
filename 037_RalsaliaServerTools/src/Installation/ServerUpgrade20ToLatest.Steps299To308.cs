/*
 * Schema upgrade steps 299 through 308 of ServerUpgrade20ToLatest. Each step is a static method
 * tagged with SqlUpgradeCommand that takes an open SqlConnection, builds a list of T-SQL
 * statements and returns the bool result of ServerUpgradeUtils.PerformDbCommands. Most steps wrap
 * their statements in "BEGIN TRANSACTION" and "COMMIT" strings, while step 301 first asks the
 * connection for default constraint names and builds its list from them. The steps add columns to
 * RvmInstance, RvmRestriction, RvmEntitlement, RvmSourceVm and ContainerObjects, redefine three
 * views, and create two report procedures and one function. Steps 307 and 308 are linked:
 * SP_Report_BR_Sum copies rows from Func_Report_BR_Details into a temporary table, so their column
 * lists must stay matched.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Data;
using System.Security.AccessControl;

using NHibernate;
using NHibernate.Dialect.Schema;

using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Database;


namespace Ralsalia.Server.Tools.Installation {
    public partial class ServerUpgrade20ToLatest {

        /// <summary>
        /// Adds AllowOptimizeCpuAndMemory and RestrictionId columns to RvmInstance table
        /// </summary>
        [ServerUpgrade20ToLatest.SqlUpgradeCommand(299)]
        public static bool Upgrade55_AddResrictionInInstance(SqlConnection connection) {
            // The new bit columns are NOT NULL with DEFAULT 1, so SQL Server fills 1 into every
            // existing row. RestrictionId is nullable, so existing instances start with no
            // restriction. The ALTER VIEW comes after these column additions because the view
            // reads i.AllowOptimizeCpuAndMemory, r.AllowOptimizeCpuAndMemory and i.RestrictionId.
            // Each isnull((select i.X where i.RestrictionId IS NULL), r.X) picks the instance
            // value when the instance has no restriction, and otherwise the joined restriction
            // value. Example: with RestrictionId 7, the inner select yields no row, so it becomes
            // NULL and r.X from restriction 7 is used. With RestrictionId NULL, i.X is used.
            string[] commands = {"BEGIN TRANSACTION",

                                 "ALTER TABLE [RvmInstance] ADD [AllowOptimizeCpuAndMemory] [bit] NOT NULL DEFAULT 1",
                                 "ALTER TABLE [RvmRestriction] ADD [AllowOptimizeCpuAndMemory] [bit] NOT NULL DEFAULT 1",

                                 "ALTER TABLE [RvmInstance] Add  [RestrictionId] [bigint] NULL",

                // Update RvmInstanceView
                            @"ALTER VIEW [dbo].[RvmInstanceView]
                                            AS
	                                            SELECT  
	                                            i.ID ID, 
		                                        i.Guid Guid, 
		                                        i.UserId UserId,
		                                        i.BytesDownloaded BytesDownloaded,
		                                        i.BytesTotal BytesTotal,
		                                        i.Progress Progress,
		                                        i.SecondsElapsed SecondsElapsed,
		                                        [dbo].[GetInstanceMode] (
			                                        isnull((select i.ExpirationDate where i.RestrictionId IS NULL), r.ExpirationDate),
			                                        i.CacheExpirationDate,
			                                        i.Mode,
			                                        i.Obsolete
		                                        ) Mode,
		                                        i.Retries Retries,
		                                        i.LastSync LastSync,
		                                        i.SourceVmId SourceVmId,
		                                        i.Revoked Revoked,
		                                        i.RevokingUser RevokingUser,
		                                        i.RevokingTime RevokingTime,
		                                        i.LastPolicyUpdateTime LastPolicyUpdateTime,
	                                            i.CacheExpirationDate CacheExpirationDate,
	                                            isnull((select i.ExpirationDate                  where i.RestrictionId IS NULL), r.ExpirationDate)                  ExpirationDate,
	                                            isnull((select i.ActivationDate                  where i.RestrictionId IS NULL), r.ActivationDate)                  ActivationDate,
	                                            isnull((select i.UsbPorts                        where i.RestrictionId IS NULL), r.UsbPorts)                        UsbPorts,
	                                            isnull((select i.AllowSharedFoldersSetting       where i.RestrictionId IS NULL), r.AllowSharedFoldersSetting)       AllowSharedFoldersSetting,
	                                            isnull((select i.AllowChangeMemoryAndCpuSettings where i.RestrictionId IS NULL), r.AllowChangeMemoryAndCpuSettings) AllowChangeMemoryAndCpuSettings,
	                                            isnull((select i.AllowFileCopyOperations         where i.RestrictionId IS NULL), r.AllowFileCopyOperations)         AllowFileCopyOperations,
	                                            isnull((select i.AllowFileDragDropOperations     where i.RestrictionId IS NULL), r.AllowFileDragDropOperations)     AllowFileDragDropOperations,
	                                            isnull((select i.AllowOptimizeCpuAndMemory       where i.RestrictionId IS NULL), r.AllowOptimizeCpuAndMemory)       AllowOptimizeCpuAndMemory,
	                                            isnull((select i.AllowMultipleInstances          where i.RestrictionId IS NULL), r.AllowMultipleInstances)          AllowMultipleInstances,
	                                            isnull((select i.RequirePasswordChange           where i.RestrictionId IS NULL), r.RequirePasswordChange)           RequirePasswordChange,
	                                            isnull((select i.PowerOnPasswordToAd             where i.RestrictionId IS NULL), r.PowerOnPasswordToAd)             PowerOnPasswordToAd,
	                                            isnull((select i.ServerPolling                   where i.RestrictionId IS NULL), r.ServerPolling)                   ServerPolling,
	                                            isnull((select i.ServerPollingUnits              where i.RestrictionId IS NULL), r.ServerPollingUnits)              ServerPollingUnits,
	                                            isnull((select i.CacheLifetime                   where i.RestrictionId IS NULL), r.CacheLifetime)                   CacheLifetime,
	                                            isnull((select i.ServerUrl                       where i.RestrictionId IS NULL), r.ServerUrl)                       ServerUrl,
	                                            isnull((select i.ExpirationMsg                   where i.RestrictionId IS NULL), r.ExpirationMsg)                   ExpirationMsg,
	                                            isnull((select i.ShowWarningMsg                  where i.RestrictionId IS NULL), r.ShowWarningMsg)                  ShowWarningMsg,
	                                            isnull((select i.WarningMsgText                  where i.RestrictionId IS NULL), r.WarningMsgText)                  WarningMsgText,
	                                            isnull((select i.WarningMsgTime                  where i.RestrictionId IS NULL), r.WarningMsgTime)                  WarningMsgTime,
		                                        i.Version Version,
		                                        i.UploadPolicyId UploadPolicyId, 
		                                        i.BaseImageId BaseImageId,
		                                        i.PvdId PvdId,
		                                        i.Domain Domain,
		                                        i.DomainAdmin DomainAdmin,
		                                        i.AdminPassword AdminPassword,
		                                        i.Pattern Pattern,
		                                        i.OU OU,
		                                        i.DjoinBlob DjoinBlob,
		                                        i.Obsolete Obsolete,
		                                        i.Wiped Wiped,
		                                        i.EncryptionKey EncryptionKey,
		                                        i.MachineName MachineName,
		                                        i.RestrictionId RestrictionId,
		                                        r.Name RestrictionName,
		                                        r.Guid RestrictionGuid  
	                                            FROM  dbo.RvmInstance i
	                                            LEFT JOIN dbo.RvmRestriction r 
	                                                  ON i.RestrictionId = r.ID",
                                 "COMMIT"};

            // The bool returned by PerformDbCommands becomes this step's result. The upgrade
            // runner sees only this flag, so this method adds no error handling of its own. Mode
            // is computed from the same effective expiration date as the ExpirationDate column, so
            // both columns follow the same instance-or-restriction choice.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }



        /// <summary>
        /// Updates the RvmRestrictionWithEntitlementCount view
        /// </summary>
        [ServerUpgrade20ToLatest.SqlUpgradeCommand(300)]
        public static bool Upgrade55_AddRvmRestrictionWithEntitlementCount(SqlConnection connection) {
            // The counts are taken in two levels because one query that joined both RvmEntitlement
            // and RvmInstance would multiply rows. For example, a restriction with 2 entitlements
            // and 3 instances would give 6 for both counts. The inner query counts entitlements
            // per restriction, and the outer query joins instances to that result and counts them.
            // Both joins are LEFT OUTER and COUNT skips NULLs, so a restriction with no
            // entitlements or instances gets 0. Since the inner query selects RvmRestriction.*,
            // both GROUP BY lists must name every RvmRestriction column. A column added to that
            // table later has to be added to both lists as well.
            string[] commands = {"BEGIN TRANSACTION",

                            @"ALTER VIEW [dbo].[RvmRestrictionWithEntitlementCount] AS
                                        	SELECT A.*, COUNT(dbo.RvmInstance.ID) AS InstanceCount FROM (
		                                    SELECT   dbo.RvmRestriction.*, COUNT(dbo.RvmEntitlement.ID) AS EntitlementCount
		                                    FROM     dbo.RvmRestriction LEFT OUTER JOIN
				                                     dbo.RvmEntitlement ON dbo.RvmEntitlement.RestrictionId = dbo.RvmRestriction.ID
		                                    GROUP BY dbo.RvmRestriction.ID, 
				                                     dbo.RvmRestriction.Guid, 
				                                     dbo.RvmRestriction.Name, 
				                                     dbo.RvmRestriction.Description, 
				                                     dbo.RvmRestriction.ExpirationDate, 
				                                     dbo.RvmRestriction.ActivationDate, 
				                                     dbo.RvmRestriction.UsbPorts,  
				                                     dbo.RvmRestriction.AllowSharedFoldersSetting, 
				                                     dbo.RvmRestriction.AllowChangeMemoryAndCpuSettings,
				                                     dbo.RvmRestriction.AllowFileCopyOperations, 
				                                     dbo.RvmRestriction.AllowFileDragDropOperations, 
				                                     dbo.RvmRestriction.AllowMultipleInstances, 
				                                     dbo.RvmRestriction.AllowOptimizeCpuAndMemory,
				                                     dbo.RvmRestriction.RequirePasswordChange,  
				                                     dbo.RvmRestriction.PowerOnPasswordToAd, 
				                                     dbo.RvmRestriction.ServerPolling, 
				                                     dbo.RvmRestriction.ServerPollingUnits, 
				                                     dbo.RvmRestriction.CacheLifetime, 
				                                     dbo.RvmRestriction.ServerUrl, 
				                                     dbo.RvmRestriction.ExpirationMsg,
				                                     dbo.RvmRestriction.ShowWarningMsg, 
				                                     dbo.RvmRestriction.WarningMsgText, 
				                                     dbo.RvmRestriction.WarningMsgTime, 
				                                     dbo.RvmRestriction.Version
	                                    ) A LEFT OUTER JOIN dbo.RvmInstance ON dbo.RvmInstance.RestrictionId = A.ID
	                                    GROUP BY A.ID, 
		                                         A.Guid, 
			                                     A.Name, 
			                                     A.Description, 
			                                     A.ExpirationDate, 
			                                     A.ActivationDate, 
			                                     A.UsbPorts,  
			                                     A.AllowSharedFoldersSetting, 
			                                     A.AllowChangeMemoryAndCpuSettings,
			                                     A.AllowFileCopyOperations, 
			                                     A.AllowFileDragDropOperations, 
			                                     A.AllowOptimizeCpuAndMemory,
			                                     A.AllowMultipleInstances, 
			                                     A.RequirePasswordChange,  
			                                     A.PowerOnPasswordToAd, 
			                                     A.ServerPolling, 
			                                     A.ServerPollingUnits, 
			                                     A.CacheLifetime, 
			                                     A.ServerUrl, 
			                                     A.ExpirationMsg,
			                                     A.ShowWarningMsg, 
			                                     A.WarningMsgText, 
			                                     A.WarningMsgTime, 
			                                     A.Version,
			                                     A.EntitlementCount",

                                 "COMMIT"};

            // The outer GROUP BY must also list A.EntitlementCount, because it is a selected
            // column of A that is not aggregated at that level.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }



        /// <summary>
        /// Drops ProgramFilesHash since it holds no data
        /// </summary>
        [ServerUpgrade20ToLatest.SqlUpgradeCommand(301)]
        public static bool Upgrade56_DropProgramFilesHash(SqlConnection connection) {
            // GetDefaultConstraints gets only the table name, so every name it returns for
            // ContainerObjects is dropped below, not only those on ProgramFilesHash. SQL Server
            // refuses DROP COLUMN while a default constraint is bound to that column, so the
            // constraint drops must come first.
            IList<string> dropDefaultConstraintCommands = GetDefaultConstraints(connection, "ContainerObjects");

            // Each constraint name becomes its own ALTER TABLE statement, in the order
            // GetDefaultConstraints returned them. Example: two returned names give two DROP
            // CONSTRAINT commands, and the DROP COLUMN added next makes three. With an empty list,
            // the DROP COLUMN is the only command. The names are appended without brackets.
            IList<string> commands = dropDefaultConstraintCommands.Select(constraint => "ALTER TABLE [ContainerObjects] DROP CONSTRAINT " + constraint).ToList();
            // DROP COLUMN is added last so that it follows every constraint drop. Unlike the other
            // steps, no "BEGIN TRANSACTION" and "COMMIT" strings are placed around this list.
            commands.Add("ALTER TABLE [ContainerObjects] DROP COLUMN [ProgramFilesHash]");

            // An IList is passed here, while the other steps pass a string array, so
            // PerformDbCommands accepts both.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }


        /// <summary>
        /// Adds Encryption key column to RvmSourceVm
        /// </summary>
        [ServerUpgrade20ToLatest.SqlUpgradeCommand(302)]
        public static bool Upgrade56_AddFlexEncryptionKey(SqlConnection connection) {
            // The column is nullable nvarchar(MAX), so existing RvmSourceVm rows get NULL and need
            // no default.
            string[] commands = {"BEGIN TRANSACTION",

                                 "ALTER TABLE RvmSourceVm ADD [EncryptionKey] nvarchar(MAX) NULL",

                                 "COMMIT"};

            // The flag from PerformDbCommands is returned unchanged as the step result.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Fix bug with RvmTerminationUtils which caused the 
        /// the AD password to set to AdminPassword always.
        /// </summary>
        [ServerUpgrade20ToLatest.SqlUpgradeCommand(303)]
        public static bool Upgrade56_FixUseADPassword(SqlConnection connection) {
            // This view matches the one from step 299 except for two columns.
            // RequirePasswordChange and PowerOnPasswordToAd now come straight from the instance
            // row, whatever its RestrictionId. In step 299 they went through the isnull
            // instance-or-restriction choice. Every other column keeps the step 299 logic, so
            // later edits to RvmInstanceView should start from this definition.
            string[] commands = {"BEGIN TRANSACTION",

                                 // Update RvmInstanceView
                            @"ALTER VIEW [dbo].[RvmInstanceView]
                                            AS
	                                            SELECT  
	                                            i.ID ID, 
		                                        i.Guid Guid, 
		                                        i.UserId UserId,
		                                        i.BytesDownloaded BytesDownloaded,
		                                        i.BytesTotal BytesTotal,
		                                        i.Progress Progress,
		                                        i.SecondsElapsed SecondsElapsed,
		                                        [dbo].[GetInstanceMode] (
			                                        isnull((select i.ExpirationDate where i.RestrictionId IS NULL), r.ExpirationDate),
			                                        i.CacheExpirationDate,
			                                        i.Mode,
			                                        i.Obsolete
		                                        ) Mode,
		                                        i.Retries Retries,
		                                        i.LastSync LastSync,
		                                        i.SourceVmId SourceVmId,
		                                        i.Revoked Revoked,
		                                        i.RevokingUser RevokingUser,
		                                        i.RevokingTime RevokingTime,
		                                        i.LastPolicyUpdateTime LastPolicyUpdateTime,
	                                            i.CacheExpirationDate CacheExpirationDate,
	                                            i.RequirePasswordChange RequirePasswordChange,
	                                            i.PowerOnPasswordToAd   PowerOnPasswordToAd,
	                                            isnull((select i.ExpirationDate                  where i.RestrictionId IS NULL), r.ExpirationDate)                  ExpirationDate,
	                                            isnull((select i.ActivationDate                  where i.RestrictionId IS NULL), r.ActivationDate)                  ActivationDate,
	                                            isnull((select i.UsbPorts                        where i.RestrictionId IS NULL), r.UsbPorts)                        UsbPorts,
	                                            isnull((select i.AllowSharedFoldersSetting       where i.RestrictionId IS NULL), r.AllowSharedFoldersSetting)       AllowSharedFoldersSetting,
	                                            isnull((select i.AllowChangeMemoryAndCpuSettings where i.RestrictionId IS NULL), r.AllowChangeMemoryAndCpuSettings) AllowChangeMemoryAndCpuSettings,
	                                            isnull((select i.AllowFileCopyOperations         where i.RestrictionId IS NULL), r.AllowFileCopyOperations)         AllowFileCopyOperations,
	                                            isnull((select i.AllowFileDragDropOperations     where i.RestrictionId IS NULL), r.AllowFileDragDropOperations)     AllowFileDragDropOperations,
	                                            isnull((select i.AllowOptimizeCpuAndMemory       where i.RestrictionId IS NULL), r.AllowOptimizeCpuAndMemory)       AllowOptimizeCpuAndMemory,
	                                            isnull((select i.AllowMultipleInstances          where i.RestrictionId IS NULL), r.AllowMultipleInstances)          AllowMultipleInstances,
	                                            isnull((select i.ServerPolling                   where i.RestrictionId IS NULL), r.ServerPolling)                   ServerPolling,
	                                            isnull((select i.ServerPollingUnits              where i.RestrictionId IS NULL), r.ServerPollingUnits)              ServerPollingUnits,
	                                            isnull((select i.CacheLifetime                   where i.RestrictionId IS NULL), r.CacheLifetime)                   CacheLifetime,
	                                            isnull((select i.ServerUrl                       where i.RestrictionId IS NULL), r.ServerUrl)                       ServerUrl,
	                                            isnull((select i.ExpirationMsg                   where i.RestrictionId IS NULL), r.ExpirationMsg)                   ExpirationMsg,
	                                            isnull((select i.ShowWarningMsg                  where i.RestrictionId IS NULL), r.ShowWarningMsg)                  ShowWarningMsg,
	                                            isnull((select i.WarningMsgText                  where i.RestrictionId IS NULL), r.WarningMsgText)                  WarningMsgText,
	                                            isnull((select i.WarningMsgTime                  where i.RestrictionId IS NULL), r.WarningMsgTime)                  WarningMsgTime,
		                                        i.Version Version,
		                                        i.UploadPolicyId UploadPolicyId, 
		                                        i.BaseImageId BaseImageId,
		                                        i.PvdId PvdId,
		                                        i.Domain Domain,
		                                        i.DomainAdmin DomainAdmin,
		                                        i.AdminPassword AdminPassword,
		                                        i.Pattern Pattern,
		                                        i.OU OU,
		                                        i.DjoinBlob DjoinBlob,
		                                        i.Obsolete Obsolete,
		                                        i.Wiped Wiped,
		                                        i.EncryptionKey EncryptionKey,
		                                        i.MachineName MachineName,
		                                        i.RestrictionId RestrictionId,
		                                        r.Name RestrictionName,
		                                        r.Guid RestrictionGuid  
	                                            FROM  dbo.RvmInstance i
	                                            LEFT JOIN dbo.RvmRestriction r 
	                                                  ON i.RestrictionId = r.ID",

                                 "COMMIT"};

            // ALTER VIEW replaces the step 299 definition in place, so the view's name and the
            // objects that depend on it are kept.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Recreates the combined-mgmt-node view.
        /// </summary>
        [ServerUpgrade20ToLatest.SqlUpgradeCommand(304)]
        public static bool Upgrade56_CombinedMgmtNode(SqlConnection connection) {
            // The view is dropped only if it exists, and then created. The CREATE VIEW is a
            // separate command string because SQL Server requires CREATE VIEW to begin its batch.
            // The CASE uses its first matching WHEN. Example: Up = 1, IsActive = 0 and
            // MongoServiceStatus = 4 gives 3, not 1, because the IsActive test comes first.
            // VolumeHaveEnoughSpace = 0 gives 4 whatever Up is. A row matching no WHEN gets a NULL
            // Status. The WHERE test on mongo.ServiceName is not true for a NULL ServiceName, so
            // management nodes with no MongoServerNodes row are left out.
            String[] commands = {"BEGIN TRANSACTION",
                                    @"IF OBJECT_ID ('CombinedMgmtNode', 'view') IS NOT NULL
											DROP VIEW [dbo].[CombinedMgmtNode]",


                                    @"CREATE VIEW [dbo].[CombinedMgmtNode]
                                                AS
                                                SELECT mgmt.ID as ID, mgmt.Server as Name, 
	                                                CASE 
		                                                WHEN mongo.VolumeHaveEnoughSpace = 0 THEN 4
		                                                WHEN mgmt.Up = 0 THEN 0
		                                                WHEN mgmt.Up = 1 AND mongo.IsActive = 0 THEN 3
		                                                WHEN mgmt.Up = 1 AND mongo.MongoServiceStatus <> 4 THEN 3
		                                                WHEN mgmt.Up = 1 AND mongo.MongoReplicaSetStatus NOT IN (1, 2) THEN 3
		                                                WHEN mgmt.Up = 1 AND mongo.MongoServiceStatus = 4 THEN 1
		                                                WHEN mgmt.Up = 2 THEN 2
	                                                END as Status,    
		                                                mgmt.Cpu as Cpu, mgmt.UsedMemory as Ram, mgmt.TotalRam as TotalRam, mgmt.Version as Version, mongo.VolumePath as MongoVolumePath
                                                from dbo.ServerNode mgmt
                                                LEFT OUTER JOIN dbo.MongoServerNodes mongo on mgmt.ID = mongo.ServerId
                                                WHERE mgmt.Management=1 AND mgmt.Obsolete=0 AND mongo.ServiceName NOT LIKE '%Arbiter%'",
                                    "COMMIT"};

            // The returned flag is the step result. The view's columns are ID, Name, Status, Cpu,
            // Ram, TotalRam, Version and MongoVolumePath, in that order.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Adds columns to determine offline behavior of domain joins
        /// </summary>
        [ServerUpgrade20ToLatest.SqlUpgradeCommand(305)]
        public static bool Upgrade56_OfflineDomainJoin(SqlConnection connection) {
            // Each of the four columns is added with the same definition to both RvmEntitlement
            // and RvmInstance, so the two tables must be changed together. The nvarchar(MAX)
            // columns are nullable and stay NULL on existing rows. Existing rows get 0 for
            // RootCaCerts and 1 for Reuse from their NOT NULL defaults.
            string[] commands = {"BEGIN TRANSACTION",

                                 "ALTER TABLE RvmEntitlement ADD [PolicyNames]   [nvarchar](MAX) NULL",
                                 "ALTER TABLE RvmEntitlement ADD [CertTemplate]  [nvarchar](MAX) NULL",
                                 "ALTER TABLE RvmEntitlement ADD [RootCaCerts]   [bit] NOT NULL  DEFAULT 0",
                                 "ALTER TABLE RvmEntitlement ADD [Reuse]         [bit] NOT NULL  DEFAULT 1",
                                 "ALTER TABLE RvmInstance    ADD [PolicyNames]   [nvarchar](MAX) NULL",
                                 "ALTER TABLE RvmInstance    ADD [CertTemplate]  [nvarchar](MAX) NULL",
                                 "ALTER TABLE RvmInstance    ADD [RootCaCerts]   [bit] NOT NULL  DEFAULT 0",
                                 "ALTER TABLE RvmInstance    ADD [Reuse]         [bit] NOT NULL  DEFAULT 1",

                                 "COMMIT"};

            // The flag from PerformDbCommands is returned unchanged as the step result.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Adds the new report Branch Reflector summary
        /// </summary>
        [ServerUpgrade20ToLatest.SqlUpgradeCommand(306)]
        public static bool Upgrade57_BRCvdSummary(SqlConnection connection) {
            // Any existing procedure is dropped first so that CREATE PROCEDURE can run on a
            // database that already has it. The loop walks from @starttime toward @endtime one
            // window at a time, with each window's end given by GetReportEndDate and clipped to
            // @endtime. @query is rebuilt on every pass and appended to @all with UNION ALL, and
            // Execute runs @all once after the loop ends, so every window is included. A @resolution of 0 is raised to 1
            // before the loop starts. @diff counts whole days, so a range shorter than one day
            // starts at 0 and the loop stops after its first pass.
            string[] commands = {"BEGIN TRANSACTION",
                                 @"IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[SP_Report_BR_CVD_Summary]') AND type in (N'P'))
                DROP PROCEDURE [dbo].[SP_Report_BR_CVD_Summary]",
                                 @"CREATE PROCEDURE [dbo].[SP_Report_BR_CVD_Summary]
                @starttime datetime,
                 @endtime datetime,
                 @resolution int,
                 @resolutionUnit int = 1
                as  
                 declare @from datetime
                 declare @to datetime
                 declare @diff int 
                 declare @all varchar(max)
                set @from = @starttime
                 set @to = @endtime
                 set @diff = datediff(day,@starttime,@endtime) 
 
                 if @resolution=0
                 begin
                 set @resolution=1
                 end
 

                 while 1=1
                 begin
                  set @to = dbo.GetReportEndDate(@from, @resolution, @resolutionUnit)
  
                  if( @to > @endtime)
                  begin
                   set @to = @endtime
                  end  
                  DECLARE @query VARCHAR(8000)
SET @query = '
select *
from
(
  select [CvdId] as cvd,[Name],[LastUser],long.ID as minorid
  from [MirageDB].[dbo].[Event] as event,[MirageDB].[dbo].[PVD] as pvd,[MirageDB].[dbo].[LongEventCodes] as long
  where [ShortDescription] = 86 and event.CvdId = pvd.ID and  event.LongDescription = long.ID  and '+'""'+ CAST(@from AS VARCHAR(20)) +'"" < StartTime and StartTime <'+ '""'+CAST(@to AS VARCHAR(20)) +'""

) as  d
pivot
(
  count(minorid)
  for minorid in ([1651],[1652],[1653])
) piv'
set @all = isnull(@all + ' union all ', '') + @query

SET QUOTED_IDENTIFIER ON
  SET NOCOUNT ON  
  set @diff= @diff - DateDiff(day,@from, @to)
  set @from= @to

  SET NOCOUNT Off  

  if( @diff <= 0)
  begin
  break
  end  

 end
Execute(@all)",
                                    "COMMIT"};

            // Each window's query keeps events whose StartTime is strictly between @from and @to,
            // so an event exactly on a window boundary falls in neither window. The dates are cast
            // to VARCHAR(20) and joined into the query text, so the date format depends on that
            // cast. Inside each window, the pivot turns the count of rows per minorid into one
            // column for each of the three listed codes, and a code with no events gets 0. The
            // returned flag is the step result.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Changed stored procedure - the from and the destination are the same, the events of the destination is retrived multiple times
        /// </summary>
        [ServerUpgrade20ToLatest.SqlUpgradeCommand(307)]
        public static bool Upgrade57_BRCvdSum(SqlConnection connection) {
            // This procedure has the same windowing loop as SP_Report_BR_CVD_Summary. Each
            // window's rows are inserted into #timeseries, and the rows are returned by one select
            // after the loop ends. Example: if GetReportEndDate yields three-day windows over a
            // ten-day range, @diff goes 10, 7, 4, 1, then 0 after a final window clipped at
            // @endtime, which makes four passes. The insert uses select *, so the ten columns of
            // Func_Report_BR_Details must match the ten columns of #timeseries by position.
            string[] commands = {"BEGIN TRANSACTION",
                                 @"IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[SP_Report_BR_Sum]') AND type in (N'P'))
                DROP PROCEDURE [dbo].[SP_Report_BR_Sum]",
                                 @"CREATE PROCEDURE [dbo].[SP_Report_BR_Sum]
                 @starttime datetime,
                 @endtime datetime,
                 @resolution int,
                 @resolutionUnit int = 1
                as  
                 declare @from datetime
                 declare @to datetime
                 declare @diff int
 
                 set @from = @starttime
                 set @to = @endtime
                 set @diff = datediff(day,@starttime,@endtime) 
 
                 if @resolution=0
                 begin
                 set @resolution=1
                 end
 
 
                 CREATE TABLE #timeseries          
                     ( 
                  CVD varchar(100),
                  Name varchar(250),
                  LastUser varchar(250),
                  minorcode varchar(250),
                  Starttime datetime,
                  BR varchar(250),
                  Timedown varchar(250),
                  BI varchar(250),
                  Layers varchar(250),
                  Potential varchar(250)
  
                      ) 
                 while 1=1
                 begin
                  set @to = dbo.GetReportEndDate(@from, @resolution, @resolutionUnit)
  
                  if( @to > @endtime)
                  begin
                   set @to = @endtime
                  end  
  
                  insert into #timeseries select * from [dbo].[Func_Report_BR_Details](@from, @to, @starttime)
  
    
                  SET NOCOUNT ON  
                  set @diff= @diff - DateDiff(day,@from, @to)
                  set @from= @to

                  SET NOCOUNT Off  

                  if( @diff <= 0)
                  begin
                  break
                  end  

                 end
 
                 select * from #timeseries",
                                    "COMMIT"};

            // The function is called with (@from, @to, @starttime), so its own @starttime and
            // @endtime receive the window bounds, and @fromtime receives the report start. The
            // returned flag is the step result.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Adds the Func_Report_BR_Details, the original report was based on stored procedure and its return value could not be used in joins.
        /// </summary>
        [ServerUpgrade20ToLatest.SqlUpgradeCommand(308)]
        public static bool Upgrade57_AddBRDetails(SqlConnection connection) {
            // An inline table-valued function returns a table that can appear in FROM, joins and
            // insert...select, which a procedure's result set cannot. The existence check lists
            // every function type code, so any earlier function kind with this name is dropped. BR
            // is the text after 'BR:', where +3 skips those three characters, and it ends before '
            // Potential'. When the computed length is not positive, BR becomes 'None'. Potential
            // takes at most 100 characters after 'BRs:'. Events are kept only when StartTime lies
            // strictly between the two bounds.
            string[] commands = {"BEGIN TRANSACTION",
                                 @"IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Func_Report_BR_Details]') AND type in (N'FN', N'IF', N'TF', N'FS', N'FT')) 
                DROP FUNCTION [dbo].[Func_Report_BR_Details]",
                                    @"CREATE FUNCTION [dbo].[Func_Report_BR_Details]
                (	
	                @starttime datetime,
	                @endtime datetime,
	                @fromtime datetime
                )
                RETURNS TABLE

                AS
                RETURN 
                (
                    select [CvdId] as cvd,[Name] as name ,[LastUser],Replace([Value],'Branch reflector','BR' )as minorcode,StartTime,
                       CASE WHEN LEN(substring([ExceptionDescription],charindex('BR:',[ExceptionDescription])+3,charindex(' Potential',[ExceptionDescription])
                      -charindex('BR:',[ExceptionDescription])-9)) > 0 THEN substring([ExceptionDescription],charindex('BR:',[ExceptionDescription])+3,charindex(' Potential',[ExceptionDescription])
                      -charindex('BR:',[ExceptionDescription])-9) ELSE 'None' END
                       as BR,substring([ExceptionDescription],charindex('CVD spent',[ExceptionDescription])+10,charindex('of',[ExceptionDescription])
                      -charindex('CVD spent',[ExceptionDescription])-10) as time,substring([ExceptionDescription],charindex('BI:',[ExceptionDescription])+4,charindex('layers:',[ExceptionDescription])
                      -charindex('BI:',[ExceptionDescription])-14) as BI,substring([ExceptionDescription],charindex('layers:',[ExceptionDescription])+8,charindex(', Current',[ExceptionDescription])
                      -charindex('layers:',[ExceptionDescription])-8) as layers,substring([ExceptionDescription],charindex('BRs:',[ExceptionDescription])+4,100) as Potential 
                       from [MirageDB].[dbo].[Event] as event,[MirageDB].[dbo].[PVD] as pvd,[MirageDB].[dbo].[LongEventCodes] as long
                      where [ShortDescription] = '86' and event.CvdId = pvd.ID and  event.LongDescription = long.ID 
                      and @startTime < Starttime and Starttime < @endTime
                )",
                                    "COMMIT"};

            // The returned flag is the step result. Any change to the names or order of this
            // function's output columns must also be made in the #timeseries table of
            // SP_Report_BR_Sum.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

    }
}
