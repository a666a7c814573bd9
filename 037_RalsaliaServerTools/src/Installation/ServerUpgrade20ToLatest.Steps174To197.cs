/*
 * Applies database upgrade steps 174 through 197 as static methods on the partial
 * ServerUpgrade20ToLatest class, each tagged with SqlUpgradeCommand and its step number. Apart
 * from steps 180 and 181, each step builds an array of T-SQL strings that starts with BEGIN
 * TRANSACTION and ends with COMMIT. It passes that array and the caller's SqlConnection to
 * ServerUpgradeUtils.PerformDbCommands and returns that call's bool. Steps 180 and 181 run no SQL
 * and return DoNotRemoveThisStep(). Later steps rely on objects made by earlier ones: the
 * RvmEntitlement and RvmInstance tables reference RvmRestriction and RvmSourceVm, and the two
 * views read columns added before them, so the steps must run in ascending step order.
 */
namespace Ralsalia.Server.Tools.Installation
{
    using System;


    using System.Data.SqlClient;

    public partial class ServerUpgrade20ToLatest
    {
        /// <summary>
        /// Step 174 adds two nullable columns to Report, so existing rows get NULL in both and no
        /// default or data migration is needed; the name is 250 characters at most.
        /// </summary>
        [SqlUpgradeCommand(174)]
        public static bool Upgrade51_AddWebReportInstanceTable(SqlConnection connection)
        {
            // Both ALTER statements sit inside one BEGIN TRANSACTION/COMMIT pair, so the two
            // columns belong to the same transaction.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                     "ALTER TABLE [Report] ADD [WebReportContainerId] [bigint] NULL",
                                     "ALTER TABLE [Report] ADD [WebReportContainerName] [nvarchar] (250) NULL",
                                     "COMMIT"
                                 };

            // The bool from PerformDbCommands is returned unchanged; this method adds no checks or
            // retries of its own.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }

        /// <summary>
        /// Step 175 adds a required Direction column to SubnetBandwidthAllocation; because the
        /// column is NOT NULL, it needs the DEFAULT so that SQL Server can fill the rows that
        /// already exist, each of which gets 0.
        /// </summary>
        [SqlUpgradeCommand(175)]
        public static bool Upgrade51_SubnetBandwidthAllocationAddDirection(SqlConnection connection)
        {
            // This constant becomes the name of the default constraint, so any later step that
            // drops or changes the default must refer to it by this name.
            const string DefaultConstraint = "[Direction]";
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                     "ALTER TABLE [SubnetBandwidthAllocation] "
                                     + "ADD [Direction] [int] NOT NULL CONSTRAINT " + DefaultConstraint + " DEFAULT 0",
                                     "COMMIT"
                                 };
        
            // Returns the result of running the transaction-bracketed array, so a failed ALTER
            // shows up as the step's return value.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }

        /// <summary>
        /// Step 176 creates WebReportData with an identity primary key, a required Created time and
        /// four nullable int counters that may be left empty when a row is inserted.
        /// </summary>
        [SqlUpgradeCommand(176)]
        public static bool Upgrade51_AddWebReportDataTable(SqlConnection connection)
        {
            // The ID column starts at 1 and increases by 1, so callers inserting rows must not
            // supply ID themselves.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                     @"CREATE TABLE [WebReportData](
							[ID] [bigint] IDENTITY(1,1) NOT NULL,
	                        [Created] [datetime] NOT NULL,
	                        [CVDInCE] [int],
	                        [TotalCECVD] [int],
	                        [TotalMigratedCVD] [int],
	                        [TotalProvisionedCVD] [int],
                            CONSTRAINT [PK_WebReportData] PRIMARY KEY([ID]))",
                                     "COMMIT"
                                 };

            // Hands the CREATE TABLE batch to PerformDbCommands and returns its outcome.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }
        
