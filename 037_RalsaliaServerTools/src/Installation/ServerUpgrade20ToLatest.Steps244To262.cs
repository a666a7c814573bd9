/*
 * Schema upgrade steps for the server's SQL Server database, each a static method that takes an
 * open SqlConnection, carries a SqlUpgradeCommand number and returns a bool. Most steps build a
 * script of T-SQL batches whose first entry opens a transaction and whose last commits it, and
 * return the result of ServerUpgradeUtils.PerformDbCommands on that script. Two steps return
 * DoNotRemoveThisStep() instead. Several steps build on earlier ones: 249 alters a table that 247
 * creates, 253, 257 and 259 reshape the MongoServerNodes table from 250, and 254 and 258 replace
 * the GetInstanceMode function that 251 rewrites, so running them out of number order would fail
 * or leave an older function body in place.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Linq;
using NHibernate.Util;
using static Ralsalia.Server.Tools.Utils;

namespace Ralsalia.Server.Tools.Installation
{
    public partial class ServerUpgrade20ToLatest
    {
        /// <summary>
        /// Installs the parameterless BRForCvd procedure, whose result has one row per device and
        /// site, for Container rows with a non-null PvdId and decodable subnet data. Each row holds
        /// the device id, Cvd id, machine name and site, and whether the device is a branch
        /// reflector (its Proxy flag). It also holds comma-separated lists of the device's
        /// agent-reported addresses, its address/prefix strings, and the PvdIds of branch
        /// reflectors in any of the same subnets. The count, machine names and PvdIds of branch
        /// reflectors recorded at its site complete the row. Rows come out ordered by device id.
        /// </summary>
        [SqlUpgradeCommand(244)]
        public static bool Upgrade54_AddBRForCvd(SqlConnection connection)
        {
            // The procedure builds its lists with the FOR XML PATH('') pattern: each subquery
            // emits ', value' per row, joined into one string, and STUFF(..., 1, 2, '') cuts the
            // leading comma and space, so values a and b give ', a, b' and then 'a, b'. A subquery
            // with no rows yields NULL. #Result is deduplicated by copying its DISTINCT rows to
            // #TempRes and back, so rows repeated by the joins do not repeat list items.
            var script = new List<String>();
            script.Add("BEGIN TRANSACTION");
            // Dropping first lets the step run on a database that already has BRForCvd. The drop
            // must be its own batch because SQL Server requires CREATE PROCEDURE to be the first
            // statement of a batch. The type 'P' filter limits the check to stored procedures, so
            // an object of another kind with this name is not dropped, and the CREATE then fails.
            script.Add(@"
                    IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[BRForCvd]') AND type in (N'P'))
                    DROP PROCEDURE [dbo].[BRForCvd]				
                ");
            // SubnetMaskV4 is read as text through fn_varbintohexstr, which starts with 0x.
            // Characters 3 to 10 hold four address bytes, each pair converted to an integer (c0
            // becomes 192). Characters 11 to 18 hold the mask, which is matched against
            // #SubNetTable for its prefix length, so ffffff00 becomes /24. A mask not in the
            // table, such as a non-contiguous one, drops the row through the inner join. Doubled
            // quotes in this verbatim string reach SQL as single double quotes, forming quoted
            // column aliases.
            script.Add(@"
                CREATE PROCEDURE [dbo].[BRForCvd]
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

                    SELECT #SubnetAndBranchReflectors.ContainerId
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

                    SELECT   DISTINCT    * INTO  #TempRes FROM #Result
                    delete from  #Result
                        insert into #Result                
                        select * from #TempRes drop table #TempRes
    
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
                    INTO #SubnetAndBR
                    FROM #Result As T1
                    GROUP BY T1.IpWithSubnet

                    SELECT PvdId,
	                       MachineName,
	                       Proxy
	                    ,Site
                    INTO #SiteWithContainer
                    FROM SubnetInfo
                    JOIN Container a ON (a.ID = ContainerId) AND (a.PvdId IS NOT NULL) and Proxy = 1


                    SELECT ""Number Of CVDs"" = COUNT(DISTINCT PvdId)
	                    ,""BR Count"" = SUM(CAST([Proxy] AS INT)) ,
	                    ""BR List""  = STUFF((SELECT DISTINCT ', ' + ""MachineName"" 
			                       FROM #SiteWithContainer b 
			                       WHERE (b.Site = a.Site) 
			                      FOR XML PATH('')), 1, 2, '')
                        , Stuff(
                            (
                                      SELECT ', ' + cast(PvdId as varchar(10))
                                      FROM #SiteWithContainer b 
                                      WHERE (b.Site = a.Site) 
                                       For Xml Path(''), type
                            ).value('.', 'nvarchar(max)'), 1, 2, '') As ""BR List ID in Site""
	                    ,Site
                    INTO #SiteWithNoBR
                    FROM #SiteWithContainer a
                    GROUP BY Site



                    SELECT 	 ""Device Id"" = #Result.ContainerId
		                    ,""Cvd Id"" = #Result.PvdId
		                    ,""Machine Name"" = #Result.MachineName
		                    ,""Site"" = #Result.Site
		                    ,""IP"" = #Result.IP
		                    ,""Ip With Subnet"" = #Result.IpWithSubnet
		                    ,""Possible Branch Reflector(s) CvdId"" = #SubnetAndBR.""Possible Branch Reflector(s) CvdId""
		                    ,""IsBranchReflector"" = CAST(#Result.[Is Branch Reflector] AS INT)
		                    ,""OU"" = REPLACE(#Result.[OU],'""','')
		                    ,""Laptop?"" = #Result.Laptop
		                    ,""BR Count In Site"" = #SiteWithNoBR.[BR Count]
		                    ,""BR List In Site"" = #SiteWithNoBR.[BR List]
		                    ,""BR List In Site ID"" = #SiteWithNoBR.[BR List ID in Site]
                    INTO #FinalCvdList
                    FROM #Result
                    LEFT OUTER JOIN #SubnetAndBR ON #SubnetAndBR.IpWithSubnet = #Result.IpWithSubnet
                    LEFT OUTER JOIN #SiteWithNoBR ON #SiteWithNoBR.Site = #Result.Site

                    select [Device Id],
                    [Cvd Id],
                    [Machine Name],
                    [Site],
                    [IsBranchReflector],
                    ""Possible Branch Reflector(s) CvdId""  = STUFF((SELECT DISTINCT ', ' + ""Possible Branch Reflector(s) CvdId"" 
                               FROM #FinalCvdList b 
                               WHERE b.[Device Id] = a.[Device Id]
                              FOR XML PATH('')), 1, 2, ''),
                    ""IP""  = STUFF((SELECT DISTINCT ', ' + ""IP"" 
                               FROM #FinalCvdList b 
                               WHERE b.[Device Id] = a.[Device Id]
                              FOR XML PATH('')), 1, 2, ''),
                    ""Ip With Subnet""  = STUFF((SELECT DISTINCT ', ' + ""Ip With Subnet"" 
                               FROM #FinalCvdList b 
                               WHERE b.[Device Id] = a.[Device Id]
                              FOR XML PATH('')), 1, 2, '') ,
                              [BR Count In Site],
                              [BR List In Site],
                              [BR List In Site ID]
                    From  #FinalCvdList a 
                    group by [Device Id],[Cvd Id],[Machine Name],[Site],[BR Count In Site],[IsBranchReflector],[BR List In Site],[BR List In Site ID]
                    order by [Device Id]

                    END
                ");
            script.Add("COMMIT");
            // Returns what PerformDbCommands reports for the four entries. The procedure body is
            // only compiled here, not run, so its temporary tables come into being only when
            // BRForCvd is called.
            return ServerUpgradeUtils.PerformDbCommands(script, connection);
        }

        /// <summary>
        /// Removes CvdVersion from Pvd with no existence check, so the ALTER raises an error if the
        /// column is already gone.
        /// </summary>
        [SqlUpgradeCommand(245)]
        public static bool Upgrade54_DropCvdVersionToPvdTable(SqlConnection connection)
        {
            string[] script =
            {
                "BEGIN TRANSACTION",
                @"ALTER TABLE [Pvd] DROP COLUMN [CvdVersion]",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(script, connection);
        }

        /// <summary>
        /// Adds a mongoDBConnectionString row to CommonServerConfiguration whose host is the
        /// machine running this step, taken from Environment.MachineName. The NOT EXISTS check
        /// leaves any row already stored under that name untouched, so a rerun or an earlier custom
        /// value keeps its current Value.
        /// </summary>
        [SqlUpgradeCommand(246)]
        public static bool Upgrade54_AddMongoConnectionString(SqlConnection connection)
        {
            // Single quotes in the machine name are doubled so the name stays inside the SQL
            // string literal: a name ab'c is written as ab''c and stored as ab'c.
            string[] script =
            {
                "BEGIN TRANSACTION",
                "IF (NOT EXISTS(select top 1 * from dbo.CommonServerConfiguration where Name = 'mongoDBConnectionString')) BEGIN INSERT INTO CommonServerConfiguration (Name, Value) VALUES ('mongoDBConnectionString', 'mongodb://" + Environment.MachineName.Replace("'", "''") + @":27017/mirageDB') END",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(script, connection);
        }

        /// <summary>
        /// Creates two USB restriction tables with the same columns and an FkId column, but no
        /// foreign key constraint. In the policy table FkId is required and Name optional, while
        /// the instance table starts the other way round, which step 249 reverses. Neither CREATE
        /// checks for an existing table, so a second run fails on the first one.
        /// </summary>
        [SqlUpgradeCommand(247)]
        public static bool Upgrade52_AddUsbRestrictions(SqlConnection connection)
        {
            // Id is both the IDENTITY primary key and declared UNIQUE, so SQL Server builds two
            // unique indexes on it in each table.
            string[] script =
            {
                "BEGIN TRANSACTION",
                @"CREATE TABLE [RvmUsbPolicyRestriction](
	                                            [Id] [bigint] IDENTITY(1,1) NOT NULL UNIQUE,
	                                            [FkId] [bigint] NOT NULL,
	                                            [Name] [nvarchar](256) NULL,
	                                            [ClassId] bigint NULL,
	                                            [VendorId] bigint NULL,
	                                            [ProductId] bigint NULL
                                                CONSTRAINT [PK_RvmUsbPolicyRestriction] PRIMARY KEY([Id]))",
                @"CREATE TABLE [RvmUsbInstanceRestriction](
	                                            [Id] [bigint] IDENTITY(1,1) NOT NULL UNIQUE,
	                                            [FkId] [bigint] NULL,
	                                            [Name] [nvarchar](256) NOT NULL,
	                                            [ClassId] bigint NULL,
	                                            [VendorId] bigint NULL,
	                                            [ProductId] bigint NULL
                                                CONSTRAINT [PK_RvmUsbInstanceRestriction] PRIMARY KEY([Id]))",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(script, connection);
        }

        /// <summary>
        /// Redefines RvmInstanceView over dbo.RvmInstance. Its Mode column is not the stored value
        /// but what GetInstanceMode derives from ExpirationDate, CacheExpirationDate, the stored
        /// Mode and Obsolete, so readers of the view see the adjusted mode while the table keeps
        /// the raw one. ALTER VIEW keeps existing permissions on the view and must start its batch,
        /// as it does here.
        /// </summary>
        [SqlUpgradeCommand(248)]
        public static bool Upgrade54_FlexCustomUsbPortsInstances_Correct(SqlConnection connection)
        {
            // The column list is explicit, so columns added to RvmInstance later stay out of the
            // view until it is altered again.
            string[] script =
            {
                "BEGIN TRANSACTION",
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

            return ServerUpgradeUtils.PerformDbCommands(script, connection);
        }

        /// <summary>
        /// Makes RvmUsbInstanceRestriction match the policy table: FkId becomes required and Name
        /// optional. The first ALTER fails if any existing row holds a NULL FkId.
        /// </summary>
        [SqlUpgradeCommand(249)]
        public static bool Upgrade52_UpdateRvmUsbInstanceRestrictionConstrains(SqlConnection connection)
        {
            string[] script =
            {
                "BEGIN TRANSACTION",
                "ALTER TABLE [RvmUsbInstanceRestriction] ALTER COLUMN [FkId] [bigint] NOT NULL",
                "ALTER TABLE [RvmUsbInstanceRestriction]  ALTER COLUMN [Name] [nvarchar](256) NULL",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(script, connection);
        }

        /// <summary>
        /// Creates MongoServerNodes only when no user table of that name exists, so the step can
        /// run again without error. Apart from Id, IsActive is the only NOT NULL column and it has
        /// no default, so every insert must supply it.
        /// </summary>
        [SqlUpgradeCommand(250)]
        public static bool Upgrade54_CreateMongoServerNodeTable(SqlConnection connection)
        {
            string[] script =
            {
                "BEGIN TRANSACTION",
                @"IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[MongoServerNodes]') AND type in (N'U'))
						BEGIN
						CREATE TABLE [MongoServerNodes](
							[Id] [bigint] IDENTITY(1,1) NOT NULL UNIQUE,
							[HostName] [nvarchar](256) NULL,
							[Port] bigint NULL,
							[VolumeId] bigint NULL,
							[CreationTime] datetime NULL,
							[Status] bigint NULL,
                            [VolumePath] [nvarchar](256) NULL,
                            [ServiceName] [nvarchar](256) NULL,
                            [IsActive] [bit] NOT NULL
						CONSTRAINT [PK_MongoServerNodes] PRIMARY KEY([Id]))
						END",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(script, connection);
        }

        /// <summary>
        /// Rewrites GetInstanceMode, which the view uses to derive Mode. Checks run in order. Modes
        /// POWER(2,19) and POWER(2,20) return unchanged even for obsolete instances. Otherwise an
        /// obsolete instance yields POWER(2,15). Modes POWER(2,2), POWER(2,3) and POWER(2,12)
        /// return unchanged. Any other mode becomes POWER(2,14) once expirationDate has passed,
        /// else POWER(2,4) once cacheExpirationDate has passed, else stays. For example, mode
        /// POWER(2,5), not obsolete and past expirationDate, yields POWER(2,14).
        /// </summary>
        [SqlUpgradeCommand(251)]
        public static bool Upgrade54_Flex_Wiped_Before_Archived(SqlConnection connection)
        {
            // Dates are compared with SYSUTCDATETIME, so stored dates are read as UTC. A NULL date
            // or NULL @obsolete makes its comparison unknown, which takes the next branch, so a
            // non-obsolete instance with both dates NULL keeps its mode.
            string[] script =
            {
                "BEGIN TRANSACTION",
                @"ALTER FUNCTION [dbo].[GetInstanceMode](@expirationDate AS datetime, @cacheExpirationDate AS datetime,@mode AS int, @obsolete AS bit)
                                             RETURNS INT
                                            AS
                                            BEGIN
	                                            IF (@mode=POWER(2,19) OR @mode=POWER(2,20))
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
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(script, connection);
        }

        /// <summary>
        /// Replaces the Status column of MongoServerNodes with nullable MongoReplicaSetStatus and
        /// MongoServiceStatus columns. Existing Status values are dropped, not copied. Neither
        /// statement checks for existing columns, so a second run fails on the ADD.
        /// </summary>
        [SqlUpgradeCommand(253)]
        public static bool Upgrade54_AlterMongoServerNodeTable(SqlConnection connection)
        {
            string[] script =
            {
                "BEGIN TRANSACTION",
                 @"
						BEGIN
						ALTER TABLE [MongoServerNodes]									
	                        ADD  [MongoReplicaSetStatus] bigint NULL,
	                             [MongoServiceStatus] bigint NULL;

                        ALTER TABLE [MongoServerNodes] DROP COLUMN [Status];                                                      						
						END",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(script, connection);
        }

        /// <summary>
        /// Same function as in step 251, with POWER(2,21) added to the first check. An obsolete
        /// instance in mode POWER(2,21) used to report POWER(2,15) and now reports POWER(2,21). A
        /// non-obsolete one in that mode no longer falls through to the expiry checks.
        /// </summary>
        [SqlUpgradeCommand(254)]
        public static bool Upgrade54_Flex_Deleted_Before_Archived(SqlConnection connection)
        {
            string[] script =
            {
                "BEGIN TRANSACTION",
                @"ALTER FUNCTION [dbo].[GetInstanceMode](@expirationDate AS datetime, @cacheExpirationDate AS datetime,@mode AS int, @obsolete AS bit)
                                             RETURNS INT
                                            AS
                                            BEGIN
	                                            IF (@mode=POWER(2,19) OR @mode=POWER(2,20) OR @mode=POWER(2,21))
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
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(script, connection);
        }

        /// <summary>
        /// Runs no SQL and returns the result of DoNotRemoveThisStep(), keeping the number 255 held
        /// by this method.
        /// </summary>
        [SqlUpgradeCommand(255)]
        public static bool Upgrade54_AddCombinedMgmtNodeView(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        /// <summary>
        /// Widens RvmInstance.EncryptionKey to nvarchar(MAX) and keeps it nullable. Existing values
        /// keep their full text, since nothing is shortened.
        /// </summary>
        [SqlUpgradeCommand(256)]
        public static bool Upgrade54_SetEncriptionKeyLengthToMax(SqlConnection connection)
        {
            string[] script =
            {
                "BEGIN TRANSACTION",
                "ALTER TABLE [RvmInstance] ALTER COLUMN [EncryptionKey] [nvarchar] (MAX) NULL",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(script, connection);
        }

        /// <summary>
        /// Adds ServerId as a required int. Because the new column is NOT NULL with DEFAULT 0, SQL
        /// Server fills every existing row with 0, and the default also applies to later inserts
        /// that omit the column.
        /// </summary>
        [SqlUpgradeCommand(257)]
        public static bool Upgrade54_AddMongoServerNodeServerNodeForeignKey(SqlConnection connection)
        {
            // Each column first has its NULLs replaced (empty string for text columns, 0 for the
            // others) and only then is made NOT NULL. Swapping a pair makes the ALTER fail on any
            // row still holding NULL. VolumeId becomes bigint here and is narrowed to int by step
            // 259.
            string[] script =
            {
                "BEGIN TRANSACTION",
                "ALTER TABLE [MongoServerNodes] ADD [ServerId] [int] NOT NULL DEFAULT 0;",
                @"Update [MongoServerNodes] set [HostName] = '' where [HostName] is NULL
							  ALTER TABLE [MongoServerNodes] ALTER COLUMN [HostName] [nvarchar](256) NOT NULL
							  Update [MongoServerNodes] set [Port] = 0 where [Port] is NULL
							  ALTER TABLE [MongoServerNodes] ALTER COLUMN [Port] bigint NOT NULL
							  Update [MongoServerNodes] set [VolumeId] = 0 where [VolumeId] is NULL
							  ALTER TABLE [MongoServerNodes] ALTER COLUMN [VolumeId] bigint NOT NULL
							  Update [MongoServerNodes] set [CreationTime] = 0 where [CreationTime] is NULL
							  ALTER TABLE [MongoServerNodes] ALTER COLUMN [CreationTime] datetime NOT NULL
							  Update [MongoServerNodes] set [ServiceName] = '' where [ServiceName] is NULL
							  ALTER TABLE [MongoServerNodes] ALTER COLUMN [ServiceName] [nvarchar](256) NOT NULL
							  Update [MongoServerNodes] set [MongoReplicaSetStatus] = 0 where [MongoReplicaSetStatus] is NULL
							  ALTER TABLE [MongoServerNodes] ALTER COLUMN [MongoReplicaSetStatus] bigint NOT NULL
							  Update [MongoServerNodes] set [MongoServiceStatus] = 0 where [MongoServiceStatus] is NULL
							  ALTER TABLE [MongoServerNodes] ALTER COLUMN [MongoServiceStatus] bigint NOT NULL",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(script, connection);
        }

        /// <summary>
        /// Third version of GetInstanceMode: POWER(2,7) joins the modes returned unchanged by the
        /// first check. An obsolete instance in mode POWER(2,7) used to report POWER(2,15) and now
        /// keeps POWER(2,7). A non-obsolete one past its expirationDate used to report POWER(2,14)
        /// and now also keeps POWER(2,7).
        /// </summary>
        [SqlUpgradeCommand(258)]
        public static bool Upgrade54_Flex_Download_Cancelled_Before_Archived(SqlConnection connection)
        {
            string[] script =
            {
                "BEGIN TRANSACTION",
                @"ALTER FUNCTION [dbo].[GetInstanceMode](@expirationDate AS datetime, @cacheExpirationDate AS datetime,@mode AS int, @obsolete AS bit)
                                             RETURNS INT
                                            AS
                                            BEGIN
	                                            IF (@mode=POWER(2,19) OR @mode=POWER(2,20) OR @mode=POWER(2,21) OR @mode=POWER(2,7))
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
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(script, connection);
        }

        /// <summary>
        /// Narrows MongoServerNodes.VolumeId from bigint to int and keeps it NOT NULL. The ALTER
        /// fails if any stored value lies outside -2,147,483,648 to 2,147,483,647.
        /// </summary>
        [SqlUpgradeCommand(259)]
        public static bool Upgrade54_MongoServerNodeAlterVolumeIdColumn(SqlConnection connection)
        {
            string[] script =
            {
                "BEGIN TRANSACTION",
                "ALTER TABLE [MongoServerNodes] ALTER COLUMN [VolumeId] INT NOT NULL",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(script, connection);
        }

        /// <summary>
        /// Like step 255, runs no SQL and returns DoNotRemoveThisStep(), so the number 260 stays
        /// held by this method.
        /// </summary>
        [SqlUpgradeCommand(260)]
        public static bool Upgrade54_ReCreateCombinedMgmtNodeView(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        /// <summary>
        /// Adds a nonclustered index on MessageQueue.Destination, letting SQL Server seek rows by
        /// destination instead of scanning the table. The lookup in sys.indexes matches by name
        /// only, so a rerun does nothing, while an index on Destination under another name does not
        /// prevent this one.
        /// </summary>
        [SqlUpgradeCommand(261)]
        public static bool Upgrade54_AddIndexOnMessageQueueDestination(SqlConnection connection)
        {
            string[] script =
            {
                "BEGIN TRANSACTION",
                @"IF NOT EXISTS (SELECT * FROM sys.indexes WHERE object_id = OBJECT_ID(N'[dbo].[MessageQueue]') AND name = N'IX_Message_Destination')
								CREATE NONCLUSTERED INDEX [IX_Message_Destination] ON [dbo].[MessageQueue] ([Destination] ASC)",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(script, connection);
        }

        /// <summary>
        /// Creates TaskInfo_BaseImage with an IDENTITY primary key ID, required TaskId, BIID,
        /// MajorVersion, MinorVersion and bit Status columns, and an optional Name. No foreign keys
        /// are declared, so TaskId and BIID values are not checked against other tables. With no
        /// existence check, a second run fails on the CREATE.
        /// </summary>
        [SqlUpgradeCommand(262)]
        public static bool Upgrade55_AddTaskInfoBaseImageTable(SqlConnection connection)
        {
            string[] script =
            {
                "BEGIN TRANSACTION",
                @"CREATE TABLE [TaskInfo_BaseImage](
								[ID] [int] IDENTITY(1,1) NOT NULL,
								[TaskId] [int] NOT NULL,
								[BIID] [int] NOT NULL,
								[MajorVersion] [int] NOT NULL,
								[MinorVersion] [int] NOT NULL,
								[Status] [bit] NOT NULL,
								[Name] [nvarchar](150) NULL
							CONSTRAINT [PK_TaskInfo_BaseImage] PRIMARY KEY([ID]))",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(script, connection);
        }
    }
}
