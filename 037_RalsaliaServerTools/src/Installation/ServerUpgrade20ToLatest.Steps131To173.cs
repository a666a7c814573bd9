/*
 * Defines upgrade steps 131 to 173 of ServerUpgrade20ToLatest, each a static method tagged with
 * SqlUpgradeCommand and its step number that takes an open SqlConnection and returns a bool. Most
 * steps build a sequence of T-SQL strings, usually with BEGIN TRANSACTION and COMMIT as separate
 * entries around the real statements, and return the result of handing that sequence and the
 * connection to ServerUpgradeUtils.PerformDbCommands. Between them they create tables, add columns
 * and constraints, change a column type, delete configuration rows and redefine the GetCvdHistory
 * function. Several steps depend on tables made by earlier ones (Alarm from 143, GatewayServerNode
 * from 133, SubnetBandwidthLimit from 141), so they only succeed after those steps. Steps that
 * just return DoNotRemoveThisStep() issue no SQL here but keep their numbers taken.
 */
using Ralsalia.Server.Tools.Database;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Ralsalia.Server.Tools.Installation
{
    public partial class ServerUpgrade20ToLatest
    {

        /// <summary>
        /// Moves the USMT switch out of CommonServerConfiguration into a new UsmtStore table: it
        /// creates the table, adds one seed row when the switch was on, then deletes the switch
        /// rows, all between one BEGIN TRANSACTION and COMMIT.
        /// </summary>
        [SqlUpgradeCommand(131)]
        public static bool Upgrade44_CreateUsmtStoreTable(SqlConnection connection)
        {
            // A List is used instead of an array because the seed INSERT is added only in some
            // cases, and the DELETE and COMMIT have to come after it.
            IList<string> sqlCommands = new List<string>
            {
				"BEGIN TRANSACTION",
				@"CREATE TABLE [UsmtStore](
												[ID] [int] IDENTITY(1,1) NOT NULL,
												[Version] [nvarchar](256) NOT NULL,	
												[BinariesVersion] [nvarchar](256) NOT NULL,	
												[Path] [nvarchar](256) NOT NULL,	
												[OsVersions] [nvarchar](256) NULL,
											 CONSTRAINT [PK_UsmtStore] PRIMARY KEY([ID]))"
            };

            // This query runs at once, while the list is still being built, so it reads the
            // configuration before BEGIN TRANSACTION is sent and before the DELETE below removes
            // the rows it counts. The (int) cast matches COUNT(*) returning an int.
            var usmtWasTurnedOn = (int)SqlUtils.ExecuteScalar(
                connection, "SELECT COUNT(*) FROM [CommonServerConfiguration] WHERE [Name] = 'useUsmt' AND [Value] = 'true'");
            // Any matching row turns the seed on; for example, two 'useUsmt' rows with Value
            // 'true' give a count of 2 and still only one INSERT.
            if (usmtWasTurnedOn > 0)
            {
                // string.Format puts the literal "Unknown" into {0}, so the row gets Version
                // 'Unknown', BinariesVersion '1.0', Path 'USMT' and a semicolon-separated
                // OsVersions list, while ID comes from IDENTITY.
                sqlCommands.Add(
                    string.Format(
                        "INSERT INTO [UsmtStore] (Version, BinariesVersion, Path, OsVersions) VALUES ('{0}', '1.0', 'USMT', 'XP;Vista;Vistax64;Win7;Win7x64')",
                        "Unknown"));
            }

            // Added whether or not a row was seeded; only rows whose Value is exactly 'true' are
            // removed, so a 'useUsmt' row with any other value stays in the table.
            sqlCommands.Add("DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'useUsmt' AND [Value] = 'true'");
            // Closes the transaction opened by the first entry, after the CREATE, the optional
            // INSERT and the DELETE.
            sqlCommands.Add("COMMIT");

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Adds a nullable AGN column of up to 1024 characters to both Pvd and Container; because
        /// it is nullable, existing rows get NULL and no default is needed.
        /// </summary>
        [SqlUpgradeCommand(132)]
        public static bool Upgrade44_AddAgnColumn(SqlConnection connection)
        {
            string[] sqlCommands = {
                                       "BEGIN TRANSACTION",
                                       "ALTER TABLE [Pvd] ADD [AGN] [nvarchar](1024) NULL",
                                       "ALTER TABLE [Container] ADD [AGN] [nvarchar](1024) NULL",
                                       "COMMIT"
                                   };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Creates GatewayServerNode with a 36-character Guid that must be unique per row; step 148
        /// later adds the status columns, so this table has to exist first.
        /// </summary>
        [SqlUpgradeCommand(133)]
        public static bool Upgrade44_AddGatewayServerTable(SqlConnection connection)
        {
            // There is no BEGIN TRANSACTION or COMMIT here; the IF NOT EXISTS check on sys.objects
            // with type 'U' (user table) skips the CREATE when the table is already there, so
            // running the step again does not fail on an existing table.
            string[] sqlCommands = {
                                       @"IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[GatewayServerNode]') AND type in (N'U'))
                    BEGIN
                    CREATE TABLE [GatewayServerNode](
                    [ID] [int] IDENTITY(1,1) NOT NULL,
                    [Server] [nvarchar](200) NOT NULL,
                    [Guid] [nvarchar](36) NOT NULL UNIQUE,
                    [ConfigPort] [int] NOT NULL,
                    [Passcode][nvarchar](200) NOT NULL,
                    CONSTRAINT [PK_GatewayServerNode] PRIMARY KEY([ID]))
                    END"
                                   };
            
            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Deletes the stored hwDeviceRegexFilterList setting, whatever its value, and inserts no
        /// replacement row.
        /// </summary>
        [SqlUpgradeCommand(134)]
        public static bool Upgrade44_ResetHwDeviceRegexFilterListConfig(SqlConnection connection)
        {
            string[] sqlCommands = {
                                       "BEGIN TRANSACTION",
                                       "DELETE FROM [CommonServerConfiguration] WHERE [name] = 'hwDeviceRegexFilterList'",
                                       "COMMIT"
                                   };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Adds two failure-tracking columns to WorkQueue inside one transaction.
        /// </summary>
        [SqlUpgradeCommand(135)]
        public static bool Upgrade44_AddFailuresColumns(SqlConnection connection)
        {
            // FirstFailureInSequence is nullable, but FailuresInSequence is NOT NULL, so the named
            // DEFAULT 0 is what lets SQL Server add it to a table that already has rows: each
            // existing row gets 0.
            string[] sqlCommands = {
                                       "BEGIN TRANSACTION",
                                       "ALTER TABLE [WorkQueue] ADD [FirstFailureInSequence] [datetime] NULL",
                                       "ALTER TABLE [WorkQueue] ADD [FailuresInSequence] [int] NOT NULL CONSTRAINT [FailuresInSequenceDefault] DEFAULT 0",
                                       "COMMIT"
                                   };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Adds LastCvdUpdateProtocolVersion to Pvd, and existing rows get 0 from the default; the
        /// default constraint is named LastCvdIntegrityVersionDefault, and that name, not the
        /// column name, is what an ALTER TABLE DROP CONSTRAINT on it must use.
        /// </summary>
        [SqlUpgradeCommand(136)]
        public static bool Upgrade44_AddLastCvdUpdateProtocolVersionColumnToPvd(SqlConnection connection)
        {
            string[] sqlCommands = {
                                       "BEGIN TRANSACTION",
                                       "ALTER TABLE [Pvd] ADD [LastCvdUpdateProtocolVersion] [int] NOT NULL CONSTRAINT [LastCvdIntegrityVersionDefault] DEFAULT 0",
                                       "COMMIT"
                                   };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Adds BlockSize to Volume as a NOT NULL bigint; every volume that exists before this step
        /// gets -1 from BlockSizeDefault.
        /// </summary>
        [SqlUpgradeCommand(137)]
        public static bool Upgrade50_AddVolumeBlockSizeProperty(SqlConnection connection)
        {
            string[] sqlCommands = {
                                       "BEGIN TRANSACTION",
                                       "ALTER TABLE [Volume] ADD [BlockSize] [bigint] NOT NULL CONSTRAINT [BlockSizeDefault] DEFAULT -1",
                                       "COMMIT"
                                   };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 138 issues no SQL against connection; it returns whatever DoNotRemoveThisStep
        /// returns, while number 138 stays taken by this method.
        /// </summary>
        [SqlUpgradeCommand(138)]
        public static bool Upgrade50_CreateReportTemplateTable(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        /// <summary>
        /// Adds a nullable VmdkLocation string of up to 512 characters to BaseImage, so existing
        /// images get NULL.
        /// </summary>
        [SqlUpgradeCommand(139)]
        public static bool Upgrade50poc_AddVmdkLocation(SqlConnection connection)
        {
            string[] sqlCommands = {
                                       "BEGIN TRANSACTION",
                                       "ALTER TABLE [BaseImage] ADD [VmdkLocation] [nvarchar](512) NULL",
                                       "COMMIT"
                                   };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// The column is a NOT NULL bit with default 'false'; SQL Server converts the string
        /// 'false' to bit 0, so every existing Pvd starts with AlarmTriggered = 0. The default
        /// constraint has the same name as the column.
        /// </summary>
        [SqlUpgradeCommand(140)]
        public static bool Upgrade50_AddAlarmTriggeredField(SqlConnection connection)
        {
            string[] sqlCommands = {
                                       "BEGIN TRANSACTION",
                                       "ALTER TABLE [Pvd] ADD [AlarmTriggered] [bit] NOT NULL CONSTRAINT [AlarmTriggered] DEFAULT 'false'",
                                       "COMMIT"
                                   };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Creates SubnetBandwidthLimit with no primary key and every column but ID nullable; step
        /// 159 adds PK_SubnetBandwidthLimit on ID later, so that step depends on this table.
        /// </summary>
        [SqlUpgradeCommand(141)]
        public static bool Upgrade50_AddSubnetBandwidthLimitsTable(SqlConnection connection)
        {
            string[] sqlCommands = {
				"BEGIN TRANSACTION",
				@"CREATE TABLE [SubnetBandwidthLimit](
												[ID] [bigint] IDENTITY(1,1) NOT NULL,
												[SubnetMaskV4] [bigint] NULL,
												[Site] [nvarchar](512) NULL,
												[UploadLimit] [bigint] NULL,
												[DownloadLimit] [bigint] NULL)",
				"COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Adds three nullable columns to Report, a LayerId string, a VolumeId int and a Cookies
        /// string, so existing reports get NULL in each.
        /// </summary>
        [SqlUpgradeCommand(142)]
        public static bool Upgrade50_AddLayerAutoIntegrityFields(SqlConnection connection)
        {
            string[] sqlCommands = {
                                       "BEGIN TRANSACTION",
                                       "ALTER TABLE [Report] ADD [LayerId] [nvarchar](128) NULL",
                                       "ALTER TABLE [Report] ADD [VolumeId] [int] NULL",
                                       "ALTER TABLE [Report] ADD [Cookies] [nvarchar](512) NULL",
                                       "COMMIT"
                                   };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Creates Alarm keyed on a bigint identity. CloseTime is its only nullable column, and
        /// rows without one are left out of the close entries built by GetCvdHistory in step 146.
        /// Steps 144, 146 and 149 all need this table.
        /// </summary>
        [SqlUpgradeCommand(143)]
        public static bool Upgrade50_AddAlarmTable(SqlConnection connection)
        {
            string[] sqlCommands = {
				"BEGIN TRANSACTION",
				@"CREATE TABLE [Alarm](
												[ID] [bigint] IDENTITY(1,1) NOT NULL,
												[PvdId] [bigint] NOT NULL,
												[OpenTime] [datetime] NOT NULL,
												[CloseTime] [datetime],
												[AlarmType] [int] NOT NULL,
												[Obsolete] [bit] NOT NULL,
												[Details] [ntext] NOT NULL,
												CONSTRAINT [PK_Alarm] PRIMARY KEY([ID]))",
				"COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Both new Alarm columns are NOT NULL bigint with default 0, so alarms created before this
        /// step read 0 for Description and CloseReason. Each default constraint has the same name
        /// as its column.
        /// </summary>
        [SqlUpgradeCommand(144)]
        public static bool Upgrade50_AddAlarmTableFields(SqlConnection connection)
        {
            string[] sqlCommands = {
                                       "BEGIN TRANSACTION",
                                       "ALTER TABLE [Alarm] ADD [Description] [bigint] NOT NULL CONSTRAINT [Description] DEFAULT 0",
                                       "ALTER TABLE [Alarm] ADD [CloseReason] [bigint] NOT NULL CONSTRAINT [CloseReason] DEFAULT 0",
                                       "COMMIT"
                                   };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Adds a NOT NULL Version string to ServerNode; existing rows are filled from the named
        /// default so the NOT NULL column can be added to a table that already has rows.
        /// </summary>
        [SqlUpgradeCommand(145)]
        public static bool Upgrade50_AddServerNodeVersionColumn(SqlConnection connection)
        {
            string[] sqlCommands = {
                                       "BEGIN TRANSACTION",
                                       "ALTER TABLE [ServerNode] ADD [Version] [nvarchar](128) NOT NULL CONSTRAINT [Version] DEFAULT ''",
                                       "COMMIT"
                                   };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Redefines GetCvdHistory with ALTER, so the function must already exist, as a list of
        /// history rows for one Pvd newest first, merged from six branches tagged by Type: 0
        /// events, 1 audit events, 2 transaction starts, 3 transaction ends, 4 alarm openings, 5
        /// alarm closings. For transactions, Parameters ends with the base image text; for example
        /// Name 'Base', MajorVersion 5 and MinorVersion 2 give 'Base 5.2', since LTRIM strips STR's
        /// left padding, and no BaseImageId gives ''.
        /// </summary>
        [SqlUpgradeCommand(146)]
        public static bool Upgrade50_AlterGetCvdHistory(SqlConnection connection)
        {
            // Each branch takes TOP 200 and adds a fixed offset to ROW_NUMBER, so Ids from
            // different branches never clash: the third newest audit event gets 1000 + 3 = 1003,
            // and the third newest alarm opening gets 4003. Every branch joins Pvd and keeps only
            // rows whose Reference equals @reference. An event's description adds ', ' and the
            // long code text unless the long code ID is 999. When @includeDebugEvents is 'False',
            // events with Severity 3 are dropped, and when @includeSteadyStateTransactions is
            // 'False', TrnType 5 rows are dropped.
            string[] sqlCommands = {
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
													(SELECT TOP 200 ROW_NUMBER() OVER (ORDER BY Event.LastTime DESC) AS Id, Event.ID as ElementId, 0 as Type, Event.LastTime as Time, ShortEventCodes.Value + (CASE WHEN LongEventCodes.ID = 999 THEN '' ELSE ', ' + LongEventCodes.Value END) as Description, LongDescriptionParams as Parameters
													FROM [dbo].[Event] Event
													LEFT OUTER JOIN [dbo].[ShortEventCodes] ShortEventCodes ON ShortEventCodes.ID = Event.ShortDescription
													LEFT OUTER JOIN [dbo].[LongEventCodes] LongEventCodes ON LongEventCodes.ID = Event.LongDescription
													LEFT OUTER JOIN [dbo].[Pvd] Cvd ON Cvd.Id = Event.CvdId
													WHERE ((@includeDebugEvents = 'False' AND Event.Severity != '3') OR (@includeDebugEvents = 'True')) AND CvdId = @CvdId AND Cvd.Reference = @reference
													UNION
													SELECT TOP 200 1000 + ROW_NUMBER() OVER (ORDER BY AuditEvent.Time DESC) AS Id, AuditEvent.ID as ElementId, 1 as Type, AuditEvent.Time as Time, OperationCodes.Value + ', ' + AuditEvent.Details as Descrtiption, '' as Parameters
													FROM [dbo].[AuditEvent] AuditEvent
													LEFT OUTER JOIN [dbo].[OperationCodes] OperationCodes ON  OperationCodes.ID = AuditEvent.Operation
													LEFT OUTER JOIN [dbo].[Pvd] Cvd ON Cvd.Id = AuditEvent.CvdId
													WHERE CvdId = @CvdId AND Cvd.Reference = @reference
													UNION
													SELECT TOP 200 2000 + ROW_NUMBER() OVER (ORDER BY Transactions.StartTime DESC) AS Id, Transactions.ID as ElementId, 2 as Type, Transactions.StartTime as Time, '' as Description, Transactions.PvdName + ', ' + STR(Transactions.TrnType) + ', ' + STR(Transactions.TrnStatus)  + ', ' + CASE WHEN Transactions.BaseImageId IS NULL THEN '' ELSE (BaseImage.Name + ' ' + LTRIM(STR(BaseImage.MajorVersion)) + '.' + LTRIM(STR(BaseImage.MinorVersion))) END AS Parameters
													FROM [dbo].[DataTransaction] Transactions
													LEFT OUTER JOIN [dbo].[Pvd] Cvd ON Cvd.Id = Transactions.PvdId
													LEFT OUTER JOIN [dbo].[BaseImage] BaseImage ON Transactions.BaseImageId = BaseImage.ID
													WHERE ((@includeSteadyStateTransactions = 'False' AND Transactions.TrnType != '5' /* steady state */) OR (@includeSteadyStateTransactions = 'True')) AND PvdId = @CvdId AND Cvd.Reference = @reference)
													UNION
													SELECT TOP 200 3000 + ROW_NUMBER() OVER (ORDER BY Transactions.EndTime DESC) AS Id, Transactions.ID as ElementId, 3 as Type, Transactions.EndTime as Time, '' as Description, Transactions.PvdName + ', ' + STR(Transactions.TrnType) + ', ' + STR(Transactions.TrnStatus)  + ', ' + CASE WHEN Transactions.BaseImageId IS NULL THEN '' ELSE (BaseImage.Name + ' ' + LTRIM(STR(BaseImage.MajorVersion)) + '.' + LTRIM(STR(BaseImage.MinorVersion))) END AS Parameters
													FROM [dbo].[DataTransaction] Transactions
													LEFT OUTER JOIN [dbo].[Pvd] Cvd ON Cvd.Id = Transactions.PvdId
													LEFT OUTER JOIN [dbo].[BaseImage] BaseImage ON Transactions.BaseImageId = BaseImage.ID
													WHERE ((@includeSteadyStateTransactions = 'False' AND Transactions.TrnType != '5' /* steady state */) OR
													(@includeSteadyStateTransactions = 'True')) AND PvdId = @CvdId AND Cvd.Reference = @reference AND EndTime IS NOT NULL
													UNION
													SELECT TOP 200 4000 + ROW_NUMBER() OVER (ORDER BY Alarm.OpenTime DESC) AS Id, Alarm.ID as ElementId, 4 as Type, Alarm.OpenTime as Time, '' as Description, STR(Alarm.AlarmType) as Parameters
													FROM [dbo].[Alarm] Alarm
													LEFT OUTER JOIN [dbo].[Pvd] Cvd ON Cvd.Id = Alarm.PvdId
													WHERE Alarm.PvdId = @CvdId AND Cvd.Reference = @reference
													UNION
													SELECT TOP 200 5000 + ROW_NUMBER() OVER (ORDER BY Alarm.CloseTime DESC) AS Id, Alarm.ID as ElementId, 5 as Type, Alarm.CloseTime as Time, '' as Description, STR(Alarm.AlarmType) as Parameters
													FROM [dbo].[Alarm] Alarm
													LEFT OUTER JOIN [dbo].[Pvd] Cvd ON Cvd.Id = Alarm.PvdId
													WHERE Alarm.PvdId = @CvdId AND Cvd.Reference = @reference AND Alarm.CloseTime IS NOT NULL
													ORDER BY Time DESC
													RETURN;
											END",
				"COMMIT"
                                   };

            // The end and close branches above skip rows whose EndTime or CloseTime is NULL, so an
            // unfinished transaction or alarm shows up only once, as its start or opening.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Changes ServerNode.Up to INT; existing bit values convert to 0 or 1, after which the
        /// column can hold other integers too.
        /// </summary>
        [SqlUpgradeCommand(147)]
        public static bool Upgrade50_ChangeServerStatusColumn(SqlConnection connection)
        {
            string[] sqlCommands = {
                                       "BEGIN TRANSACTION",
                                       "ALTER TABLE [ServerNode] ALTER COLUMN [Up] INT",
                                       "COMMIT"
                                   };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Adds sixteen status columns to GatewayServerNode, created in step 133, in one ALTER
        /// TABLE; none is NOT NULL, so existing gateway rows get NULL in each.
        /// </summary>
        [SqlUpgradeCommand(148)]
        public static bool Upgrade50_AddGatewayServerStatusColumn(SqlConnection connection)
        {
            string[] sqlCommands = {
                                       "BEGIN TRANSACTION",
                                       "ALTER TABLE [GatewayServerNode] ADD Time datetime, UpTime bigint, MirageServer nvarchar(200), Port int, Connections int, MaxConnections int, Up bit, Cpu int, UsedMemory bigint, TotalRam bigint, CertificateSubjectName nvarchar(256), CertificateIssuerName nvarchar(256), Ldaps bit, LdapServer nvarchar(200), LdapUser nvarchar(200), TokenTime bigint",
                                       "COMMIT"
                                   };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Adds two nullable bigint columns, subTransactionId and cvdOperationProgress, to Alarm
        /// from step 143; existing alarms get NULL.
        /// </summary>
        [SqlUpgradeCommand(149)]
        public static bool Upgrade50_AlarmSubTransactionProgress(SqlConnection connection)
        {
            string[] sqlCommands = {
				"BEGIN TRANSACTION",
				@"ALTER TABLE [Alarm] ADD [subTransactionId] [bigint] NULL",
				@"ALTER TABLE [Alarm] ADD [cvdOperationProgress] [bigint] NULL",
				"COMMIT"
			};

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Adds the bit IsExternal to Container with no default and no NOT NULL, so containers that
        /// existed before this step read NULL, not 0.
        /// </summary>
        [SqlUpgradeCommand(150)]
        public static bool Upgrade51_Container_AddExternalFiled(SqlConnection connection)
        {
            string[] sqlCommands = {
				"BEGIN TRANSACTION",
				@"ALTER TABLE [Container] ADD [IsExternal] [bit]",
				"COMMIT"
			};

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Steps 151 to 157 each issue no SQL here and return whatever DoNotRemoveThisStep returns,
        /// so numbers 151 to 157 stay taken between steps 150 and 158.
        /// </summary>
        [SqlUpgradeCommand(151)]
        public static bool Upgrade51_IgalRemovedStep1(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(152)]
        public static bool Upgrade51_IgalRemovedStep2(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(153)]
        public static bool Upgrade51_IgalRemovedStep3(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(154)]
        public static bool Upgrade51_IgalRemovedStep4(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(155)]
        public static bool Upgrade51_IgalRemovedStep5(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(156)]
        public static bool Upgrade51_IgalRemovedStep6(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(157)]
        public static bool Upgrade51_IgalRemovedStep7(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        /// <summary>
        /// Creates SubnetBandwidthAllocation keyed on its own identity ID; RuleId and ServerId are
        /// required but have no foreign key constraint, so the database does not check them against
        /// other tables. All usage and allocation figures are nullable.
        /// </summary>
        [SqlUpgradeCommand(158)]
        public static bool Upgrade51_AddSubnetBandwidthAllocationTable(SqlConnection connection)
        {
            string[] sqlCommands = {
				"BEGIN TRANSACTION",
				@"CREATE TABLE [SubnetBandwidthAllocation](
											[ID] [bigint] IDENTITY(1,1) NOT NULL,
												[RuleId] [bigint] NOT NULL,
												[ServerId] [int] NOT NULL,
												[LastAverageUsage] [bigint] NULL,
												[CurrentLogicDemand] [bigint] NULL,
												[CurrentAllocation] [bigint] NULL,
												[CurrentDemand] [bigint] NULL,
											CONSTRAINT [PK_SubnetBandwidthAllocation] PRIMARY KEY([ID]))",
				"COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Finishes SubnetBandwidthLimit from step 141 by adding PK_SubnetBandwidthLimit on ID; the
        /// ALTER would fail on duplicate IDs, and since ID was declared IDENTITY NOT NULL it holds
        /// no NULLs.
        /// </summary>
        [SqlUpgradeCommand(159)]
        public static bool Upgrade51_AddSubnetBandwidthLimitTable(SqlConnection connection)
        {
            string[] sqlCommands = {
				"BEGIN TRANSACTION",
				@"ALTER TABLE [SubnetBandwidthLimit] ADD CONSTRAINT [PK_SubnetBandwidthLimit] PRIMARY KEY([ID])",
				"COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Steps 160 to 172 each issue no SQL here and return whatever DoNotRemoveThisStep returns,
        /// so the next step that runs SQL after 159 is 173.
        /// </summary>
        [SqlUpgradeCommand(160)]
        public static bool Upgrade51_AddQuartzCalendarTable(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(161)]
        public static bool Upgrade51_AddQuartzCronTriggerTable(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(162)]
        public static bool Upgrade51_AddQuartzFiredTriggersTable(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(163)]
        public static bool Upgrade51_AddQuartzPausedTriggerGRPSTable(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(164)]
        public static bool Upgrade51_AddQuartzSchedulerStateTable(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(165)]
        public static bool Upgrade51_AddQuartzLocksTable(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(166)]
        public static bool Upgrade51_AddQuartzJobDetailsTable(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(167)]
        public static bool Upgrade51_AddQuartzSimpleTriggersTable(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(168)]
        public static bool Upgrade51_AddQuartzSimpropTriggersTable(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(169)]
        public static bool Upgrade51_AddQuartzBlobTriggersTable(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(170)]
        public static bool Upgrade51_AddQuartzTriggersTable(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(171)]
        public static bool Upgrade51_AddQuartzTableConstrains(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(172)]
        public static bool Upgrade51_CreateQuartzTableIndex(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        /// <summary>
        /// Creates WebReportContainer. Its columns fall into the groups split by blank lines in the
        /// SQL: identity, naming and ownership; the duration (DurationType, dates, number and
        /// interval); the run schedule (RunType, SchedulerUnit, SchedulerInterval); and
        /// CollectionId with NotifyList. Only Type, Name, Created, LastModified and DurationType
        /// are required.
        /// </summary>
        [SqlUpgradeCommand(173)]
        public static bool Upgrade51_AddWebReportContainerTable(SqlConnection connection)
        {
            string[] sqlCommands = {
                "BEGIN TRANSACTION",
				@"CREATE TABLE [WebReportContainer](
											[ID] [bigint] IDENTITY(1,1) NOT NULL,
                    [Type] [int] NOT NULL, 
                    [Name] [nvarchar] (250) NOT NULL,
                    [Created] [datetime] NOT NULL,
                    [Status] [int]  NULL, 
                    [CreatedBy] [nvarchar] (250) NULL,
                    [Details] [nvarchar] (max) NULL,
                    [Scope] [int] NULL, 
                    [LastModified] [datetime] NOT NULL,
                    
                    [DurationType] [int] NOT NULL, 
                    [StartDate] [datetime] NULL,
                    [EndDate] [datetime] NULL,
                    [DurationNumber] [int] NULL,
                    [Interval] [int] NULL,
                    [IntervalUnit] [int] NULL,

                    [RunType] [int] NULL,
                    [SchedulerUnit] [int] NULL, 
                    [SchedulerInterval] [int] NULL,
                    
                    [CollectionId] [bigint]  NULL,
                    [NotifyList] [nvarchar] (max) NULL,
                     CONSTRAINT [PK_WebReportContainer] PRIMARY KEY([ID]))",
                "COMMIT"
                                   };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }
    }
}
