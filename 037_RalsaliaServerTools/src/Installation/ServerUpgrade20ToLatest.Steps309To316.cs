/*
 * Upgrade steps 309 to 316 for the server database: each step builds an ordered array of T-SQL
 * strings and returns what ServerUpgradeUtils.PerformDbCommands reports for that array on the open
 * connection. The steps wrap their statements in separate BEGIN TRANSACTION and COMMIT strings.
 * Each CREATE or ALTER of a function, view or procedure sits in its own string, since SQL Server
 * requires those to start a batch. Later steps depend on earlier ones: 310 reads the function
 * built in 309, and 314 and 315 read columns added in 313. Private helpers build archive-layer,
 * subnet and work-queue SQL or read rows into collections.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Management.Server.BackRunner;
using Ralsalia.Server.Tools.Database;
using System.Collections.Generic;

namespace Ralsalia.Server.Tools.Installation
{
    public partial class ServerUpgrade20ToLatest
    {
        /// <summary>
        /// Rebuilds Func_Report_Inventory_Details as a parameterless inline table function
        /// returning one row per non-obsolete Container joined to its ContainerObjects row. The
        /// drop runs first, so the step works whether or not the function exists. Laptop 1 becomes
        /// 'Laptop', 0 the other label, and any other value, including NULL, gives NULL.
        /// </summary>
        [SqlUpgradeCommand(309)]
       public static bool Upgrade57_AddInventoryDetails(SqlConnection connection)
        {
                    // The os column takes an 80-character window a fixed offset past
                    // 'CIM_OperatingSystem.Name' and keeps what precedes the first '|'. SUBSTRING
                    // from position 0 returns one character less than the length, so 'Windows
                    // 10|x' with '|' at 11 yields 'Windows 10'. With no '|', CHARINDEX gives 0 and
                    // os is empty. memory is cut the same way up to '<'. value() reads only the
                    // first FixedDrives element and gives NULL when the attribute is missing.
                    // Characteristics text that is not valid XML makes the CAST raise an error.
                    var perform = new[]
                    {    "BEGIN TRANSACTION" ,                         

                          @"IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Func_Report_Inventory_Details]') AND type in (N'FN', N'IF', N'TF', N'FS', N'FT'))
                DROP FUNCTION [dbo].[Func_Report_Inventory_Details]",
                          @"CREATE FUNCTION [dbo].[Func_Report_Inventory_Details]
                ( 

                )
                RETURNS TABLE

                AS
                RETURN 
                (

                SELECT
                        deviceid,
                        hostName,
                        userName,
                        vendor,
                        model,
                        serial_number,
                        processor_type,
                        characteristicsXml.value('(/ContainerCharacteristics/MachineInventory/FixedDrives/@Freespace)[1]','bigint') AS freespace,
                characteristicsXml.value('(/ContainerCharacteristics/MachineInventory/FixedDrives/@Totalsize)[1]','bigint') AS totalspace
                        ,SUBSTRING(SUBSTRING(Characteristics,CHARINDEX('CIM_OperatingSystem.Name',[Characteristics]) + 44,80),0,CHARINDEX('|',SUBSTRING(Characteristics,CHARINDEX('CIM_OperatingSystem.Name',

                [Characteristics]) + 44,80))) as os,
                        SUBSTRING(SUBSTRING(Characteristics,CHARINDEX('TotalPhysicalMemory',[Characteristics]) + 39,80),0,CHARINDEX('<',SUBSTRING(Characteristics,CHARINDEX('TotalPhysicalMemory',[Characteristics]) 
                + 39,80))) as memory,
                        CASE
                    when Laptop = 1 then 'Laptop'
                    when Laptop = 0 then 'Dektop'
                    END as Laptop
                FROM
                        (SELECT
                                [dbo].[Container].[ID] AS deviceid,
                                [MachineName] AS hostName,       
                                [LastUser] AS userName,
                                [dbo].[Container].[Vendor] AS vendor,
                                [dbo].[Container].[Model] AS model,
                                [dbo].[Container].[BIOS] AS serial_number,
                                [dbo].[Container].[hal] AS processor_type,
                                CAST([Characteristics] AS XML) AS characteristicsXml,
			                    [dbo].[ContainerObjects].[Characteristics] as Characteristics,
                                [dbo].[Container].[Laptop] AS laptop           
                        FROM [dbo].[ContainerObjects] INNER JOIN [dbo].[Container]
                        ON [dbo].[ContainerObjects].ID  =  [dbo].[Container].ID AND [Container].Obsolete = 0
                        LEFT OUTER JOIN [dbo].[Pvd] ON [dbo].[Pvd].ID = [dbo].[Container].PvdId) AS convertedToXml
                WHERE characteristicsXml IS NOT NULL

                )",
                          "COMMIT",
                         }

            ;
            return ServerUpgradeUtils.PerformDbCommands(perform, connection);
        }


        /// <summary>
        /// Recreates SP_Report_DEVICE_SUMMARY, which copies the rows of the step 309 function into
        /// a temporary table and returns them, so 309 must have run first.
        /// </summary>
        [SqlUpgradeCommand(310)]
        public static bool Upgrade57_DeviceSummary(SqlConnection connection)
        {
            // INSERT ... SELECT * maps columns by position, so the twelve temp-table columns must
            // match the function's twelve output columns in order and count. A column added to the
            // function but not here makes the insert fail.
            var perform = new[]
                              {
                    "BEGIN TRANSACTION",

                              @"IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[SP_Report_DEVICE_SUMMARY]') AND type in (N'P')) 
                DROP PROCEDURE [dbo].[SP_Report_DEVICE_SUMMARY]",


                    @"CREATE PROCEDURE [dbo].[SP_Report_DEVICE_SUMMARY]
                as 

				 CREATE TABLE #timeseries          
            ( 
                  deviceid int,
                  host_name varchar(250),
                  user_name varchar(250),
                  vendor varchar(250),
                  model varchar(250),
                  serial_no varchar(250),
                  processor_type varchar(250),
                  freespace bigint,
                  totalspace bigint,
                  os varchar(250),
                  memory varchar(250),
                  laptop varchar(15)
  
                      ) 

 
                  insert into #timeseries select * from [dbo].[Func_Report_Inventory_Details]()

 
                 select * from #timeseries",
                    "COMMIT",

                };
            return ServerUpgradeUtils.PerformDbCommands(perform, connection);
        }

        /// <summary>
        /// Adds InactiveCause to MongoServerNodes as NOT NULL DEFAULT 0, so every existing row gets
        /// 0, which the view in step 312 maps to status 3 for an inactive node. There is no
        /// existence check, so the column must be absent.
        /// </summary>
        [SqlUpgradeCommand(311)]
        public static bool Upgrade58_AddInactiveCauseColumn(SqlConnection connection)
        {
            var perform = new[]
            {
                    "BEGIN TRANSACTION",
                         "ALTER TABLE MongoServerNodes ADD [InactiveCause] bigint NOT NULL DEFAULT 0",
                    "COMMIT",
            };
            return ServerUpgradeUtils.PerformDbCommands(perform, connection);
        }

        /// <summary>
        /// Recreates CombinedMgmtNode, listing non-obsolete management servers with a numeric
        /// Status. Arbiter services are excluded inside the join condition, so a server whose only
        /// Mongo rows are arbiters still appears with NULL Mongo columns. Two non-arbiter rows for
        /// one server give two view rows.
        /// </summary>
        [SqlUpgradeCommand(312)]
        public static bool Upgrade58_CombinedMgmtNode(SqlConnection connection)
        {
            // CASE takes the first true branch. Up=0 gives 0 and Up=2 gives 2. With Up=1, an
            // inactive node maps InactiveCause 0..3 to 3..6. Otherwise service status other than 4
            // gives 3, replica-set status 5 gives 7, replica-set status outside 1 and 2 gives 3,
            // and only then service status 4 gives 1. Example: Up=1, active, service 4, replica
            // set 2 yields 1. With no Mongo row, every Mongo comparison is unknown, so Up=1 yields
            // NULL.
            var perform = new[]
                    {    "BEGIN TRANSACTION" ,                         
                          @"IF OBJECT_ID ('CombinedMgmtNode', 'view') IS NOT NULL
											DROP VIEW [dbo].[CombinedMgmtNode]",
                          @"CREATE VIEW [dbo].[CombinedMgmtNode]
                                            AS
	                                            SELECT mgmt.ID as ID, mgmt.Server as Name, 
			                                            CASE 
				                                            WHEN mgmt.Up = 0 THEN 0
				                                            WHEN mgmt.Up = 1 AND mongo.IsActive = 0 AND mongo.InactiveCause = 0 THEN 3
				                                            WHEN mgmt.Up = 1 AND mongo.IsActive = 0 AND mongo.InactiveCause = 1 THEN 4
				                                            WHEN mgmt.Up = 1 AND mongo.IsActive = 0 AND mongo.InactiveCause = 2 THEN 5
				                                            WHEN mgmt.Up = 1 AND mongo.IsActive = 0 AND mongo.InactiveCause = 3 THEN 6
				                                            WHEN mgmt.Up = 1 AND mongo.MongoServiceStatus <> 4 THEN 3
				                                            WHEN mgmt.Up = 1 AND mongo.MongoReplicaSetStatus = 5 THEN 7
				                                            WHEN mgmt.Up = 1 AND mongo.MongoReplicaSetStatus NOT IN (1, 2) THEN 3
				                                            WHEN mgmt.Up = 1 AND mongo.MongoServiceStatus = 4 THEN 1
				                                            WHEN mgmt.Up = 2 THEN 2
			                                            END as Status,    
				                                            mgmt.Cpu as Cpu, mgmt.UsedMemory as Ram, mgmt.TotalRam as TotalRam, mgmt.Version as Version, mongo.VolumePath as MongoVolumePath
	                                            from dbo.ServerNode mgmt
	                                            LEFT OUTER JOIN dbo.MongoServerNodes mongo on mgmt.ID = mongo.ServerId AND mongo.ServiceName NOT LIKE '%Arbiter%'
	                                            WHERE mgmt.Management=1 AND mgmt.Obsolete=0",  
                         "COMMIT",
                         }

            ;
            return ServerUpgradeUtils.PerformDbCommands(perform, connection);
        }

        /// <summary>
        /// Adds AllowVirtualSwitch (default 1) and ConnectionType (default 0) to RvmInstance and
        /// RvmRestriction, so existing rows take those values, plus three nullable MAC columns on
        /// RvmInstance. The filtered unique index forbids duplicate non-NULL MacAddress values but
        /// allows any number of NULLs.
        /// </summary>
        [SqlUpgradeCommand(313)]
        public static bool Upgrade581_Flex_VirualSWitchAndConnectinType(SqlConnection connection)
        {
            var perform = new[]
                              {
                    "BEGIN TRANSACTION",

                    @"ALTER TABLE RvmInstance    ADD [AllowVirtualSwitch]   [bit] NOT NULL  DEFAULT 1",
                    @"ALTER TABLE RvmInstance    ADD [ConnectionType]         [tinyint] NOT NULL  DEFAULT 0",
                    @"ALTER TABLE RvmRestriction    ADD [AllowVirtualSwitch]   [bit] NOT NULL  DEFAULT 1",
                    @"ALTER TABLE RvmRestriction    ADD [ConnectionType]         [tinyint] NOT NULL  DEFAULT 0",
                    @"ALTER TABLE RvmInstance ADD [MacAddress] [bigint] NULL",
                    @"ALTER TABLE RvmInstance ADD [MacAddressRangeStart] [bigint] NULL",
                    @"ALTER TABLE RvmInstance ADD [MacAddressRangeEnd] [bigint] NULL",
                    @"CREATE UNIQUE NONCLUSTERED INDEX IX_RvmInstance_MacAddress ON [dbo].[RvmInstance] ([MacAddress] ASC) WHERE [MacAddress] is NOT NULL",

                "COMMIT",
                         }

            ;
            return ServerUpgradeUtils.PerformDbCommands(perform, connection);
        }

        /// <summary>
        /// Redefines RvmInstanceView to expose step 313's columns and then adds MAC range columns
        /// to RvmEntitlement. ALTER VIEW needs the view and step 313's columns to exist.
        /// </summary>
        [SqlUpgradeCommand(314)]
        public static bool Upgrade581_Flex_VirualSWitchAndConnectinTypeRvmInstanceView(SqlConnection connection)
        {
            // isnull((select i.X where i.RestrictionId IS NULL), r.X) uses the instance's own
            // value only when it has no restriction. If that value is NULL, r.X is also NULL
            // because the LEFT JOIN matched nothing. With a restriction, the subquery returns no
            // row, which counts as NULL, so r.X wins even when i.X is set. Example: RestrictionId
            // 5, i.UsbPorts 1, r.UsbPorts 0 gives 0. Mode feeds the same effective expiration into
            // GetInstanceMode.
            var perform = new[]
                              {
                    "BEGIN TRANSACTION",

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
	                                            isnull((select i.AllowVirtualSwitch              where i.RestrictionId IS NULL), r.AllowVirtualSwitch)              AllowVirtualSwitch,
	                                            isnull((select i.ConnectionType                  where i.RestrictionId IS NULL), r.ConnectionType)                  ConnectionType,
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
		                                        r.Guid RestrictionGuid,
                                                i.MacAddressRangeStart MacAddressRangeStart,
                                                i.MacAddressRangeEnd MacAddressRangeEnd
	                                            FROM  dbo.RvmInstance i
	                                            LEFT JOIN dbo.RvmRestriction r
	                                                  ON i.RestrictionId = r.ID",  
                @"ALTER TABLE [RvmEntitlement] Add [MacAddressRangeStart] [bigint] NULL",  
                @"ALTER TABLE [RvmEntitlement] Add [MacAddressRangeEnd] [bigint] NULL",  
                         "COMMIT",
                         }

            ;
            return ServerUpgradeUtils.PerformDbCommands(perform, connection);
        }


        /// <summary>
        /// Redefines RvmRestrictionWithEntitlementCount so that step 313's new RvmRestriction
        /// columns are part of its output.
        /// </summary>
        [SqlUpgradeCommand(315)]
        public static bool Upgrade581_Flex_VirualSWitchAndConnectinTypeRvmRestrictionWithEntitlementCount(SqlConnection connection)
        {
            // Counts are taken in two stages, so that joining entitlements and instances together
            // does not multiply rows. In one query, a restriction with 3 entitlements and 2
            // instances would report 6 for both counts instead of 3 and 2. COUNT of a column skips
            // the NULLs of unmatched LEFT JOIN rows, giving 0. Because RvmRestriction.* is
            // selected under GROUP BY, every column of that table must be listed in the inner
            // GROUP BY and every column of A in the outer one, or the ALTER fails.
            var perform = new[]
                              {
                    "BEGIN TRANSACTION",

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
				                                     dbo.RvmRestriction.Version,
				                                     dbo.RvmRestriction.AllowVirtualSwitch,
				                                     dbo.RvmRestriction.ConnectionType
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
			                                     A.AllowVirtualSwitch,
			                                     A.ConnectionType,
			                                     A.EntitlementCount", 
                         "COMMIT",
                         }

            ;
            return ServerUpgradeUtils.PerformDbCommands(perform, connection);
        }

        /// <summary>
        /// Replaces GetInstanceMode, which RvmInstanceView calls to compute Mode. The order of its
        /// tests decides which value wins when several apply.
        /// </summary>
        [SqlUpgradeCommand(316)]
        public static bool Upgrade59_InvlidSourceVm_IsMoreImportantStatus(SqlConnection connection)
        {
            // Modes 2^19..2^22 and 2^7 are returned unchanged even when obsolete. Otherwise
            // obsolete gives 2^15, then 2^2, 2^3 and 2^12 are returned unchanged. Remaining modes
            // are checked against SYSUTCDATETIME, so dates are compared as UTC. A past expiration
            // gives 2^14, then a past cache expiration gives 2^4. Example: mode 8 with obsolete 1
            // returns 32768, while mode 524288 stays 524288. A NULL date compares as unknown and
            // counts as not expired. The final RETURN 0 is never reached but meets SQL Server's
            // rule that a scalar function ends with RETURN.
            var perform = new[] {
                    "BEGIN TRANSACTION",

                          @"ALTER FUNCTION [dbo].[GetInstanceMode](@expirationDate AS datetime, @cacheExpirationDate AS datetime,@mode AS int, @obsolete AS bit)
                                             RETURNS INT
                                            AS
                                            BEGIN
	                                            IF (@mode=POWER(2,19) OR @mode=POWER(2,20) OR @mode=POWER(2,21) OR @mode=POWER(2,22) OR @mode=POWER(2,7))
		                                            RETURN @mode
	                                            ELSE IF @obsolete=1
		                                            RETURN POWER(2,15)
                                                ELSE IF (@mode=POWER(2,2) OR @mode=POWER(2,3) OR @mode=POWER(2,12) OR @mode=POWER(2,19) OR @mode=POWER(2,20))
		                                            RETURN @mode
	                                            ELSE
		                                            BEGIN
			                                            IF @expirationDate < SYSUTCDATETIME()
				                                            RETURN POWER(2,14)
			                                            ELSE IF @cacheExpirationDate < SYSUTCDATETIME()
				                                            RETURN POWER(2,4)
			                                            ELSE
				                                            RETURN @mode
		                                            END
	                                            RETURN 0;
                                            END",
                         "COMMIT",
                };
            return ServerUpgradeUtils.PerformDbCommands(perform, connection);
        }

        /// <summary>
        /// Drops every default constraint in the database, including the unnamed ones created by
        /// the ADD ... DEFAULT columns above. Afterwards, an insert omitting such a NOT NULL column
        /// must supply its value.
        /// </summary>
        public static bool DropAllDefaultConstraints(SqlConnection connection)
        {
            // A cursor walks sys.default_constraints and runs one dynamic ALTER TABLE ... DROP
            // CONSTRAINT per row. OBJECT_NAME gives no schema, so each table resolves through the
            // default schema. String.Format with no arguments returns the text unchanged only
            // while it holds no unescaped braces; a brace would throw FormatException.
            var cmds = new[]{
                "BEGIN TRANSACTION",

                String.Format(
                    @"
					SET NOCOUNT ON

					DECLARE  @constraintname SYSNAME, @tableid int,
								@sqlcmd         VARCHAR(1024)

					DECLARE CONSTRAINTSCURSOR CURSOR  FOR
					SELECT parent_object_id, name
					FROM   SYS.DEFAULT_CONSTRAINTS

					OPEN CONSTRAINTSCURSOR

					FETCH NEXT FROM CONSTRAINTSCURSOR
					INTO @tableid, @constraintname

					WHILE (@@FETCH_STATUS = 0)
					BEGIN
						SELECT @sqlcmd = 'ALTER TABLE ' + OBJECT_NAME(@tableid) + ' DROP CONSTRAINT ' + @constraintname
						EXEC( @sqlcmd)
						FETCH NEXT FROM CONSTRAINTSCURSOR
						INTO @tableid, @constraintname
					END

					CLOSE CONSTRAINTSCURSOR
					DEALLOCATE CONSTRAINTSCURSOR
					"),
                "COMMIT"
            };
            return ServerUpgradeUtils.PerformDbCommands(cmds, connection);
        }

        /// <summary>
        /// Returns true without running any SQL.
        /// </summary>
        private static bool DoNotRemoveThisStep()
        {
            return true;
        }

        /// <summary>
        /// Maps Container ID to AgentInfo text for each non-obsolete container whose AgentInfo is
        /// not NULL. Rows are loaded into a DataSet first, and the dictionary is filled from its
        /// first table.
        /// </summary>
        private static Dictionary<long, string> GetExistingAgentInfos(SqlConnection connection)
        {
            var result = new Dictionary<long, string>();

            using (var dataAdapter = new SqlDataAdapter())
            {
                dataAdapter.SelectCommand = SqlUtils.CreateSqlCommand(connection, "SELECT ID, AgentInfo FROM Container WHERE ((Obsolete = 0) AND (AgentInfo is not null))");
                var ds = SqlUtils.ExecuteDataSetQuery(dataAdapter);

                foreach (DataRow r in ds.Tables[0].Rows)
                {
                    // The ID goes through its string form into long.Parse. The indexer assigns
                    // rather than adds, so a repeated ID keeps the last row's text instead of
                    // throwing.
                    result[long.Parse(r["ID"].ToString())] = r["AgentInfo"].ToString();
                }
            }
            return result;
        }

        /// <summary>
        /// Builds one positional INSERT, so SubnetInfo must have exactly these five columns in this
        /// order. A null mask or site becomes NULL, a site's single quotes are doubled, and accepts
        /// becomes 1 or 0. Example: (7, null, "a'b", true, 2) gives VALUES (7, NULL, 'a''b', 1, 2).
        /// </summary>
        private static string CreateAddCommand(long containerId, long? subnetMaskV4, string site, bool accepts, int priority)
        {
            return String.Format(@"INSERT INTO SubnetInfo VALUES ({0}, {1}, {2}, {3}, {4})",
                containerId,
                subnetMaskV4.HasValue? subnetMaskV4.Value.ToString() : "NULL",
                site != null? String.Format(@"'{0}'", site.Replace("'", "''")): "NULL",
                accepts? @"1" : "0",
                priority);
        }

        /// <summary>
        /// Produces one SQL text that shifts layer settings up by one and resets layer 1, but only
        /// when archiveDurationSecondsLayer1 exceeds -1. A missing Layer1 row makes the subquery
        /// NULL, so the test is unknown and nothing runs.
        /// </summary>
        private static string UpgradeArchivePolicy()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(CreateAlwaysArchivePolicyIf());
            // The shift must precede the reset, or the reset layer-1 values would be copied into
            // layer 2.
            builder.Append(CreateArchiveConfigsShift());
            builder.Append(ZeroArchiveConfigs());
            builder.AppendLine(CreateAlwaysArchivePolicyEnd());
            return builder.ToString();
        }

        private static string CreateAlwaysArchivePolicyIf()
        {
            return @"IF (SELECT [Value] FROM [CommonServerConfiguration] WHERE [Name] = 'archiveDurationSecondsLayer1') > -1 BEGIN";
        }

        private static string CreateAlwaysArchivePolicyEnd()
        {
            return @"END";
        }

        /// <summary>
        /// Inserts layer-4 rows with a duration of 2,592,000 seconds and a snapshot limit of 0. The
        /// shift's UPDATEs of layer 4 change nothing unless such rows exist.
        /// </summary>
        private static string AddArchiveConfigs()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat(@"INSERT INTO [CommonServerConfiguration] ([Name], [Value]) ");
            builder.AppendFormat("VALUES ('archiveDurationSecondsLayer4', {0})\n", (long)TimeSpan.FromDays(30).TotalSeconds); //4 = MONTH. Days in seconds
            builder.AppendFormat(@"INSERT INTO [CommonServerConfiguration] ([Name], [Value]) ");
            builder.AppendLine(@"VALUES ('archiveMaxSnapshotsLayer4', 0)");
            return builder.ToString();
        }

        /// <summary>
        /// Copies each layer's duration and snapshot limit into the next layer, walking from 3 down
        /// to 1 so every value is read before it is overwritten. Example: durations 1:A, 2:B, 3:C,
        /// 4:D become 1:A, 2:A, 3:B, 4:C; walking upward would spread A into every layer.
        /// </summary>
        private static string CreateArchiveConfigsShift()
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 3; i>0; i--)
            {
                builder.AppendFormat(@"UPDATE [CommonServerConfiguration] ");
                builder.AppendFormat(@"SET [Value] = (SELECT [Value] FROM [CommonServerConfiguration] WHERE [Name]='archiveDurationSecondsLayer{0}') ", i);
                // The trailing newline keeps each generated UPDATE separate from the next in the
                // joined text.
                builder.AppendFormat("WHERE [Name] = 'archiveDurationSecondsLayer{0}'\n", i+1);
                builder.AppendFormat(@"UPDATE [CommonServerConfiguration] ");
                builder.AppendFormat(@"SET [Value] = (SELECT [Value] FROM [CommonServerConfiguration] WHERE [Name]='archiveMaxSnapshotsLayer{0}') ", i);
                builder.AppendFormat("WHERE [Name] = 'archiveMaxSnapshotsLayer{0}'\n", i+1);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Runs after the shift: the layer-1 duration becomes 3600 seconds and its snapshot limit
        /// 0.
        /// </summary>
        private static string ZeroArchiveConfigs()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat(@"UPDATE [CommonServerConfiguration] ");
            builder.AppendFormat(@"SET [Value] = {0} ", (long)TimeSpan.FromHours(1).TotalSeconds);
            builder.AppendLine(@"WHERE [Name] = 'archiveDurationSecondsLayer1'");
            builder.AppendFormat(@"UPDATE [CommonServerConfiguration] ");
            builder.AppendFormat(@"SET [Value] = 0 ");
            builder.AppendLine(@"WHERE [Name] = 'archiveMaxSnapshotsLayer1'");
            return builder.ToString();
        }

        /// <summary>
        /// Queues one work task in its own transaction. The state object carries the given id and
        /// Unexecuted, and is serialized to XML. Single quotes in the XML are doubled to fit a SQL
        /// string literal. DueDate is DateTime.UtcNow in its default text form; Executing and
        /// ImmediateAction are both 0.
        /// </summary>
        private static bool CreateCloneBiTask(PvdId cvdId, SqlConnection connection)
        {
            List<string> perform = new List<string>();
            var redundantBiState = new RedundancyUpgradeWorkTask.SerializableState
            {
                CvdId = cvdId,
                CurrState = RedundancyUpgradeWorkTask.TaskState.Unexecuted,
            };
            var redundantBiTaskString = XmlUtils.XmlSerializeObjectToString(redundantBiState);
            string cloneBiVcdTaskString = string.Format("INSERT INTO WorkQueue (Type, Task, Dispatcher, DueDate, Executing, ImmediateAction) Values ({0}, '{1}', {2}, '{3}', {4}, {5})", (int)WorkTasks.RedundancyUpgradeTask, redundantBiTaskString.Replace("'", "''"), (short)TaskDispatcherType.ServerTask, DateTime.UtcNow, 0, 0);
            perform.Add("BEGIN TRANSACTION");
            perform.Add(cloneBiVcdTaskString);
            perform.Add("COMMIT");

            return ServerUpgradeUtils.PerformDbCommands(perform, connection);
        }

        /// <summary>
        /// Reads every WorkQueue row of this task type, deserializes its Task XML into the state
        /// type that CreateCloneBiTask writes, and collects each CvdId.
        /// </summary>
        private static IList<long> GetCloneBiForCvdTaskIds(SqlConnection connection)
        {
            // Type is matched on the enum's int value, the same value CreateCloneBiTask writes.
            var cloneBiQueryString = string.Format("SELECT Task FROM WorkQueue WHERE Type = {0}", (int)WorkTasks.RedundancyUpgradeTask);
            var result = new List<long>();
            using (var dataAdapter = new SqlDataAdapter())
            {
                dataAdapter.SelectCommand = SqlUtils.CreateSqlCommand(connection, cloneBiQueryString);
                var ds = SqlUtils.ExecuteDataSetQuery(dataAdapter);

                foreach (DataRow r in ds.Tables[0].Rows)
                {
                    var state = XmlUtils.XmlDeserializeFromString<RedundancyUpgradeWorkTask.SerializableState>(r["Task"].ToString());
                    // CvdId goes through its string form into int.Parse, so that text must be an
                    // integer within int range or this throws; the int is then widened to long.
                    result.Add((long)int.Parse(state.CvdId.ToString()));
                }
            }
            return result;
        }
    }
}
