/*
 * Upgrade steps 237 to 243 change the schema, views, functions, stored procedures and
 * configuration rows of the server database. Each step is a static method tagged with its version
 * number in a SqlUpgradeCommand attribute. Each method builds an ordered list of T-SQL strings
 * that opens with "BEGIN TRANSACTION" and closes with "COMMIT", so the statements between them are
 * meant to commit as one unit on the given connection. The method hands the list to
 * ServerUpgradeUtils.PerformDbCommands and returns its bool result unchanged. Some later steps
 * rewrite views that earlier steps redefined, because the earlier text names columns that the
 * later step drops.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Ralsalia.Server.Admin;

namespace Ralsalia.Server.Tools.Installation
{
    /// <summary>
    /// Sql version upgrades for the one that require major changes in DB
    /// Instructions:
    ///     1. Add a static method with 1 param: (SqlConnection connection)
    ///     2. Decorate method with [SqlUpgradeCommand(version#)]
    /// </summary>
    public partial class ServerUpgrade20ToLatest
    {
        /// <summary>
        /// Version 237 redefines GetInstanceMode, the function that the Mode column of
        /// RvmInstanceView is computed from.
        /// </summary>
        [SqlUpgradeCommand(237)]
        public static bool Upgrade54_AddWipe_Statuses(SqlConnection connection)
        {
            // The checks in the function run in a fixed order, and the first match wins. An
            // obsolete row returns 32768 whatever its other values are. The modes 4, 8, 4096,
            // 524288 and 1048576 are returned unchanged, even when the dates have passed. Any
            // other mode is tested against SYSUTCDATETIME(), so the stored dates are compared as
            // UTC. ExpirationDate is tested before CacheExpirationDate: a mode-2 row with both
            // dates in the past returns 16384, not 16. A NULL date makes its comparison unknown,
            // not true, so that test fails and the code moves to the next branch.
            var dbCommands = new string[]
            {
                "BEGIN TRANSACTION",

                @"ALTER FUNCTION [dbo].[GetInstanceMode](@expirationDate AS datetime, @cacheExpirationDate AS datetime,@mode AS int, @obsolete AS bit)
                                             RETURNS INT

                                            AS
                                            BEGIN
 	                                            IF @obsolete=1
		                                            RETURN 32768  
                                                ELSE IF (@mode=4 OR @mode=8 OR @mode=4096 OR @mode=524288 OR @mode=1048576)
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
            // The result comes straight from PerformDbCommands, so a false result there is what
            // the upgrade runner sees for this version.
            return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);

        }

        /// <summary>
        /// Version 238 adds a PowerOnPasswordToAd flag to both instances and restrictions, and
        /// exposes it through RvmInstanceView.
        /// </summary>
        [SqlUpgradeCommand(238)]
        public static bool Upgrade54_AddPowerOnPasswordToAd(SqlConnection connection)
        {
            // Both new columns are NOT NULL with DEFAULT 0, so SQL Server fills every existing row
            // with 0 while the column is added. The view is altered after the ALTER TABLE, because
            // its select list names PowerOnPasswordToAd and cannot be compiled before that column
            // exists. The view still selects AllowUsb at this point; version 241 rewrites it again
            // after that column is dropped.
            var dbCommands = new string[]
            {
                "BEGIN TRANSACTION",

                "ALTER TABLE [RvmInstance] ADD [PowerOnPasswordToAd] [bit] NOT NULL DEFAULT 0",

                "ALTER TABLE [RvmRestriction] ADD [PowerOnPasswordToAd] [bit] NOT NULL DEFAULT 0",

                @"ALTER VIEW [dbo].[RvmInstanceView]
                        AS
                            SELECT  ID, Guid, UserId,
                                BytesDownloaded,BytesTotal,Progress,SecondsElapsed,[dbo].[GetInstanceMode] (ExpirationDate,CacheExpirationDate,Mode,Obsolete) As Mode,Retries,LastSync,SourceVmId,Revoked,
                                RevokingUser,RevokingTime,LastPolicyUpdateTime,ExpirationDate,ActivationDate,AllowUsb,AllowFileCopyOperations,AllowFileDragDropOperations,CacheExpirationDate,
                                RequirePasswordChange,PowerOnPasswordToAd,ServerPolling,ServerPollingUnits,CacheLifetime,ServerUrl,ExpirationMsg,ShowWarningMsg,WarningMsgText,WarningMsgTime,
	                            Version,UploadPolicyId, BaseImageId,PvdId,Domain,DomainAdmin,AdminPassword,Pattern,OU,DjoinBlob,Obsolete,AllowMultipleInstances,AllowSharedFoldersSetting,AllowChangeMemoryAndCpuSettings,Wiped,EncryptionKey
                            FROM  dbo.RvmInstance",

                "COMMIT"
            };
            // Returns whatever PerformDbCommands reports for the three schema statements.
            return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
        }

        /// <summary>
        /// Version 239 adds GetReportEndDate and rebuilds three summary report procedures so that
        /// each one steps through its time range with that function.
        /// </summary>
        [SqlUpgradeCommand(239)]
        public static bool Upgrade54_UpdateReportFunctions(SqlConnection connection)
        {
            // GetReportEndDate adds days for units 1 and 7, so resolution 2 with unit 7 lands 14
            // days later. Unit 30 adds whole calendar months and unit 365 adds whole years, so
            // resolution 1 with unit 30 moves one calendar month. Any other unit falls through to
            // days times unit. Each procedure first forces a resolution of 0 to 1. Without that,
            // GetReportEndDate would return @from itself, @diff would never shrink and the loop
            // would not end.
            var dbCommands = new string[]
            {
                "BEGIN TRANSACTION",

                @"CREATE FUNCTION [dbo].[GetReportEndDate] 
                            (
	                            @from datetime,
	                            @resolution int,
	                            @resolutionUnit int = 1
                            )
                            RETURNS datetime
                            AS
                            BEGIN
                             IF (@resolutionUnit=1 OR @resolutionUnit=7)
                              RETURN DateAdd(DAY, @resolution * @resolutionUnit, @from);
                             ELSE IF (@resolutionUnit=30)
                              RETURN DateAdd(MONTH, @resolution, @from);
                             ELSE IF (@resolutionUnit=365)
                              RETURN DateAdd(YEAR, @resolution, @from);

                             RETURN DateAdd(DAY, @resolution * @resolutionUnit, @from);

                            END",

                @"ALTER PROCEDURE [dbo].[SP_Report_CE_Sum]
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
                                 (  starttime datetime,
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
                              set @to = dbo.GetReportEndDate(@from, @resolution, @resolutionUnit)
  
                              if( @to > @endtime)
                              begin
                               set @to = @endtime
                              end  
  
                              insert into #timeseries select * from [dbo].[Func_Report_CE_Details](@from, @to, @starttime)
  
    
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

                @"ALTER PROCEDURE [dbo].[SP_Report_EPProv_Sum]
                         @starttime datetime,
                         @endtime datetime,
                         @resolution int,
                         @resolutionUnit int = 1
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

                         if @resolution=0
                         begin
                          set @resolution=1
                         end
 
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
                          set @to = dbo.GetReportEndDate(@from, @resolution, @resolutionUnit)
  
                          if( @to > @endtime)
                          begin
                           set @to = @endtime
                          end  
  
                          insert into #timeseries select starttime,endtime, OSProvInProgress, OSProvComplete, OSProvComplete from [dbo].[Func_Report_EPProv_Details](@from, @to, @starttime)
  
                          SET NOCOUNT ON  
                          set @diff= @diff - DateDiff(day,@from, @to)
                          set @from = @to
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
                         e.TotalOSProv as TotalOSProv from #timeseries e",

                @"ALTER PROCEDURE [dbo].[SP_Report_OSMig_Sum]
                         @starttime datetime,
                         @endtime datetime,
                         @resolution int,
                         @resolutionUnit int = 1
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

                         if @resolution=0
                         begin
                          set @resolution=1
                         end
 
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
                          set @to = dbo.GetReportEndDate(@from, @resolution, @resolutionUnit)
  
                          if( @to > @endtime)
                          begin
                           set @to = @endtime
                          end  
  
                          insert into #timeseries select starttime,endtime, OSMigInProgress, OSMigPending, OSMigComplete, OSMigComplete from [dbo].[Func_Report_OSMig_Details](@from, @to, @starttime)
  
    
                          SET NOCOUNT ON  
  
                          set @diff= @diff - DateDiff(day,@from, @to)
                          set @from= @to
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
                         e.TotalOSMig as TotalOSMig from #timeseries e",

                "COMMIT"
            };
            // The function must be created before the three ALTER PROCEDURE statements, because
            // each procedure body calls dbo.GetReportEndDate.
            return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
        }

        /// <summary>
        /// Version 240 replaces the AllowUsb bit on restrictions with a tinyint UsbPorts column.
        /// </summary>
        [SqlUpgradeCommand(240)]
        public static bool Upgrade54_FlexCustomUsbPortsRestrictions(SqlConnection connection)
        {
            // The three table steps must run in this order. UsbPorts has to exist before the
            // UPDATE copies AllowUsb into it (bit 0 or 1 becomes tinyint 0 or 1), and AllowUsb can
            // be dropped only after the copy. The view selects RvmRestriction.* next to COUNT, so
            // its GROUP BY has to list every column of the table. It is therefore rewritten to
            // group by UsbPorts in place of AllowUsb. PowerOnPasswordToAd, added in version 238,
            // is already in that list.
            var dbCommands = new string[]
            {
                "BEGIN TRANSACTION",

                "ALTER TABLE RvmRestriction ADD UsbPorts tinyint NOT NULL DEFAULT 0",

                "UPDATE RvmRestriction SET UsbPorts = convert(tinyint, AllowUsb) ",

                "ALTER TABLE RvmRestriction DROP COLUMN AllowUsb",

                @"ALTER VIEW [dbo].[RvmRestrictionWithEntitlementCount]
                            AS
        	                SELECT     RvmRestriction.*, COUNT(RvmEntitlement.ID) AS EntitlementCount
        	                FROM         RvmRestriction LEFT OUTER JOIN
        						                    RvmEntitlement ON RvmEntitlement.RestrictionId = RvmRestriction.ID
        	                GROUP BY RvmRestriction.ID, RvmRestriction.Guid, RvmRestriction.Name, RvmRestriction.Description, RvmRestriction.ExpirationDate, RvmRestriction.ActivationDate, 
        						                    RvmRestriction.UsbPorts, RvmRestriction.AllowFileCopyOperations, RvmRestriction.AllowFileDragDropOperations, RvmRestriction.RequirePasswordChange,RvmRestriction.PowerOnPasswordToAd,RvmRestriction.ServerPolling, RvmRestriction.ServerPollingUnits, 
        						                    RvmRestriction.CacheLifetime, RvmRestriction.ServerUrl, RvmRestriction.ExpirationMsg,
        						                    RvmRestriction.ShowWarningMsg, RvmRestriction.WarningMsgText, RvmRestriction.WarningMsgTime, RvmRestriction.Version, RvmRestriction.AllowMultipleInstances, RvmRestriction.AllowSharedFoldersSetting, RvmRestriction.AllowChangeMemoryAndCpuSettings",

                "COMMIT"
            };
            // Returns the PerformDbCommands result for the column swap and the rebuilt view.
            return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
        }

        /// <summary>
        /// Version 241 makes the same AllowUsb-to-UsbPorts move on RvmInstance that version 240
        /// made on RvmRestriction.
        /// </summary>
        [SqlUpgradeCommand(241)]
        public static bool Upgrade54_FlexCustomUsbPortsInstances(SqlConnection connection)
        {
            // The column is added, filled from AllowUsb and then dropped, in the same order as in
            // version 240. RvmInstanceView as defined in version 238 still selects AllowUsb, so it
            // is redefined here with UsbPorts in that position. The Mode column is still computed
            // through GetInstanceMode.
            var dbCommands = new string[]
            {
                "BEGIN TRANSACTION",

                "ALTER TABLE RvmInstance ADD UsbPorts tinyint NOT NULL DEFAULT 0",

                "UPDATE RvmInstance SET UsbPorts = convert(tinyint, AllowUsb) ",

                "ALTER TABLE RvmInstance DROP COLUMN AllowUsb",

                @"ALTER VIEW [dbo].[RvmInstanceView]
                AS
	                SELECT  ID, Guid, UserId,
                        BytesDownloaded,BytesTotal,Progress,SecondsElapsed,[dbo].[GetInstanceMode] (ExpirationDate,CacheExpirationDate,Mode,Obsolete) As Mode,Retries,LastSync,SourceVmId,Revoked,
                        RevokingUser,RevokingTime,LastPolicyUpdateTime,ExpirationDate,ActivationDate,UsbPorts,AllowFileCopyOperations,AllowFileDragDropOperations,CacheExpirationDate,
                        RequirePasswordChange,PowerOnPasswordToAd,ServerPolling,ServerPollingUnits,CacheLifetime,ServerUrl,ExpirationMsg,ShowWarningMsg,WarningMsgText,WarningMsgTime,
						Version,UploadPolicyId, BaseImageId,PvdId,Domain,DomainAdmin,AdminPassword,Pattern,OU,DjoinBlob,Obsolete,AllowMultipleInstances,AllowSharedFoldersSetting,AllowChangeMemoryAndCpuSettings,Wiped,EncryptionKey
  
	                FROM  dbo.RvmInstance
				",

                "COMMIT"
            };
            // Returns the PerformDbCommands result for the instance column swap.
            return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
        }

        /// <summary>
        /// Version 242 rescales two numeric configuration values and unifies the spelling of one
        /// configuration name.
        /// </summary>
        [SqlUpgradeCommand(242)]
        public static bool Upgrade54_UpdateCommonConfigurations(SqlConnection connection)
        {
            // Only rows with a value of at most 1440 are multiplied by 60000, so a value of 30
            // becomes 1,800,000. Any result is far above 1440, so a row that was already
            // multiplied is not matched again. The rename matches both spellings in the IN list,
            // and rows under either spelling end up named volumeCompatibilityCheckEnabled.
            var dbCommands = new string[]
            {
                "BEGIN TRANSACTION",

                @"UPDATE CommonServerConfiguration
					SET Value = Value * 60000
					WHERE Name = 'activeDirectoryCachingPeriod'
					AND Value <= 1440
				",

                @"UPDATE CommonServerConfiguration
					SET Value = Value * 60000
					WHERE Name = 'prunerRescheduleInterval'
					AND Value <= 1440",

                @"UPDATE CommonServerConfiguration
					SET Name = 'volumeCompatibilityCheckEnabled'
					WHERE Name in ('VolumeCompatabilityCheckEnabled','VolumeCompatibilityCheckEnabled')",

                "COMMIT"
            };
            // Returns the PerformDbCommands result for the three configuration updates.
            return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
        }

        /// <summary>
        /// Version 243 installs the BRForSite report procedure and the EscapeXmlCharacters helper
        /// function that the procedure depends on.
        /// </summary>
        [SqlUpgradeCommand(243)]
        public static bool Upgrade54_AddBRForSite(SqlConnection connection)
        {
            // The same command sequence as in the other steps is built here with a List, one Add
            // call per statement. The statements still have to stay in this order.
            IList<string> dbCommands = new List<string>();
            // The transaction is opened first, so the drop and create statements that follow are
            // meant to commit together with the final COMMIT.
            dbCommands.Add("BEGIN TRANSACTION");
            // The function is dropped if it already exists, so the CREATE FUNCTION below does not
            // fail on a database where it is present.
            dbCommands.Add(@"
                    IF OBJECT_ID('EscapeXmlCharacters') IS NOT NULL DROP FUNCTION EscapeXmlCharacters 

				");
            // SQL Server records the ANSI_NULLS and QUOTED_IDENTIFIER settings when a function or
            // procedure is created. XML data type methods such as query() and value(), which
            // BRForSite uses, need QUOTED_IDENTIFIER ON.
            dbCommands.Add(@"
                    SET ANSI_NULLS, QUOTED_IDENTIFIER ON;

				");
            // The function replaces every '&#x' sequence with '?' before it casts the text to XML,
            // so 'a&#x1;b' is parsed as 'a?1;b'. The CAST still raises an error if the remaining
            // text is not well-formed XML.
            dbCommands.Add(@"
                CREATE FUNCTION EscapeXmlCharacters(@XmlTxt NVARCHAR(MAX))
                RETURNS XML
                AS
	                BEGIN
	                DECLARE @Result NVARCHAR(MAX);
	                SET @Result = REPLACE(@XmlTxt, '&#x', '?')
	                RETURN CAST(@Result as XML)
	                END
				");
            // Same drop-if-present guard as for the function, checked in sys.objects with type P
            // so that only a stored procedure with this name is dropped.
            dbCommands.Add(@"
                    IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[BRForSite]') AND type in (N'P'))
                    DROP PROCEDURE [dbo].[BRForSite]				
                ");
            dbCommands.Add(@"
                CREATE PROCEDURE [dbo].[BRForSite]
                AS
                BEGIN
                SET NOCOUNT ON;




                SET ANSI_NULLS, QUOTED_IDENTIFIER ON;





                CREATE TABLE #SubNetTable (
                      Subnet VARCHAR(8)
                      ,DisplayNumber INT
                      ,PRIMARY KEY (Subnet)
                      )
      
                INSERT INTO #SubNetTable
                VALUES 
                ('ffffffff', 32)
                ,('fffffffe',31)
                ,('fffffffc',30)
                ,('fffffff8',29)
                ,('fffffff0',28)
                ,('ffffffe0',27)
                ,('ffffffc0',26)
                ,('ffffff80',25)
                ,('ffffff00',24)
                ,('fffffe00',23)
                ,('fffffc00',22)
                ,('fffff800',21)
                ,('fffff000',20)
                ,('ffffe000',19)
                ,('ffffc000',18)
                ,('ffff8000',17)
                ,('ffff0000',16)
                ,('fffe0000',15)
                ,('fffc0000',14)
                ,('fff80000',13)
                ,('fff00000',12)
                ,('ffe00000',11)
                ,('ffc00000',10)
                ,('ff800000',9)
                ,('ff000000',8)
                ,('fe000000',7)
                ,('fc000000',6)
                ,('f8000000',5)
                ,('f0000000',4)
                ,('e0000000',3)
                ,('c0000000',2)
                ,('80000000',1)
                ,('00000000',0)


                SELECT SubnetInfo.ContainerId
                      ,Container.PvdId
                      ,Container.MachineName
                      ,Container.Proxy AS [Is Branch Reflector]
                      ,master.dbo.fn_varbintohexstr(SubnetInfo.SubnetMaskV4) AS HexaSubnet
                      ,CONVERT(INT, CONVERT(VARBINARY, '0x' + SUBSTRING(master.dbo.fn_varbintohexstr(SubnetInfo.SubnetMaskV4), 3, 2), 1)) AS Ip1
                      ,CONVERT(INT, CONVERT(VARBINARY, '0x' + SUBSTRING(master.dbo.fn_varbintohexstr(SubnetInfo.SubnetMaskV4), 5, 2), 1)) AS Ip2
                      ,CONVERT(INT, CONVERT(VARBINARY, '0x' + SUBSTRING(master.dbo.fn_varbintohexstr(SubnetInfo.SubnetMaskV4), 7, 2), 1)) AS Ip3
                      ,CONVERT(INT, CONVERT(VARBINARY, '0x' + SUBSTRING(master.dbo.fn_varbintohexstr(SubnetInfo.SubnetMaskV4), 9, 2), 1)) AS Ip4
                      ,SUBSTRING(master.dbo.fn_varbintohexstr(SubnetInfo.SubnetMaskV4), 11, 8) AS FullSubnet
                INTO #Temp
                FROM SubnetInfo
                JOIN Container ON (Container.ID = ContainerId) AND (Container.PvdId IS NOT NULL)

                SELECT #Temp.ContainerId
                      ,#Temp.PvdId
                      ,MachineName
                      ,SubnetInfo.[Site] as [Site]
                      ,#Temp.[Is Branch Reflector]
                      ,CONVERT(VARCHAR(3), ip1) + '.' + CONVERT(VARCHAR(3), ip2) + '.' + CONVERT(VARCHAR(3), ip3) + '.' + CONVERT(VARCHAR(3), ip4) + '/' + CONVERT(VARCHAR(2),#SubNetTable.DisplayNumber) as IpWithSubnet
                INTO #SubnetAndBranchReflectors
                FROM #Temp 
                JOIN #SubNetTable on FullSubnet = #SubNetTable.Subnet
                LEFT OUTER JOIN SubnetInfo on SubnetInfo.ContainerId = #Temp.ContainerId AND SubnetInfo.Site is not null
                ORDER BY ContainerId

                SELECT DISTINCT #SubnetAndBranchReflectors.ContainerId
                      ,#SubnetAndBranchReflectors.PvdId
                      ,#SubnetAndBranchReflectors.MachineName
                      ,#SubnetAndBranchReflectors.[Site]
                      ,REPLACE(CAST(dbo.EscapeXmlCharacters(Container.[AgentInfo]).query('data(/AgentInformation/LocalAddresses/AddressItem/Address)') As VARCHAR(MAX)),' ',' , ')  AS [IP]
                      ,#SubnetAndBranchReflectors.IpWithSubnet
                      ,'""' + AdGroups.FullOrganizationalUnit + '""' as [OU]
                      ,#SubnetAndBranchReflectors.[Is Branch Reflector]
                      ,Container.Laptop
                INTO #Result
                FROM #SubnetAndBranchReflectors 
                JOIN Container ON Container.ID = #SubnetAndBranchReflectors.ContainerId
                LEFT OUTER JOIN(
                                        SELECT [AdGroup].* , Container_AdGroup.container_id
                                        FROM [AdGroup] 
                                        JOIN Container_AdGroup ON Container_AdGroup.adGroup_id = [AdGroup].ID
                                        WHERE Name=''
                ) As AdGroups ON AdGroups.container_id = ContainerID

                SELECT ""IpWithSubnet"" = T1.IpWithSubnet
                    , Stuff(
                        (
                                  SELECT ', ' + cast(T2.PvdId as varchar(10))
                                  FROM #Result As T2
                                  WHERE T2.IpWithSubnet = T1.IpWithSubnet
                                        AND T2.[Is Branch Reflector] = 1
                                  ORDER BY T2.PvdId
                                  For Xml Path(''), type
                        ).value('.', 'nvarchar(max)'), 1, 2, '') As ""Possible Branch Reflector(s) CvdId""
                   , Stuff(
                        (
			                SELECT ', ' + ""MachineName""
			                FROM #Result As T2
			                WHERE T2.IpWithSubnet = T1.IpWithSubnet
				                AND T2.[Is Branch Reflector] = 1
			                ORDER BY T2.PvdId
			                For Xml Path(''), type
                        ).value('.', 'nvarchar(max)'), 1, 2, '') As ""Possible Branch Reflector(s) CvdList""
                INTO #SubnetAndBR
                FROM #Result As T1
                GROUP BY T1.IpWithSubnet


                SELECT       ""Number Of CVDs"" = COUNT(DISTINCT PvdId)
                            ,""Ip With Subnet"" = #Result.IpWithSubnet
                            ,""BR Count"" = SUM(CAST([Is Branch Reflector] AS INT)) 
                            ,""BR List"" = #SubnetAndBR.[Possible Branch Reflector(s) CvdId]
			                ,""BR List name"" = #SubnetAndBR.[Possible Branch Reflector(s) CvdList]
                FROM #Result 
                LEFT OUTER JOIN #SubnetAndBR ON #SubnetAndBR.IpWithSubnet = #Result.IpWithSubnet
                GROUP BY #Result.IpWithSubnet , [Possible Branch Reflector(s) CvdId],[Possible Branch Reflector(s) CvdList]
                ORDER BY [Ip With Subnet] DESC

                END

                ");

            // COMMIT is added last, so the function and the procedure become permanent only after
            // both creates have run.
            dbCommands.Add("COMMIT");
            // Returns the PerformDbCommands result for the whole list, including the two drop
            // guards and the two creates.
            return ServerUpgradeUtils.PerformDbCommands(dbCommands, connection);
        }
    }
}