        /// <summary>
        /// Step 177 creates StatisticTimespan with identity ID, the entity keys (EntityType,
        /// ParentId, EntityId), a Metric, a Time, a TotalPercent float and a
        /// StartCounter/EndCounter pair, all required.
        /// </summary>
        [SqlUpgradeCommand(177)]
        public static bool Upgrade51_AddStatisticTimespanDataTables(SqlConnection connection)
        {
            // The CREATE TABLE and the nonclustered index on Time share one string; the index
            // exists to speed lookups by Time and is created right after the table inside the same
            // transaction.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                     @"CREATE TABLE StatisticTimespan(
	                                            [ID] [bigint] IDENTITY(1,1) NOT NULL,
	                                            [EntityType] [smallint] NOT NULL,
	                                            [ParentId] [bigint] NOT NULL,
	                                            [EntityId] [bigint] NOT NULL,
	                                            [Metric] [int] NOT NULL,
	                                            [Time] [datetime] NOT NULL,
	                                            [TotalPercent] [float] NOT NULL,
	                                            [StartCounter] [int] NOT NULL,
	                                            [EndCounter] [int] NOT NULL,
                                            CONSTRAINT [PK_StatisticTimespan] PRIMARY KEY([ID]))
                                            CREATE NONCLUSTERED INDEX [IX_Time_StatisticTimespan] ON [dbo].[StatisticTimespan] ([Time] ASC)",
                                     "COMMIT"
                                 };

            // Returns the outcome of the table-and-index batch.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }

        /// <summary>
        /// Step 178 creates StatisticDiscrete, which has the same key columns as StatisticTimespan
        /// but stores per-period aggregates: sample count, maximum, minimum, average and variance.
        /// </summary>
        [SqlUpgradeCommand(178)]
        public static bool Upgrade51_AddStatisticDiscreteDataTables(SqlConnection connection)
        {
            // NumberOfSamples, Maximum and Minimum are bigint, while Average and Variance are
            // float, so fractional values are kept only for the last two; all are NOT NULL, so
            // every insert must supply them.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                     @"CREATE TABLE StatisticDiscrete(
	                                            [ID] [bigint] IDENTITY(1,1) NOT NULL,
	                                            [EntityType] [smallint] NOT NULL,
	                                            [ParentId] [bigint] NOT NULL,
	                                            [EntityId] [bigint] NOT NULL,
	                                            [Metric] [int] NOT NULL,
	                                            [Time] [datetime] NOT NULL,
	                                            [NumberOfSamples] [bigint] NOT NULL,
	                                            [Maximum] [bigint] NOT NULL,
	                                            [Minimum] [bigint] NOT NULL,
	                                            [Average] [float] NOT NULL,
	                                            [Variance] [float] NOT NULL,
                                            CONSTRAINT [PK_StatisticDiscrete] PRIMARY KEY([ID]))
                                            CREATE NONCLUSTERED INDEX [IX_Time_StatisticDiscrete] ON [dbo].[StatisticDiscrete] ([Time] ASC)",
                                     "COMMIT"
                                 };

            // Returns the outcome of the table-and-index batch, as in step 177.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }

        /// <summary>
        /// Step 179 adds the nullable bigint IpAddressV4 column to Container; existing containers
        /// get NULL.
        /// </summary>
        [SqlUpgradeCommand(179)]
        public static bool Upgrade51_AddIpAddressToContainer(SqlConnection connection)
        {
            // A single ALTER inside the usual transaction bracket.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                     "ALTER TABLE [Container] ADD [IpAddressV4] [bigint] NULL",
                                     "COMMIT"
                                 };

            // Returns the result of PerformDbCommands for the one ALTER.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }

        /// <summary>
        /// Step 180 runs no SQL of its own; it keeps step number 180 taken in the sequence and
        /// returns whatever DoNotRemoveThisStep returns.
        /// </summary>
        [SqlUpgradeCommand(180)]
        public static bool Upgrade51_RecreateDiscreteStatisticTable(SqlConnection connection)
        {
            // The connection parameter is not used here.
            return DoNotRemoveThisStep();
        }

        /// <summary>
        /// Step 181 works the same way as step 180: it keeps its number occupied without touching
        /// the database.
        /// </summary>
        [SqlUpgradeCommand(181)]
        public static bool Upgrade51_RecreateTimespanStatisticTable(SqlConnection connection)
        {
            // The connection parameter is not used here either.
            return DoNotRemoveThisStep();
        }

        /// <summary>
        /// Step 182 raises MaxConnections on ServerNode rows from exactly 1000 to 1500 and leaves
        /// rows with any other value untouched; for example, a node set to 1200 keeps 1200.
        /// </summary>
        [SqlUpgradeCommand(182)]
        public static bool Upgrade51_IncreaseMaxConnections(SqlConnection connection)
        {
            // Because the WHERE clause matches only 1000, running the step a second time changes
            // nothing: after the first run no row holds 1000 unless one was set to it again.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                     string.Format("UPDATE [ServerNode] SET [MaxConnections] = {0} WHERE [MaxConnections] = 1000", 1500),
                                     "COMMIT"
                                 };

            // Returns the outcome of the UPDATE batch; an update that matches zero rows is still a
            // valid statement.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }


        /// <summary>
        /// Step 183 creates RvmRestriction, whose rows carry a unique Guid alongside the identity
        /// ID, plus dates, permission bits, polling and cache settings, messages and a Version.
        /// </summary>
        [SqlUpgradeCommand(183)]
        public static bool Upgrade52_RVM_AddRvmRestrictionTable(SqlConnection connection)
        {
            // The column set from ExpirationDate to Version is repeated in RvmInstance (step 186)
            // and listed again in the GROUP BY of the step 189 view, so a column added here has to
            // be kept in step with those places.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                     @"CREATE TABLE [RvmRestriction](
							[ID] [bigint] IDENTITY(1,1) NOT NULL,
	                                        [Guid] [uniqueidentifier] NOT NULL UNIQUE,
							[Name] [nvarchar](256) NOT NULL,
                                            [Description] [nvarchar](256) NULL,
	                                        [ExpirationDate] [datetime] NOT NULL,
	                                        [ActivationDate] [datetime] NOT NULL,
	                                        [AllowUsb] [bit] NOT NULL,
	                                        [AllowFileCopyOperations] [bit] NOT NULL,
							[AllowFileDragDropOperations] [bit] NOT NULL,
                                            [RequirePasswordChange] [bit] NOT NULL,
	                                        [ServerPolling] [bigint] NOT NULL,
	                                        [ServerPollingUnits] [smallint] NOT NULL,
	                                        [CacheLifetime] [int] NOT NULL,
	                                        [ServerUrl] [nvarchar](1024) NULL,
	                                        [ExpirationMsg] [nvarchar](256) NOT NULL,
	                                        [ShowWarningMsg] [bit] NOT NULL,
	                                        [WarningMsgText] [nvarchar](256) NULL,
	                                        [WarningMsgTime] [int] NULL,
                                            [Version] [int] NOT NULL
                                            CONSTRAINT [PK_RvmRestriction] PRIMARY KEY([ID]))
								
                                            ",
                                     "COMMIT"
                                 };

            // Returns the outcome of creating RvmRestriction; steps 185 and 189 depend on this
            // table existing.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }

        /// <summary>
        /// Step 184 creates RvmSourceVm with a unique Guid, a required Name and Url, and a nullable
        /// ImageId that has no foreign key yet; step 187 adds that key.
        /// </summary>
        [SqlUpgradeCommand(184)]
        public static bool Upgrade52_RVM_AddRvmSourceVmTable(SqlConnection connection)
        {
            // ImageId stays nullable so that source VMs can exist without an image row, both now
            // and after the step 187 constraint is added.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                     @"CREATE TABLE [RvmSourceVm](
							[ID] [bigint] IDENTITY(1,1) NOT NULL,
							[Guid] [uniqueidentifier] NOT NULL UNIQUE,
							[BiosId] [nvarchar](1024) NULL,
							[EULA] [nvarchar](MAX) NULL,
							[Name] [nvarchar](1024) NOT NULL,
							[Description] [nvarchar](MAX) NULL,
							[Url] [nvarchar](1024) NOT NULL,
	                                        [ImageId] [bigint] NULL,

                                            CONSTRAINT [PK_RvmSourceVm] PRIMARY KEY([ID]))
								
                                            ",
                                     "COMMIT"
                                 };

            // Returns the outcome of creating RvmSourceVm; steps 185, 186 and 187 reference this
            // table.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }


        /// <summary>
        /// Step 185 creates RvmEntitlement and links each entitlement to one RvmRestriction, one
        /// RvmSourceVm and, optionally, a BaseImage and an upload Policy; Name is unique across
        /// entitlements and at most 60 characters.
        /// </summary>
        [SqlUpgradeCommand(185)]
        public static bool Upgrade52_RVM_AddRvmEntitlementTable(SqlConnection connection)
        {
            // The foreign keys require RvmRestriction and RvmSourceVm (steps 183 and 184) as well
            // as the existing BaseImage and Policy tables; SQL Server also requires BaseImage.ID
            // and Policy.ID to match the int type of BaseImageId and UploadPolicyId.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                     @"CREATE TABLE [RvmEntitlement](
							[ID] [bigint] IDENTITY(1,1) NOT NULL,
							[Guid] [uniqueidentifier] NOT NULL UNIQUE,
							[Name] [nvarchar](60) NOT NULL UNIQUE,
							[RestrictionId] [bigint] NOT NULL,
							[SourceVmId] [bigint] NOT NULL,
							[UploadPolicyId] [int] NULL,
							[BaseImageId] [int] NULL,
                                            CONSTRAINT [PK_RvmEntitlement] PRIMARY KEY([ID]))
								
                                            ALTER TABLE [RvmEntitlement] ADD CONSTRAINT [FK_RvmEntitlement_RvmRestriction] FOREIGN KEY([RestrictionId]) REFERENCES [RvmRestriction] ([ID])
	                                        ALTER TABLE [RvmEntitlement] ADD CONSTRAINT [FK_RvmEntitlement_RvmSourceVm] FOREIGN KEY([SourceVmId]) REFERENCES [RvmSourceVm] ([ID])
							ALTER TABLE [RvmEntitlement] ADD CONSTRAINT [FK_RvmEntitlement_BaseImage] FOREIGN KEY([BaseImageID]) REFERENCES [BaseImage] ([ID])
							ALTER TABLE [RvmEntitlement] ADD CONSTRAINT [FK_RvmEntitlement_UploadPolicy] FOREIGN KEY([UploadPolicyID]) REFERENCES [Policy] ([ID])
                                            ",
                                     "COMMIT"
                                 };

            // Returns the outcome of creating RvmEntitlement and its four foreign keys.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }
        

        /// <summary>
        /// Step 186 creates RvmInstance, which copies the restriction settings onto each instance
        /// and adds download progress, Mode, revocation details, cache expiry and optional links to
        /// an image, a policy and a Pvd row.
        /// </summary>
        [SqlUpgradeCommand(186)]
        public static bool Upgrade52_RVM_AddRvmInstanceTable(SqlConnection connection)
        {
            // Only the SourceVmId, BaseImageId and UploadPolicyId columns get foreign keys here;
            // UserId and PvdId are plain columns, so their values are not checked against any
            // table.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                     @"CREATE TABLE [RvmInstance](
							[ID] [bigint] IDENTITY(1,1) NOT NULL,
							[Guid] [uniqueidentifier] NOT NULL UNIQUE,
							[UserId] [bigint] NULL,
	                                        [BytesDownloaded] [bigint] NULL,
	                                        [BytesTotal] [bigint] NULL,
	                                        [Progress] [int] NOT NULL,
	                                        [SecondsElapsed] [bigint] NULL,
							[Mode] [int] NOT NULL,
	                                        [Retries] [int] NULL,
	                                        [LastSync] [datetime] NULL,
                                            [CacheExpirationDate] [datetime] NULL,
                                            [LastPolicyUpdateTime] [datetime] NOT NULL,
	                                        [SourceVmId] [bigint] NOT NULL,
                                            [Revoked] [bit] NOT NULL,
                                            [RevokingUser] [nvarchar](256) NULL,
                                            [RevokingTime] [datetime] NULL,
                                            [ExpirationDate] [datetime] NOT NULL,
	                                        [ActivationDate] [datetime] NOT NULL,
	                                        [AllowUsb] [bit] NOT NULL,
	                                        [AllowFileCopyOperations] [bit] NOT NULL,
							[AllowFileDragDropOperations] [bit] NOT NULL,
	                                        [RequirePasswordChange] [bit] NOT NULL,
	                                        [ServerPolling] [bigint] NOT NULL,
	                                        [ServerPollingUnits] [smallint] NOT NULL,
	                                        [CacheLifetime] [int] NOT NULL,
	                                        [ServerUrl] [nvarchar](1024) NULL,
	                                        [ExpirationMsg] [nvarchar](256) NOT NULL,
	                                        [ShowWarningMsg] [bit] NOT NULL,
	                                        [WarningMsgText] [nvarchar](256) NULL,
	                                        [WarningMsgTime] [int] NULL,
	                                        [Version] [int] NOT NULL,
							[UploadPolicyId] [int] NULL,
							[BaseImageId] [int] NULL,
							[PvdId] [bigint] NULL,
                                            CONSTRAINT [PK_RvmInstance] PRIMARY KEY([ID]))
								
                                            ALTER TABLE [RvmInstance] ADD CONSTRAINT [FK_RvmInstance_RvmSourceVm] FOREIGN KEY([SourceVmId]) REFERENCES [RvmSourceVm] ([ID])
							ALTER TABLE [RvmInstance] ADD CONSTRAINT [FK_RvmInstance_BaseImage] FOREIGN KEY([BaseImageID]) REFERENCES [BaseImage] ([ID])
							ALTER TABLE [RvmInstance] ADD CONSTRAINT [FK_RvmInstance_UploadPolicy] FOREIGN KEY([UploadPolicyID]) REFERENCES [Policy] ([ID])
	                                        ",
                                     "COMMIT"
                                 };

            // Returns the outcome of creating RvmInstance; steps 194, 196 and 197 build on it.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }

        /// <summary>
        /// Step 187 creates RvmSourceVmImage for image data stored as text with its encoding and
        /// type, then adds the foreign key from RvmSourceVm.ImageId that step 184 left out.
        /// </summary>
        [SqlUpgradeCommand(187)]
        public static bool Upgrade52_RVM_AddRvmSourceVmImageTable(SqlConnection connection)
        {
            // The ALTER on RvmSourceVm succeeds only if every non-NULL ImageId already in
            // RvmSourceVm matches an ID in the new table; a freshly created, empty image table
            // therefore needs those values to be NULL.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                     @"CREATE TABLE [RvmSourceVmImage](
							[ID] [bigint] IDENTITY(1,1) NOT NULL,
	                                        [BinaryEncoding] [nvarchar](256) NOT NULL,
	                                        [ImageData] [nvarchar](MAX) NOT NULL,
	                                        [ImageType] [nvarchar](256) NOT NULL,
                                            CONSTRAINT [PK_RvmSourceVmImage] PRIMARY KEY([ID]))
								
                                            ALTER TABLE [RvmSourceVm] ADD CONSTRAINT [FK_RvmSourceVm_RvmSourceVmImage] FOREIGN KEY([ImageId]) REFERENCES [RvmSourceVmImage] ([ID])
                                            ",
                                     "COMMIT"
                                 };

            // Returns the outcome of creating the image table and its foreign key.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }

       

        /// <summary>
        /// Step 188 sends nothing between BEGIN TRANSACTION and COMMIT, so it makes no schema
        /// change while still taking step number 188.
        /// </summary>
        [SqlUpgradeCommand(188)]
        public static bool Upgrade52_RVM_AddUsersAndGroupsTable(SqlConnection connection)
        {
            // The array holds only the transaction bracket.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                     "COMMIT"
                                 };

            // Returns whatever PerformDbCommands reports for the bracket-only array.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }

        /// <summary>
        /// Step 189 creates a view that lists each RvmRestriction row with the number of
        /// entitlements that reference it.
        /// </summary>
        [SqlUpgradeCommand(189)]
        public static bool Upgrade52_AddRvmRestrictionWithEntitlementCountView(SqlConnection connection)
        {
            // The LEFT OUTER JOIN keeps restrictions that have no entitlements, and
            // COUNT(RvmEntitlement.ID) skips the resulting NULL, so such a restriction shows
            // EntitlementCount 0; one referenced by three entitlements shows 3. Because the SELECT
            // uses RvmRestriction.* next to an aggregate, every RvmRestriction column must appear
            // in the GROUP BY. T-SQL also requires CREATE VIEW to start its own batch, which is
            // why this statement is kept as its own string.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                      @"CREATE VIEW [dbo].[RvmRestrictionWithEntitlementCount]
                                            AS
	                                            SELECT     dbo.RvmRestriction.*, COUNT(dbo.RvmEntitlement.ID) AS EntitlementCount
	                                            FROM         dbo.RvmRestriction LEFT OUTER JOIN
		                                               dbo.RvmEntitlement ON dbo.RvmEntitlement.RestrictionId = dbo.RvmRestriction.ID
	                                            GROUP BY dbo.RvmRestriction.ID, dbo.RvmRestriction.Guid, dbo.RvmRestriction.Name, dbo.RvmRestriction.Description, dbo.RvmRestriction.ExpirationDate, dbo.RvmRestriction.ActivationDate, 
		                                              dbo.RvmRestriction.AllowUsb, dbo.RvmRestriction.AllowFileCopyOperations, dbo.RvmRestriction.AllowFileDragDropOperations, dbo.RvmRestriction.RequirePasswordChange, dbo.RvmRestriction.ServerPolling, dbo.RvmRestriction.ServerPollingUnits, 
		                                              dbo.RvmRestriction.CacheLifetime, dbo.RvmRestriction.ServerUrl, dbo.RvmRestriction.ExpirationMsg,
		                                              dbo.RvmRestriction.ShowWarningMsg, dbo.RvmRestriction.WarningMsgText, dbo.RvmRestriction.WarningMsgTime, dbo.RvmRestriction.Version",
                                     "COMMIT"
                                 };

            // Returns the outcome of creating the view; it depends on the tables from steps 183
            // and 185.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }

        /// <summary>
        /// Step 190 creates ActiveDirectoryEntity, which holds users and groups in one table and
        /// tells them apart by the IsGroup bit; Obsolete is a second required flag.
        /// </summary>
        [SqlUpgradeCommand(190)]
        public static bool Upgrade52_RVM_AddActiveDirectoryEntityTable(SqlConnection connection)
        {
            // Sid is required but not declared unique, so the schema itself does not stop two rows
            // from having the same Sid.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                      @"CREATE TABLE [ActiveDirectoryEntity](
							[ID] [bigint] IDENTITY(1,1) NOT NULL,
							[Name] [nvarchar](256) NOT NULL,
							[Sid] [nvarchar](256) NOT NULL,
							[Username] [nvarchar](1024) NULL,
							[Description] [nvarchar](MAX) NULL,	
	                                        [DomainName] [nvarchar](MAX) NULL,
							[IsGroup] [bit] NOT NULL,
							[Obsolete] [bit] NOT NULL,
							CONSTRAINT [PK_ActiveDirectoryEntity] PRIMARY KEY([ID]))
								
                                            ",
                                     "COMMIT"
                                 };

            // Returns the outcome of creating the entity table that steps 191 and 192 reference.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }

        /// <summary>
        /// Step 191 creates ActiveDirectoryUserMembership, whose rows pair a User_id with a
        /// Group_id, and both columns reference ActiveDirectoryEntity.
        /// </summary>
        [SqlUpgradeCommand(191)]
        public static bool Upgrade52_RVM_AddActiveDirectoryUserMambershipTable(SqlConnection connection)
        {
            // The foreign keys check only that each ID exists in ActiveDirectoryEntity; they do
            // not check the IsGroup value, so keeping users in User_id and groups in Group_id is
            // left to the code that inserts rows.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                      @"CREATE TABLE [ActiveDirectoryUserMembership](
							[ID] [bigint] IDENTITY(1,1) NOT NULL,
							[User_id] [bigint] NOT NULL,
							[Group_id] [bigint] NOT NULL
							CONSTRAINT [PK_ActiveDirectoryUserMembership] PRIMARY KEY([ID]))
								
							ALTER TABLE [ActiveDirectoryUserMembership] ADD CONSTRAINT [FK_ActiveDirectoryUserMembership_ActiveDirectoryGroup] FOREIGN KEY([Group_id]) REFERENCES [ActiveDirectoryEntity] ([ID])
							ALTER TABLE [ActiveDirectoryUserMembership] ADD CONSTRAINT [FK_ActiveDirectoryUserMembership_ActiveDirectoryUser] FOREIGN KEY([User_id]) REFERENCES [ActiveDirectoryEntity] ([ID])

                                            ",
                                     "COMMIT"
                                 };

            // Returns the outcome of creating the membership table and its two foreign keys.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }

        /// <summary>
        /// Step 192 creates the link table between RvmEntitlement and ActiveDirectoryEntity, so
        /// each entitlement can be assigned to several users or groups.
        /// </summary>
        [SqlUpgradeCommand(192)]
        public static bool Upgrade52_RVM_AddRvmEntitlementADEntityRelationTable(SqlConnection connection)
        {
            // The table has no primary key or unique constraint, so the same entitlement and
            // entity pair can be inserted more than once; both columns are required and point to
            // existing rows.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                      @"CREATE TABLE [RvmEntitlement_ADEntity](
							[Entitlement_id] [bigint] NOT NULL,
							[ADEntity_id] [bigint] NOT NULL)
								
							ALTER TABLE [RvmEntitlement_ADEntity] ADD CONSTRAINT [FK_RvmEntitlement_ADEntity_RvmEntitlement] FOREIGN KEY([entitlement_id]) REFERENCES [RvmEntitlement] ([ID])
							ALTER TABLE [RvmEntitlement_ADEntity] ADD CONSTRAINT [FK_RvmEntitlement_ADEntity_ADEntity] FOREIGN KEY([adEntity_id]) REFERENCES [ActiveDirectoryEntity] ([ID])

                                            ",
                                     "COMMIT"
                                 };

            // Returns the outcome of creating the link table; it requires steps 185 and 190 to
            // have run.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }

        /// <summary>
        /// Step 193 creates a link table between RvmEntitlement and BaseImage, with Layer_id as the
        /// int reference to BaseImage.ID.
        /// </summary>
        [SqlUpgradeCommand(193)]
        public static bool Upgrade52_RVM_AddRvmEntitlementBaseImageRelationTable(SqlConnection connection)
        {
            // Like step 192, it has no key of its own, so duplicate pairs are possible, and both
            // foreign keys must resolve.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                      @"CREATE TABLE [RvmEntitlement_BaseImage](
							[RvmEntitlement_id] [bigint] NOT NULL,
							[Layer_id] [int] NOT NULL)
							
							ALTER TABLE [RvmEntitlement_BaseImage] ADD CONSTRAINT [FK_RvmEntitlement_BaseImage_RvmEntitlement] FOREIGN KEY([rvmEntitlement_id]) REFERENCES [RvmEntitlement] ([ID])
							ALTER TABLE [RvmEntitlement_BaseImage] ADD CONSTRAINT [FK_RvmEntitlement_BaseImage_BaseImage] FOREIGN KEY([layer_id]) REFERENCES [BaseImage] ([ID])

                                            ",
                                     "COMMIT"
                                 };

            // Returns the outcome of creating the entitlement-to-image link table.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }

        /// <summary>
        /// Step 194 creates the matching link table for RvmInstance and BaseImage, using the same
        /// column pattern as step 193.
        /// </summary>
        [SqlUpgradeCommand(194)]
        public static bool Upgrade52_RVM_AddRvmInstanceBaseImageRelationTable(SqlConnection connection)
        {
            // The foreign key to RvmInstance requires step 186 to have run first.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                      @"CREATE TABLE [RvmInstance_BaseImage](
							[RvmInstance_id] [bigint] NOT NULL,
							[Layer_id] [int] NOT NULL)
							
							ALTER TABLE [RvmInstance_BaseImage] ADD CONSTRAINT [FK_RvmInstance_BaseImage_RvmInstance] FOREIGN KEY([rvmInstance_id]) REFERENCES [RvmInstance] ([ID])
							ALTER TABLE [RvmInstance_BaseImage] ADD CONSTRAINT [FK_RvmInstance_BaseImage_BaseImage] FOREIGN KEY([layer_id]) REFERENCES [BaseImage] ([ID])

                                            ",
                                     "COMMIT"
                                 };

            // Returns the outcome of creating the instance-to-image link table.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }

        /// <summary>
        /// Step 195 adds a nullable RvmInstanceId to both Container and Pvd; it is stored as
        /// nvarchar(1024) with no foreign key, so its values are not checked against RvmInstance.
        /// </summary>
        [SqlUpgradeCommand(195)]
        public static bool Upgrade52_AddInstanceIdToPvdAndContainer(SqlConnection connection)
        {
            // Both ALTERs share one transaction, and existing containers and Pvd rows get NULL.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                     "ALTER TABLE [Container] ADD [RvmInstanceId] [nvarchar](1024) NULL",
                                     "ALTER TABLE [Pvd] ADD [RvmInstanceId] [nvarchar](1024) NULL",
                                     "COMMIT"
                                 };

            // Returns the result of the two-column batch.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }


        /// <summary>
        /// Step 196 adds the same four nullable columns (Domain, DomainAdmin, AdminPassword,
        /// Pattern) to RvmEntitlement and RvmInstance, and adds DJoinBlob to RvmInstance only.
        /// </summary>
        [SqlUpgradeCommand(196)]
        public static bool Upgrade52_AddOfflineJoinInfoToInstanceAndEntitlement(SqlConnection connection)
        {
            // All nine ALTERs run in one transaction; step 197's view selects these RvmInstance
            // columns, so this step must come first.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                     "ALTER TABLE [RvmEntitlement] ADD [Domain] [nvarchar](500) NULL",
                                     "ALTER TABLE [RvmEntitlement] ADD [DomainAdmin] [nvarchar](500) NULL",
                                     "ALTER TABLE [RvmEntitlement] ADD [AdminPassword] [nvarchar](500) NULL",
                                     "ALTER TABLE [RvmEntitlement] ADD [Pattern] [nvarchar](100) NULL",
                                     "ALTER TABLE [RvmInstance] ADD [Domain] [nvarchar](500) NULL",
                                     "ALTER TABLE [RvmInstance] ADD [DomainAdmin] [nvarchar](500) NULL",
                                     "ALTER TABLE [RvmInstance] ADD [AdminPassword] [nvarchar](500) NULL",
                                     "ALTER TABLE [RvmInstance] ADD [Pattern] [nvarchar](100) NULL",
                                     "ALTER TABLE [RvmInstance] ADD [DJoinBlob] [nvarchar](MAX) NULL",
                                     "COMMIT"
                                 };

            // Returns the outcome of the nine-column batch.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }

        /// <summary>
        /// Step 197 creates the scalar function GetInstanceMode and then RvmInstanceView, which
        /// shows every RvmInstance row with Mode replaced by that function's result.
        /// </summary>
        [SqlUpgradeCommand(197)]
        public static bool Upgrade52_AddRvmInstanceView(SqlConnection connection)
        {
            // The function returns a stored mode of 8 or 16384 unchanged. Otherwise it returns
            // 16384 once ExpirationDate is before the current UTC time, then 16 once
            // CacheExpirationDate is before it, and otherwise the stored mode. For example, a mode
            // of 4 with a past ExpirationDate reads as 16384. A NULL CacheExpirationDate makes its
            // comparison unknown, so the IF is not taken and the stored mode is kept. Each CREATE
            // must start its own batch, so the function and the view are separate strings, and the
            // function comes first because the view calls it.
            var sqlCommand = new[]
                                 {
                                     "BEGIN TRANSACTION",
                                      @"CREATE Function [dbo].[GetInstanceMode](@expirationDate AS datetime,@cacheExpirationDate AS datetime, @mode AS int)
                                                 Returns Int

                                                AS
                                                BEGIN
                                                IF (@mode=8 OR @mode=16384)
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
                                                @"CREATE VIEW [dbo].[RvmInstanceView]
                                            AS
	                                            SELECT  ID, Guid, UserId,
                                                   BytesDownloaded,BytesTotal,Progress,SecondsElapsed,[dbo].[GetInstanceMode] (ExpirationDate,CacheExpirationDate,Mode) As Mode,Retries,LastSync,SourceVmId,Revoked,
                                                   RevokingUser,RevokingTime,LastPolicyUpdateTime,ExpirationDate,ActivationDate,AllowUsb,AllowFileCopyOperations,AllowFileDragDropOperations,CacheExpirationDate,
                                                   RequirePasswordChange,ServerPolling,ServerPollingUnits,CacheLifetime,ServerUrl,ExpirationMsg,ShowWarningMsg,WarningMsgText,WarningMsgTime,
                                                   Version,UploadPolicyId,BaseImageId,PvdId,Domain,DomainAdmin,AdminPassword,Pattern,DjoinBlob
  
	                                            FROM  dbo.RvmInstance",
                                     "COMMIT"
                                 };

            // Returns the outcome of creating the function and view; it depends on the RvmInstance
            // columns from steps 186 and 196.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommand, connection);
        }
    }
}
