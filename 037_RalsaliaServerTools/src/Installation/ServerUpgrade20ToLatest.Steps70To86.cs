/*
 * Schema and data migration steps 70 to 86 for the server database, each marked with
 * SqlUpgradeCommand and its step number, and each returning true on success or false on failure.
 * Most steps build an array of SQL statements framed by BEGIN TRANSACTION and COMMIT and return
 * the result of ServerUpgradeUtils.PerformDbCommands. Step 75 instead reads stored agent data per
 * container through GetExistingAgentInfos, deserializes it and writes SubnetInfo rows built by
 * CreateAddCommand, one batch per container. Step 82 checks the data first and can return false
 * before issuing any change. Several steps rely on earlier ones: 75 fills the table from 74, 79
 * fills the table and column from 78, and 85 reads the table from 84.
 */
#region

using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Tools.Database;

#endregion

namespace Ralsalia.Server.Tools.Installation
{
    #region class ServerUpgrade20ToLatest

    public partial class ServerUpgrade20ToLatest
    {
        #region Upgrade 3.0 => 3.1

        /// <summary>
        /// Step 70 replaces GetCvdHistory with a table function that merges four lists for one Cvd
        /// with the given Reference flag: events, audit events, transaction starts and transaction
        /// ends, each cut to its newest 200 rows by its own time. Type is 0 to 3 by source, and Id
        /// is the row number plus 0, 1000, 2000 or 3000, so the second-newest audit row gets Id
        /// 1002. Because each list holds at most 200 rows, Ids from different sources cannot
        /// collide. The merged rows come back newest first by Time.
        /// </summary>
        [SqlUpgradeCommand(70)]
        public static bool Upgrade31_AlterGetCvdHistory(SqlConnection connection)
        {
            // When @includeSteadyStateTransactions is false, both transaction lists drop rows
            // whose TrnType is 5. The end list also requires a non-null EndTime, so a transaction
            // that is still open shows only a start row. An event's Description is its short code
            // text, followed by ", " and the long code text unless the long code ID is 999.
            var commands = new[]
                {
                    // 1
                    @"BEGIN TRANSACTION",
                    // 2
                    @"ALTER FUNCTION [dbo].[GetCvdHistory](@CvdId as bigint, @reference as bit, @includeSteadyStateTransactions as bit)
											RETURNS @CvdHistory Table (
												Id [bigint],
												ElementId [bigint],
												Type [tinyint],
												Time [datetime],
												Description [nvarchar](256),
												Parameters [nvarchar](256)
											)
											AS
											BEGIN

											INSERT INTO @CvdHistory(Id, ElementId, Type, Time, Description, Parameters)
													(SELECT * FROM (SELECT TOP 200 ROW_NUMBER() OVER (ORDER BY Event.LastTime DESC) AS Id, Event.ID as ElementId, 0 as Type, Event.LastTime as Time, ShortEventCodes.Value + (CASE WHEN LongEventCodes.ID = 999 THEN '' ELSE ', ' + LongEventCodes.Value END) as Description, LongDescriptionParams as Parameters
													FROM [MirageDB].[dbo].[Event] Event
													LEFT OUTER JOIN [MirageDB].[dbo].[ShortEventCodes] ShortEventCodes ON ShortEventCodes.ID = Event.ShortDescription
													LEFT OUTER JOIN [MirageDB].[dbo].[LongEventCodes] LongEventCodes ON LongEventCodes.ID = Event.LongDescription
													LEFT OUTER JOIN [MirageDB].[dbo].[Pvd] Cvd ON Cvd.Id = Event.CvdId
													WHERE CvdId = @CvdId AND Cvd.Reference = @reference
													ORDER BY Event.LastTime DESC) AS EventHistory
													UNION
													SELECT * FROM (SELECT TOP 200 1000 + ROW_NUMBER() OVER (ORDER BY AuditEvent.Time DESC) AS Id, AuditEvent.ID as ElementId, 1 as Type, AuditEvent.Time as Time, OperationCodes.Value + ', ' + AuditEvent.Details as Descrtiption, '' as Parameters
													FROM [MirageDB].[dbo].[AuditEvent] AuditEvent
													LEFT OUTER JOIN [MirageDB].[dbo].[OperationCodes] OperationCodes ON  OperationCodes.ID = AuditEvent.Operation
													LEFT OUTER JOIN [MirageDB].[dbo].[Pvd] Cvd ON Cvd.Id = AuditEvent.CvdId
													WHERE CvdId = @CvdId AND Cvd.Reference = @reference
													ORDER BY AuditEvent.Time DESC) AS AuditHistory
													UNION
													SELECT * FROM (SELECT TOP 200 2000 + ROW_NUMBER() OVER (ORDER BY Transactions.StartTime DESC) AS Id, Transactions.ID as ElementId, 2 as Type, Transactions.StartTime as Time, '' as Description, Transactions.PvdName + ', ' + STR(Transactions.TrnType) + ', ' + STR(Transactions.TrnStatus)  + ', ' + CASE WHEN Transactions.BaseImageId IS NULL THEN '' ELSE (BaseImage.Name + ' ' + LTRIM(STR(BaseImage.MajorVersion)) + '.' + LTRIM(STR(BaseImage.MinorVersion))) END AS Parameters
													FROM [MirageDB].[dbo].[DataTransaction] Transactions
													LEFT OUTER JOIN [MirageDB].[dbo].[Pvd] Cvd ON Cvd.Id = Transactions.PvdId
													LEFT OUTER JOIN [MirageDB].[dbo].[BaseImage] BaseImage ON Transactions.BaseImageId = BaseImage.ID
													WHERE ((@includeSteadyStateTransactions = 'False' AND Transactions.TrnType != '5' /* steady state */) OR (@includeSteadyStateTransactions = 'True')) AND PvdId = @CvdId AND Cvd.Reference = @reference
													ORDER BY Transactions.StartTime DESC) AS StartHistory)
													UNION
													SELECT * FROM (SELECT TOP 200 3000 + ROW_NUMBER() OVER (ORDER BY Transactions.EndTime DESC) AS Id, Transactions.ID as ElementId, 3 as Type, Transactions.EndTime as Time, '' as Description, Transactions.PvdName + ', ' + STR(Transactions.TrnType) + ', ' + STR(Transactions.TrnStatus)  + ', ' + CASE WHEN Transactions.BaseImageId IS NULL THEN '' ELSE (BaseImage.Name + ' ' + LTRIM(STR(BaseImage.MajorVersion)) + '.' + LTRIM(STR(BaseImage.MinorVersion))) END AS Parameters
													FROM [MirageDB].[dbo].[DataTransaction] Transactions
													LEFT OUTER JOIN [MirageDB].[dbo].[Pvd] Cvd ON Cvd.Id = Transactions.PvdId
													LEFT OUTER JOIN [MirageDB].[dbo].[BaseImage] BaseImage ON Transactions.BaseImageId = BaseImage.ID
													WHERE ((@includeSteadyStateTransactions = 'False' AND Transactions.TrnType != '5' /* steady state */) OR
													(@includeSteadyStateTransactions = 'True')) AND PvdId = @CvdId AND Cvd.Reference = @reference AND EndTime IS NOT NULL
													ORDER BY Transactions.EndTime DESC) AS EndHistory
													ORDER BY Time DESC
													RETURN;
											END",
                    // 3
                    @"COMMIT",
                };

            // The bool from PerformDbCommands becomes this step's result, as in every array-based
            // step below.
            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Step 71 adds PvdEfsByteCount. Declaring it NOT NULL with DEFAULT 0 lets SQL Server fill
        /// 0 into every existing Pvd row, so the ALTER succeeds on a table that already holds data.
        /// </summary>
        [SqlUpgradeCommand(71)]
        public static bool Upgrade31_AddPvdEfsByteCount(SqlConnection connection)
        {
            var commands = new[]
                {
                    // 1
                    @"BEGIN TRANSACTION",
                    // 2
                    @"ALTER TABLE [Pvd] ADD [PvdEfsByteCount] [bigint] NOT NULL DEFAULT 0",
                    // 3
                    @"COMMIT",
                };

            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Step 72 moves Container rows from one Status value to another. It touches only rows
        /// holding exactly the first value, so running it a second time finds nothing left to
        /// change.
        /// </summary>
        [SqlUpgradeCommand(72)]
        public static bool Upgrade31_UpdateDesktopState(SqlConnection connection)
        {
            var commands = new[]
                {
                    // 1
                    @"BEGIN TRANSACTION",
                    // 2
                    @"UPDATE [Container] SET [Status] = 268435712 WHERE [Status] = 268435456",
                    // 3
                    @"COMMIT",
                };

            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        #endregion

        #region Upgrade 3.1 => 3.3

        /// <summary>
        /// Step 73 adds PvdEfsFileCount in the same way as step 71, so existing Pvd rows start at
        /// 0.
        /// </summary>
        [SqlUpgradeCommand(73)]
        public static bool Upgrade33_AddPvdEfsFileCount(SqlConnection connection)
        {
            var commands = new[]
                {
                    // 1
                    @"BEGIN TRANSACTION",
                    // 2
                    @"ALTER TABLE [Pvd] ADD [PvdEfsFileCount] [bigint] NOT NULL DEFAULT 0",
                    // 3
                    @"COMMIT",
                };

            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Step 74 creates SubnetInfo, which step 75 fills. SubnetMaskV4 and Site are both nullable
        /// because each row written by step 75 carries only one of them.
        /// </summary>
        [SqlUpgradeCommand(74)]
        public static bool Upgrade33_AddSubnetInfo(SqlConnection connection)
        {
            // Besides the SubnetInfo indexes, this batch also indexes Container.Proxy. SubnetInfo
            // gets no primary key here, only the nonclustered indexes on ContainerId, SubnetMaskV4
            // and Site.
            var commands = new[]
                {
                    // 1
                    @"BEGIN TRANSACTION",
                    // 2
                    @"CREATE TABLE [SubnetInfo](		
												[ID] [bigint] IDENTITY(1,1) NOT NULL,
												[ContainerId] [bigint] NOT NULL,
												[SubnetMaskV4] [bigint] NULL,
												[Site] [nvarchar](512) NULL,
												[Accepts] [bit] NOT NULL,
												[Priority] [int] NOT NULL)",
                    // 3
                    @"CREATE NONCLUSTERED INDEX [IX_Container_Proxy] ON [dbo].[Container] ([Proxy] ASC)",
                    // 4
                    @"CREATE NONCLUSTERED INDEX [IX_SubnetInfo_ContainerId] ON [dbo].[SubnetInfo] ([ContainerId] ASC)",
                    // 5
                    @"CREATE NONCLUSTERED INDEX [IX_SubnetInfo_SubnetMaskV4] ON [dbo].[SubnetInfo] ([SubnetMaskV4] ASC)",
                    // 6
                    @"CREATE NONCLUSTERED INDEX [IX_SubnetInfo_Site] ON [dbo].[SubnetInfo] ([Site] ASC)",
                    // 7
                    @"COMMIT",
                };

            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Step 75 rebuilds SubnetInfo from the agent data stored per container.
        /// GetExistingAgentInfos yields pairs whose key is the container id and whose value is the
        /// serialized AgentInformation string. For each container the step writes one row for each
        /// usable local address and, when a site is set, one row for the site. It returns false at
        /// the first container whose batch fails and does not reach the containers after it.
        /// </summary>
        [SqlUpgradeCommand(75)]
        public static bool Upgrade33_FillSubnetInfos(SqlConnection connection)
        {
            var localAddresses = GetExistingAgentInfos(connection);
            foreach (var cvdData in localAddresses)
            {
                var containerId = cvdData.Key;
                var serializedString = cvdData.Value;
                // A container with no stored string is skipped before its DELETE is queued, so any
                // SubnetInfo rows it already has stay as they are.
                if (serializedString == null) continue;

                var commands = new List<string>();
                commands.Add("BEGIN TRANSACTION");
                // Clearing the container's rows first means a rerun replaces its rows instead of
                // adding a second copy. This works because the DELETE and the inserts share one
                // transaction.
                commands.Add(string.Format("DELETE FROM SubnetInfo WHERE ContainerId = {0}", containerId));

                // AgentInformation supplies both parts used below: the LocalAddresses list and the
                // Site string.
                var containerInfo = XmlUtils.XmlDeserializeObjectFromString<AgentInformation>(serializedString);

                foreach (var address in containerInfo.LocalAddresses)
                {
                    // CreateSubnetMaskV4 returns a nullable value. An address that yields no value
                    // is reported on the console and left out, while the container's other
                    // addresses are still written.
                    var subnetMaskV4 = NetUtils.CreateSubnetMaskV4(address);
                    if (subnetMaskV4.HasValue)
                    {
                        // Address rows carry the mask, no site, the address's own
                        // AcceptsConnections flag and priority 1.
                        commands.Add(CreateAddCommand(containerId, subnetMaskV4, null, address.AcceptsConnections, 1));
                    }
                    else
                    {
                        Console.WriteLine("Error parsing address: {0} / {1}", address.Address, address.Subnet);
                    }
                }

                // The site row is added only for a non-empty Site. It carries no mask, always
                // accepts connections and has priority 3. For example, two parseable addresses
                // plus a site produce three rows for that container.
                if (!string.IsNullOrEmpty(containerInfo.Site))
                {
                    commands.Add(CreateAddCommand(containerId, null, containerInfo.Site, true, 3));
                }

                // Each container's statements form their own transaction, sent as one
                // PerformDbCommands call.
                commands.Add("COMMIT");

                if (!ServerUpgradeUtils.PerformDbCommands(commands, connection)) return false;
            }

            // The step also returns true when no containers are found, since the loop then never
            // runs.
            return true;
        }

        /// <summary>
        /// Step 76 adds a nullable MinimalSetTime and copies each Pvd's LastUploadTime into it.
        /// Rows whose LastUploadTime is null keep a null MinimalSetTime.
        /// </summary>
        [SqlUpgradeCommand(76)]
        public static bool Upgrade33_UpdatePvdAddMinimalSetTime(SqlConnection connection)
        {
            var commands = new[]
                {
                    // 1
                    @"BEGIN TRANSACTION",
                    // 2
                    @"ALTER TABLE [Pvd] ADD [MinimalSetTime] [datetime] NULL",
                    // 3
                    @"UPDATE [Pvd] set [MinimalSetTime] = [LastUploadTime]",
                    // 4
                    @"COMMIT",
                };

            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Step 77 drops the checksum index before the Checksum column. SQL Server refuses to drop
        /// a column that an index still depends on, so this order is required.
        /// </summary>
        [SqlUpgradeCommand(77)]
        public static bool Upgrade33_UpdateAdGroupNoChecksum(SqlConnection connection)
        {
            var commands = new[]
                {
                    // 1
                    @"BEGIN TRANSACTION",
                    // 2
                    @"DROP INDEX [AdGroup].[IX_AdGroup_Checksum]",
                    // 3
                    @"ALTER TABLE [AdGroup] DROP COLUMN [Checksum]",
                    // 4
                    @"COMMIT",
                };

            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        #endregion

        #region Upgrade 3.3 => 3.5
        /// <summary>
        /// Step 78 creates CvdName and seeds one row for each distinct PvdName in DataTransaction.
        /// If any transaction has a null PvdName, this includes a single row with a null name,
        /// because DISTINCT keeps one NULL. The unique index exists before the INSERT, and DISTINCT
        /// is what keeps that insert within it. CvdNameId is added as nullable with a foreign key
        /// and is left empty for step 79 to fill.
        /// </summary>
        [SqlUpgradeCommand(78)]
        public static bool Upgrade35_AddCvdNameTable(SqlConnection connection)
        {
            var commands = new[]
                {
                    // 1
                    @"BEGIN TRANSACTION",
                    // 2
                    @"CREATE TABLE [CvdName](
												[ID] [bigint] IDENTITY(1,1) NOT NULL,
												[Name] [nvarchar](100) NULL,
											 CONSTRAINT [PK_CvdName] PRIMARY KEY([ID]))",
                    // 3
                    @"CREATE UNIQUE NONCLUSTERED INDEX [IX_CvdName_Name] ON [dbo].[CvdName] ([Name] ASC)",
                    // 4
                    @"INSERT INTO [CvdName] (Name)
												SELECT DISTINCT [PvdName] FROM [DataTransaction]",
                    // 5
                    @"ALTER TABLE [DataTransaction] ADD [CvdNameId] [bigint] NULL",
                    // 6
                    @"ALTER TABLE [DataTransaction] ADD CONSTRAINT [FK_DataTransaction_CvdName] FOREIGN KEY([CvdNameId]) REFERENCES [CvdName] ([ID])",
                    // 7
                    @"COMMIT",
                };

            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Step 79 links every transaction to its CvdName row, then makes the link mandatory. The
        /// first UPDATE matches by name. Rows with a null PvdName fail that match, because NULL =
        /// NULL is not true. The second UPDATE therefore gives those rows the Id of the CvdName row
        /// whose Name is null.
        /// </summary>
        [SqlUpgradeCommand(79)]
        public static bool Upgrade35_FillTransactionTableWithReferences(SqlConnection connection)
        {
            // Each subquery must return at most one Id. The unique index from step 78 ensures this
            // for names, and it also allows only one null name.
            var commands = new[]
                {
                    // 1
                    @"BEGIN TRANSACTION",
                    // 2
                    @"UPDATE [DataTransaction]
												SET [CvdNameId] = (	SELECT [Id] FROM [CvdName] cn WHERE [PvdName] = cn.Name)
												WHERE CvdNameId is null;",
                    // 3
                    @"UPDATE [DataTransaction]
												SET [CvdNameId] = (	SELECT [Id] FROM [CvdName] cn WHERE cn.Name is null)
												WHERE CvdNameId is null;",
                    // 4
                    @"ALTER TABLE [DataTransaction] ALTER COLUMN [CvdNameId] [bigint] NOT NULL;",
                    // 5
                    @"CREATE VIEW [dbo].[CvdNameWithOrdinal]
												AS
													SELECT *, ROW_NUMBER() OVER(ORDER BY name) as ordinal
													FROM dbo.CvdName",
                    // 6
                    @"COMMIT",
                };

            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Step 80 adds BcdReady to BaseImage; existing images start at 0 through the default.
        /// </summary>
        [SqlUpgradeCommand(80)]
        public static bool Upgrade36_AddBcdReady(SqlConnection connection)
        {
            var commands = new[]
                {
                    // 1
                    @"BEGIN TRANSACTION",
                    // 2
                    @"ALTER TABLE [BaseImage] ADD [BcdReady] [int] NOT NULL DEFAULT 0",
                    // 3
                    @"COMMIT",
                };

            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Step 81 adds PendingDriversTime to Pvd and ActualDriversTime to UploadCommit. Both are
        /// nullable datetimes, so existing rows hold null.
        /// </summary>
        [SqlUpgradeCommand(81)]
        public static bool Upgrade36_AddDriversTime(SqlConnection connection)
        {
            var commands = new[]
                {
                    // 1
                    @"BEGIN TRANSACTION",
                    // 2
                    @"ALTER TABLE [Pvd] ADD [PendingDriversTime] [datetime] NULL",
                    // 3
                    @"ALTER TABLE [UploadCommit] ADD [ActualDriversTime] [datetime] NULL",
                    // 4
                    @"COMMIT",
                };

            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Step 82 refuses to go on while any BaseImage row has LayerType 1. In that case it prints
        /// a message and returns false with nothing changed. Otherwise it removes the
        /// appLayeringEnabled row from CommonServerConfiguration.
        /// </summary>
        [SqlUpgradeCommand(82)]
        public static bool Upgrade37_FailOnDeptLayer(SqlConnection connection)
        {
            try
            {
                // SQL Server returns COUNT(*) as int, which the cast expects. Both the query and
                // the cast sit inside the try, so a failure in either also yields false.
                var layersInConfiguration = (int)SqlUtils.ExecuteScalar(connection, @"SELECT COUNT(*) FROM [BaseImage] WHERE [LayerType] = 1");

                if (layersInConfiguration > 0)
                {
                    Console.WriteLine("There are experimental department layers in the system. Please run Purge tool.");
                    return false;
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("Unhandled exception while quering DB: {0}", exception);
                return false;
            }

            var commands = new[]
                {
                    // 1
                    @"BEGIN TRANSACTION",
                    // 2
                    @"DELETE FROM [CommonServerConfiguration] WHERE [name] = 'appLayeringEnabled'",
                    // 3
                    @"COMMIT",
                };

            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Step 83 makes Collection_Cvd.cvd_id a NOT NULL bigint. The index on the column is
        /// dropped first and rebuilt afterwards, because SQL Server will not alter a column that an
        /// index uses. The ALTER also requires that no row holds a null cvd_id.
        /// </summary>
        [SqlUpgradeCommand(83)]
        public static bool Upgrade37_FixCollectionCvd(SqlConnection connection)
        {
            var commands = new[]
                {
                    // 1
                    @"BEGIN TRANSACTION",
                    // 2
                    @"DROP INDEX [Collection_Cvd].[IX_Collection_Cvd_CvdId]",
                    // 3
                    @"ALTER TABLE [Collection_Cvd] ALTER COLUMN [cvd_id] BIGINT NOT NULL",
                    // 4
                    @"CREATE NONCLUSTERED INDEX IX_Collection_Cvd_CvdId ON [dbo].[Collection_Cvd] ([cvd_id] ASC)",
                    // 5
                    @"COMMIT",
                };

            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Step 84 creates Cvd_BaseImage, which links a Cvd (cvd_id) to a base image used as a
        /// layer (layer_id) with a LayerStatus. It indexes both ids. The step 85 view counts status
        /// 0 links as actual and status 1 links as pending.
        /// </summary>
        [SqlUpgradeCommand(84)]
        public static bool Upgrade37_AddCvdLayerRelationTable(SqlConnection connection)
        {
            var commands = new[]
                {
                    // 1
                    @"BEGIN TRANSACTION",
                    // 2
                    @"CREATE TABLE [Cvd_BaseImage](
												[ID] [bigint] IDENTITY(1,1) NOT NULL,
												[cvd_id] [bigint] NOT NULL,
												[layer_id] [int] NOT NULL,
												[LayerStatus] [int] NOT NULL,
											CONSTRAINT [PK_Cvd_BaseImage] PRIMARY KEY([ID]))",
                    // 3
                    @"CREATE NONCLUSTERED INDEX [IX_Cvd_BaseImage_CvdId] ON [dbo].[Cvd_BaseImage] ([cvd_id] ASC)",
                    // 4
                    @"CREATE NONCLUSTERED INDEX [IX_Cvd_BaseImage_LayerId] ON [dbo].[Cvd_BaseImage] ([layer_id] ASC)",
                    // 5
                    @"COMMIT",
                };

            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Step 85 rebuilds BaseImageWithCvdCount for every non-obsolete image from four unioned
        /// branches. Two branches count Pvds through ActualBaseImageId and PendingBaseImageId. The
        /// other two count Cvd_BaseImage links, with status 0 as actual and status 1 as pending.
        /// </summary>
        [SqlUpgradeCommand(85)]
        public static bool Upgrade37_UpdateBaseImageWithCvdCountVi(SqlConnection connection)
        {
            // COUNT skips NULLs, so each branch adds only to its own count. An image with no Pvds
            // still gets a row from the left joins, with counts of 0 and a Compliance of 0 in
            // place of a null average. Pending rows carry a null Compliance, so the average comes
            // only from actual Pvds. UNION removes identical rows, so a Pvd that is actual both
            // through the column and through a status 0 link is counted once.
            var commands = new[]
                {
                    // 1
                    @"BEGIN TRANSACTION",
                    // 2
                    @"ALTER VIEW [dbo].[BaseImageWithCvdCount]
												AS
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
																	FROM	dbo.BaseImage LEFT OUTER JOIN dbo.Cvd_BaseImage AS Relate ON Relate.layer_id = dbo.BaseImage.ID INNER JOIN Pvd AS ActualPvd ON Relate.cvd_id = ActualPvd.Id
																	WHERE	(dbo.BaseImage.Obsolete = 'false') AND LayerStatus = 0)
																	UNION
														(SELECT     dbo.BaseImage.ID, dbo.BaseImage.BIID, dbo.BaseImage.MajorVersion, dbo.BaseImage.MinorVersion, dbo.BaseImage.Name, 
																	dbo.BaseImage.Path, dbo.BaseImage.Description, dbo.BaseImage.FileCount, dbo.BaseImage.ByteCount, dbo.BaseImage.CaptureDate, 
																	dbo.BaseImage.MachineName, dbo.BaseImage.BiDriveLetters, dbo.BaseImage.OSVersion, dbo.BaseImage.OsLicenseType, dbo.BaseImage.Vendor,  dbo.BaseImage.Laptop, 
																	dbo.BaseImage.Obsolete, dbo.BaseImage.LayerType, dbo.BaseImage.SecurityProducts, NULL AS ActualPvdId, PendingPvd.ID AS PendingPvdId, NULL AS Compliance
																	FROM	dbo.BaseImage LEFT OUTER JOIN dbo.Cvd_BaseImage AS Relate ON Relate.layer_id = dbo.BaseImage.ID INNER JOIN Pvd AS PendingPvd ON Relate.cvd_id = PendingPvd.Id
																	WHERE   (dbo.BaseImage.Obsolete = 'false') AND LayerStatus = 1))
																	RES
														GROUP BY RES.ID, RES.BIID, RES.MajorVersion, RES.MinorVersion, RES.Name, RES.Path, RES.Description, RES.FileCount, RES.ByteCount, RES.CaptureDate, 
																RES.MachineName, RES.BiDriveLetters, RES.OSVersion, RES.OsLicenseType, RES.Vendor,  RES.Laptop, RES.Obsolete, RES.LayerType, RES.SecurityProducts",
                    // 3
                    @"COMMIT",
                };

            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }

        /// <summary>
        /// Step 86 removes the old layer columns from Pvd. Both foreign keys and both indexes are
        /// dropped before the columns, because SQL Server refuses to drop a column that a
        /// constraint or index still references.
        /// </summary>
        [SqlUpgradeCommand(86)]
        public static bool Upgrade37_DropPvdLayerColumns(SqlConnection connection)
        {
            var commands = new[]
                {
                    // 1
                    @"BEGIN TRANSACTION",
                    // 2
                    @"ALTER TABLE [dbo].[Pvd] DROP CONSTRAINT [FK_Pvd_Layer]",
                    // 3
                    @"ALTER TABLE [dbo].[Pvd] DROP CONSTRAINT [FK_Pvd_ActualLayer]",
                    // 4
                    @"DROP INDEX [dbo].[Pvd].[IX_PendingLayer]",
                    // 5
                    @"DROP INDEX [dbo].[Pvd].[IX_ActualLayer]",
                    // 6
                    @"ALTER TABLE [dbo].[Pvd] DROP COLUMN PendingLayerId",
                    // 7
                    @"ALTER TABLE [dbo].[Pvd] DROP COLUMN ActualLayerId",
                    // 8
                    @"COMMIT",
                };

            return ServerUpgradeUtils.PerformDbCommands(commands, connection);
        }
        #endregion

    }

    #endregion
}
