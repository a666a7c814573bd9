/*
 * Database upgrade steps 87 through 109 live here, each a static method tagged with
 * SqlUpgradeCommand and its step number, taking an open SqlConnection and reporting success as a
 * bool. Most steps build a list of T-SQL statements bracketed by BEGIN TRANSACTION and COMMIT,
 * hand it to ServerUpgradeUtils.PerformDbCommands and return its result. Some steps first query
 * the same connection, for default constraint names or configuration values, to decide which
 * statements go into the list. Step 100 delegates to UpgradeMoveCvdTaskToVersion42 instead. Steps
 * 106 to 108 return DoNotRemoveThisStep, and step 109 reruns step 104 in full.
 */
using System;
using System.Xml.XPath;
using System.Collections.Generic;

using NHibernate.Cfg;
using NHibernate.Mapping;

using Ralsalia;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server;
using Ralsalia.Server.Admin;
using Ralsalia.Server.Tools.Database;
using Ralsalia.Management.Common;


using System.Data.SqlClient;
using Ralsalia.Server.Common.Utils;
using System.Security.Principal;
using System.Collections;
using Ralsalia.Server.Common;
using Ralsalia.Common.Resources;



namespace Ralsalia.Server.Tools.Installation
{
    public partial class ServerUpgrade20ToLatest
    {
        #region Server Upgrade Steps

        /// <summary>
        /// This step converts the UploadCommit to contain a serialized data object since the new model cannot support
        /// the old one.
        /// </summary>
        [SqlUpgradeCommand(87)]
        public static bool Upgrade37_ConvertUploadCommit(SqlConnection connection)
        {
            // Constraint names are read before any statement runs. SQL Server will not drop a
            // column while a default constraint is bound to it, so these names are dropped ahead
            // of the column drops below.
            IList<string> defaultConstraints = GetDefaultConstraints(connection, "UploadCommit");

            IList<string> sqlCommands = new List<string>();

            sqlCommands.Add("BEGIN TRANSACTION");

            // Pvd rows are detached from pending commits first, so no Pvd is left holding the id
            // of an UploadCommit row deleted by the next statement.
            sqlCommands.Add("UPDATE [Pvd] SET [PendingCommitId] = NULL WHERE [PendingCommitId] IS NOT NULL");

            // Existing commits are discarded rather than converted, so the table is empty before
            // its columns change.
            sqlCommands.Add("DELETE FROM [UploadCommit]");

            foreach (var constraint in defaultConstraints)
            {
                // Every name in the list is dropped, whichever column it belongs to, since the
                // loop does not filter them.
                sqlCommands.Add("ALTER TABLE [UploadCommit] DROP CONSTRAINT " + constraint);
            }

            // These nine columns hold the field-by-field commit layout that the single
            // SerializedData column replaces; their rows were already deleted above.
            sqlCommands.Add("ALTER TABLE [UploadCommit] DROP COLUMN ActualBaseImageId");
            sqlCommands.Add("ALTER TABLE [UploadCommit] DROP COLUMN ActualBaseImageVersionMajor");
            sqlCommands.Add("ALTER TABLE [UploadCommit] DROP COLUMN ActualBaseImageVersionMinor");
            sqlCommands.Add("ALTER TABLE [UploadCommit] DROP COLUMN ActualLayerId");
            sqlCommands.Add("ALTER TABLE [UploadCommit] DROP COLUMN ActualLayerVersionMajor");
            sqlCommands.Add("ALTER TABLE [UploadCommit] DROP COLUMN ActualLayerVersionMinor");
            sqlCommands.Add("ALTER TABLE [UploadCommit] DROP COLUMN BiChanged");
            sqlCommands.Add("ALTER TABLE [UploadCommit] DROP COLUMN ActualDriversTime");
            sqlCommands.Add("ALTER TABLE [UploadCommit] DROP COLUMN CommitTime");

            // Adding a NOT NULL column with no default succeeds only because the DELETE above left
            // the table empty; SQL Server rejects this on a table that still has rows.
            sqlCommands.Add("ALTER TABLE [UploadCommit] ADD SerializedData [ntext] NOT NULL");

            sqlCommands.Add("COMMIT");

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Add some fields to the PVD table
        /// </summary>
        [SqlUpgradeCommand(88)]
        public static bool Upgrade37_AddArchiveCvdData(SqlConnection connection)
        {
            // All five columns are nullable, so existing Pvd rows get NULL and no default
            // constraint is created.
            string[] sqlCommands = new string[]
            {
                "BEGIN TRANSACTION",
                "ALTER TABLE [Pvd] ADD AssignDate [datetime] NULL",
                "ALTER TABLE [Pvd] ADD ArchiveDate [datetime] NULL",
                "ALTER TABLE [Pvd] ADD LastUser [nvarchar](256) NULL",
                "ALTER TABLE [Pvd] ADD GUID [nvarchar](1024) NULL",
                "ALTER TABLE [Pvd] ADD BIOS [nvarchar](1024) NULL",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Add the TaskID field to the Audit Event table
        /// </summary>
        [SqlUpgradeCommand(89)]
        public static bool Upgrade38_AddAuditEventTask(SqlConnection connection)
        {
            // Nullable, so existing audit events keep TaskId NULL.
            string[] sqlCommands = new string[]
            {
                "BEGIN TRANSACTION",
                "ALTER TABLE [AuditEvent] ADD TaskId [int] NULL",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Adds the EnforceTimestamp to the PVD table.
        /// </summary>
        [SqlUpgradeCommand(90)]
        public static bool Upgrade38_EnforceTimestamp(SqlConnection connection)
        {
            // Only Pvd rows with a pending base image get a timestamp, set to the UTC time the
            // step runs; every other row stays NULL. The UPDATE is a separate command from the
            // ALTER that adds the column.
            string[] sqlCommands = new string[]
            {
                "BEGIN TRANSACTION",
                "ALTER TABLE [Pvd] ADD EnforceTimestamp [datetime] NULL",
                "UPDATE [Pvd] SET [EnforceTimestamp] = GETUTCDATE() WHERE [PendingBaseImageId] IS NOT NULL",                
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Adds additional transaction info for the Compare&Sync feature
        /// </summary>
        [SqlUpgradeCommand(91)]
        public static bool Upgrade38_AdditionalTransactionInfo(SqlConnection connection)
        {
            // TransferStartTime is nullable, while TransferDuration is NOT NULL with DEFAULT 0,
            // which fills 0 into every existing DataTransaction row.
            string[] sqlCommands = new string[]
            {
                "BEGIN TRANSACTION",
                "ALTER TABLE [SubTransaction] ADD TransferStartTime [datetime] NULL",
                "ALTER TABLE [DataTransaction] ADD TransferDuration [bigint] NOT NULL DEFAULT 0",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Widens BaseImage.Description to NVARCHAR(MAX) in place, keeping the existing text.
        /// </summary>
        [SqlUpgradeCommand(92)]
        public static bool Upgrade38_RemoveBaseImageDescriptionSizeLimit(SqlConnection connection)
        {
            string[] sqlCommands = new string[]
            {
                "BEGIN TRANSACTION",
                "ALTER TABLE [BaseImage] ALTER COLUMN [Description] NVARCHAR(MAX)",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Replaces the body of GetCvdHistory with ALTER, so the function must already exist. It
        /// unions four sources for one Pvd: events (Type 0), audit events (Type 1), transaction
        /// starts (Type 2) and ended transactions (Type 3), each capped at TOP 200. Each Id is
        /// ROW_NUMBER plus an offset of 0, 1000, 2000 or 3000. With at most 200 rows per source,
        /// Ids from different sources never collide; for example, the third most recent audit event
        /// gets Id 1003.
        /// </summary>
        [SqlUpgradeCommand(93)]
        public static bool Upgrade38_AlterGetCvdHistory(SqlConnection connection)
        {
            // The bit @includeSteadyStateTransactions is compared with the strings 'False' and
            // 'True', which SQL Server converts to 0 and 1. With 0, transactions of TrnType 5 are
            // left out; with 1, all types are returned. A row is kept only when the joined Pvd's
            // Reference equals @reference.
            string getCvdHistory = "ALTER FUNCTION [dbo].[GetCvdHistory](@CvdId as bigint, @reference as bit, @includeSteadyStateTransactions as bit)\r\n\t\t\t\t\t\t\t\t\t\t\tRETURNS @CvdHistory Table (\r\n\t\t\t\t\t\t\t\t\t\t\t\tId [bigint],\r\n\t\t\t\t\t\t\t\t\t\t\t\tElementId [bigint],\r\n\t\t\t\t\t\t\t\t\t\t\t\tType [tinyint],\r\n\t\t\t\t\t\t\t\t\t\t\t\tTime [datetime],\r\n\t\t\t\t\t\t\t\t\t\t\t\tDescription [nvarchar](MAX),\r\n\t\t\t\t\t\t\t\t\t\t\t\tParameters [nvarchar](MAX)\r\n\t\t\t\t\t\t\t\t\t\t\t)\r\n\t\t\t\t\t\t\t\t\t\t\tAS\r\n\t\t\t\t\t\t\t\t\t\t\tBEGIN\r\n\r\n\t\t\t\t\t\t\t\t\t\t\tINSERT INTO @CvdHistory(Id, ElementId, Type, Time, Description, Parameters)\r\n\t\t\t\t\t\t\t\t\t\t\t\t\t(SELECT TOP 200 ROW_NUMBER() OVER (ORDER BY Event.LastTime DESC) AS Id, Event.ID as ElementId, 0 as Type, Event.LastTime as Time, ShortEventCodes.Value + (CASE WHEN LongEventCodes.ID = 999 THEN '' ELSE ', ' + LongEventCodes.Value END) as Description, LongDescriptionParams as Parameters\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tFROM [MirageDB].[dbo].[Event] Event\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN [MirageDB].[dbo].[ShortEventCodes] ShortEventCodes ON ShortEventCodes.ID = Event.ShortDescription\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN [MirageDB].[dbo].[LongEventCodes] LongEventCodes ON LongEventCodes.ID = Event.LongDescription\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN [MirageDB].[dbo].[Pvd] Cvd ON Cvd.Id = Event.CvdId\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tWHERE CvdId = @CvdId AND Cvd.Reference = @reference\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tUNION\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tSELECT TOP 200 1000 + ROW_NUMBER() OVER (ORDER BY AuditEvent.Time DESC) AS Id, AuditEvent.ID as ElementId, 1 as Type, AuditEvent.Time as Time, OperationCodes.Value + ', ' + AuditEvent.Details as Descrtiption, '' as Parameters\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tFROM [MirageDB].[dbo].[AuditEvent] AuditEvent\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN [MirageDB].[dbo].[OperationCodes] OperationCodes ON  OperationCodes.ID = AuditEvent.Operation\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN [MirageDB].[dbo].[Pvd] Cvd ON Cvd.Id = AuditEvent.CvdId\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tWHERE CvdId = @CvdId AND Cvd.Reference = @reference\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tUNION\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tSELECT TOP 200 2000 + ROW_NUMBER() OVER (ORDER BY Transactions.StartTime DESC) AS Id, Transactions.ID as ElementId, 2 as Type, Transactions.StartTime as Time, '' as Description, Transactions.PvdName + ', ' + STR(Transactions.TrnType) + ', ' + STR(Transactions.TrnStatus)  + ', ' + CASE WHEN Transactions.BaseImageId IS NULL THEN '' ELSE (BaseImage.Name + ' ' + LTRIM(STR(BaseImage.MajorVersion)) + '.' + LTRIM(STR(BaseImage.MinorVersion))) END AS Parameters\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tFROM [MirageDB].[dbo].[DataTransaction] Transactions\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN [MirageDB].[dbo].[Pvd] Cvd ON Cvd.Id = Transactions.PvdId\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN [MirageDB].[dbo].[BaseImage] BaseImage ON Transactions.BaseImageId = BaseImage.ID\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tWHERE ((@includeSteadyStateTransactions = 'False' AND Transactions.TrnType != '5' /* steady state */) OR (@includeSteadyStateTransactions = 'True')) AND PvdId = @CvdId AND Cvd.Reference = @reference)\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tUNION\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tSELECT TOP 200 3000 + ROW_NUMBER() OVER (ORDER BY Transactions.EndTime DESC) AS Id, Transactions.ID as ElementId, 3 as Type, Transactions.EndTime as Time, '' as Description, Transactions.PvdName + ', ' + STR(Transactions.TrnType) + ', ' + STR(Transactions.TrnStatus)  + ', ' + CASE WHEN Transactions.BaseImageId IS NULL THEN '' ELSE (BaseImage.Name + ' ' + LTRIM(STR(BaseImage.MajorVersion)) + '.' + LTRIM(STR(BaseImage.MinorVersion))) END AS Parameters\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tFROM [MirageDB].[dbo].[DataTransaction] Transactions\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN [MirageDB].[dbo].[Pvd] Cvd ON Cvd.Id = Transactions.PvdId\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tLEFT OUTER JOIN [MirageDB].[dbo].[BaseImage] BaseImage ON Transactions.BaseImageId = BaseImage.ID\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tWHERE ((@includeSteadyStateTransactions = 'False' AND Transactions.TrnType != '5' /* steady state */) OR\r\n\t\t\t\t\t\t\t\t\t\t\t\t\t(@includeSteadyStateTransactions = 'True')) AND PvdId = @CvdId AND Cvd.Reference = @reference AND EndTime IS NOT NULL\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tORDER BY Time DESC\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tRETURN;\r\n\t\t\t\t\t\t\t\t\t\t\tEND";
            // The ALTER FUNCTION text goes in as its own command between BEGIN TRANSACTION and
            // COMMIT, since it must be the only statement in its batch.
            string[] sqlCommands = new string[]
            {
                "BEGIN TRANSACTION",
                getCvdHistory,
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Creates BaseImageUpgradeCode with an identity key and a non-unique index on UpgradeCode.
        /// Lookups by code are indexed, and the same code may appear on several rows.
        /// </summary>
        [SqlUpgradeCommand(94)]
        public static bool Upgrade40_AddBaseImageUpgradeCodeTable(SqlConnection connection)
        {
            string[] sqlCommands = new string[]
            {
                @"BEGIN TRANSACTION", 
                "CREATE TABLE [BaseImageUpgradeCode](\r\n\t\t\t\t\t\t\t\t\t\t\t\t[ID] [bigint] IDENTITY(1,1) NOT NULL,\r\n\t\t\t\t\t\t\t\t\t\t\t\t[BaseImageId] [int] NOT NULL,\r\n\t\t\t\t\t\t\t\t\t\t\t\t[UpgradeCode] [nvarchar](256) NOT NULL\r\n\t\t\t\t\t\t\t\t\t\t\tCONSTRAINT [PK_BaseImageUpgradeCode] PRIMARY KEY([ID]))",
                @"CREATE NONCLUSTERED INDEX [IX_BaseImageUpgradeCode_UpgradeCode] ON [dbo].[BaseImageUpgradeCode] ([UpgradeCode] ASC)",
                @"COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// NOT NULL DEFAULT 0 gives every existing LicenseStore row Type 0 and creates a default
        /// constraint on the column.
        /// </summary>
        [SqlUpgradeCommand(95)]
        public static bool Upgrade40_AddLicenseStoreType(SqlConnection connection)
        {
            string[] sqlCommands = new string[]
            {
                "BEGIN TRANSACTION",
                "ALTER TABLE [LicenseStore] ADD [Type] [smallint] NOT NULL DEFAULT 0",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Every WorkQueue row of the capture-app-layer task type gets ImmediateAction set to
        /// Cancel; no rows are deleted.
        /// </summary>
        [SqlUpgradeCommand(96)]
        public static bool Upgrade40_CancelCaptureAppLayerBetaTasks(SqlConnection connection)
        {
            // The enum values are cast to int and formatted into the SQL when the step runs. The
            // numbers written are therefore whatever WorkQueueEntityAction.Cancel and
            // WorkTasks.CaptureAppLayerTask hold in the build performing the upgrade.
            string[] sqlCommands = new string[]
            {
                "BEGIN TRANSACTION",
                string.Format("UPDATE [WorkQueue] SET [ImmediateAction] = {0} WHERE [Type] = {1}", (int)WorkQueueEntityAction.Cancel, (int)WorkTasks.CaptureAppLayerTask),
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Widens Report.Details to NVARCHAR(MAX), keeping existing values.
        /// </summary>
        [SqlUpgradeCommand(97)]
        public static bool Upgrade40_RemoveDetailsDescriptionSizeLimit(SqlConnection connection)
        {
            string[] sqlCommands = new string[]
            {
                "BEGIN TRANSACTION",
                "ALTER TABLE [Report] ALTER COLUMN [Details] NVARCHAR(MAX)",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Adds six counters, each NOT NULL DEFAULT 0, so existing volumes start at 0 and each
        /// column gets its own default constraint. This matters to step 103, which must drop
        /// default constraints before it can remove StatSisEntries.
        /// </summary>
        [SqlUpgradeCommand(98)]
        public static bool Upgrade42_AddVolumeStat1(SqlConnection connection)
        {
            string[] sqlCommands = new string[]
            {
                "BEGIN TRANSACTION",
                "ALTER TABLE [Volume] ADD [StatVirtualPointers] [bigint] NOT NULL DEFAULT 0",
                "ALTER TABLE [Volume] ADD [StatSisPointers] [bigint] NOT NULL DEFAULT 0",
                "ALTER TABLE [Volume] ADD [StatSisEntries] [bigint] NOT NULL DEFAULT 0",
                "ALTER TABLE [Volume] ADD [StatDiffFiles] [bigint] NOT NULL DEFAULT 0",
                "ALTER TABLE [Volume] ADD [StatSmallFiles] [bigint] NOT NULL DEFAULT 0",
                "ALTER TABLE [Volume] ADD [StatMetaSisEntries] [bigint] NOT NULL DEFAULT 0",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        [SqlUpgradeCommand(99)]
        public static bool Upgrade42_ResetUserMessage(SqlConnection connection)
        {
            // The list is built in C# before anything is sent, so the two SELECTs below run before
            // the BEGIN TRANSACTION entry executes.
            IList<string> sqlCommands = new List<string>();

            sqlCommands.Add("BEGIN TRANSACTION");

            // A stored message is deleted only when it is not DBNull and equals the built-in
            // default after RealToConfigString conversion; any other text is left as it is. If
            // neither message matches, only BEGIN TRANSACTION and COMMIT are sent.
            object message = SqlUtils.ExecuteScalar(connection, "SELECT [Value] FROM [CommonServerConfiguration] WHERE [Name] = 'cvdAutoCreationMessage'");
            if (!(message is System.DBNull) &&
                StringUtils.Equals((string)message, StringUtils.RealToConfigString(UserMessages.DefaultCvdAutoCreationMessage)))
            {
                sqlCommands.Add("DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'cvdAutoCreationMessage'");
            }

            // The same check is made for the web access activation message, independently of the
            // first result.
            message = SqlUtils.ExecuteScalar(connection, "SELECT [Value] FROM [CommonServerConfiguration] WHERE [Name] = 'webAccessActivationMessage'");
            if (!(message is System.DBNull) &&
                StringUtils.Equals((string)message, StringUtils.RealToConfigString(UserMessages.DefaultWebAccessActivationMessage)))
            {
                sqlCommands.Add("DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'webAccessActivationMessage'");
            }

            sqlCommands.Add("COMMIT");

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Unlike the SQL-list steps, this one runs C# logic. Any exception is written through
        /// ServerUpgradeUtils.WriteLine and turned into false, so a failure is returned as a result
        /// rather than thrown to the caller.
        /// </summary>
        [SqlUpgradeCommand(100)]
        public static bool Upgrade42_AdjustMoveCvdTasks(SqlConnection connection)
        {
            try
            {
                UpgradeMoveCvdTaskToVersion42(connection);
            }
            catch (Exception e)
            {
                ServerUpgradeUtils.WriteLine("Unhandled exception updating DB: {0}", e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates IopsStat with an identity primary key; ServerId and VolumeId are plain int
        /// columns with no foreign key declared here.
        /// </summary>
        [SqlUpgradeCommand(101)]
        public static bool Upgrade42_AddIopsStat(SqlConnection connection)
        {
            string[] sqlCommands = new string[]
            {
                "BEGIN TRANSACTION",
                "CREATE TABLE [IopsStat](\r\n\t\t\t\t\t\t\t\t\t\t\t\t[ID] [int] IDENTITY(1,1) NOT NULL,\r\n\t\t\t\t\t\t\t\t\t\t\t\t[ServerId] [int] NOT NULL,\r\n\t\t\t\t\t\t\t\t\t\t\t\t[VolumeId] [int] NOT NULL,\r\n\t\t\t\t\t\t\t\t\t\t\t\t[Type] [tinyint] NOT NULL, \r\n\t\t\t\t\t\t\t\t\t\t\t\t[Value] [bigint] NOT NULL,\r\n\t\t\t\t\t\t\t\t\t\t\t\t[Period] [smallint] NOT NULL,\r\n\t\t\t\t\t\t\t\t\t\t\t\t[EndTime] [datetime] NOT NULL,\r\n\t\t\t\t\t\t\t\t\t\t\t CONSTRAINT [PK_IopsStat] PRIMARY KEY([ID]))",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        [SqlUpgradeCommand(102)]
        public static bool Upgrade42_AddServerIdToSubTransaction(SqlConnection connection)
        {
            // The column is NOT NULL, so existing SubTransaction rows receive the default
            // int.MaxValue (2147483647), which is concatenated into the SQL text.
            string[] sqlCommands = new string[]
            {
                "BEGIN TRANSACTION",
                "ALTER TABLE [SubTransaction] ADD [ServerID] [int] NOT NULL DEFAULT " + int.MaxValue,
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        [SqlUpgradeCommand(103)]
        public static bool Upgrade42_AddVolumeStat2(SqlConnection connection)
        {
            // Constraint names for Volume are read first, because SQL Server will not drop
            // StatSisEntries while the DEFAULT 0 constraint added in step 98 is bound to it.
            IList<string> defaultConstraints = GetDefaultConstraints(connection, "Volume");

            IList<string> sqlCommands = new List<string>();

            sqlCommands.Add("BEGIN TRANSACTION");

            // Every returned name is dropped, not only the one on StatSisEntries, so other Volume
            // columns may lose their defaults here; the two columns added below get fresh DEFAULT
            // 0 constraints.
            foreach (var constraint in defaultConstraints)
            {
                sqlCommands.Add("ALTER TABLE [Volume] DROP CONSTRAINT " + constraint);
            }

            sqlCommands.Add("ALTER TABLE [Volume] DROP Column StatSisEntries");

            sqlCommands.Add("ALTER TABLE [Volume] ADD [StatGen1Entries] [bigint] NOT NULL DEFAULT 0");
            sqlCommands.Add("ALTER TABLE [Volume] ADD [StatGen2Entries] [bigint] NOT NULL DEFAULT 0");

            sqlCommands.Add("COMMIT");

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Creates four table-valued functions that report disconnect statistics per subnet. Each
        /// is dropped first if OBJECT_ID finds a table-valued function ('TF') of that name, so the
        /// step can run again on a database that already has them, which step 109 relies on. Every
        /// CREATE FUNCTION is its own command because it must be alone in its batch.
        /// </summary>
        [SqlUpgradeCommand(104)]
        public static bool Upgrade42_AddGetDisconnectInfo(SqlConnection connection)
        {
            IList<string> sqlCommands = new List<string>();

            sqlCommands.Add("BEGIN TRANSACTION");

            // NumDisconnects counts sub-transactions per subnet, taking each container's
            // priority-1 SubnetInfo row. A sub-transaction counts when it ended in the last
            // @lastHours hours with TrnStatus 13 and another sub-transaction of the same
            // transaction started within @disconnectInterval minutes after it. With
            // @disconnectInterval = 5, one ending at 10:00 counts if the next starts at 10:03, but
            // not if it starts at 10:07.
            sqlCommands.Add(@"
					IF OBJECT_ID (N'NumDisconnects', N'TF') IS NOT NULL
						DROP FUNCTION [dbo].[NumDisconnects]
				");

            // The function is used in the "GetDisconnectInfo" function.
            sqlCommands.Add(@"
					CREATE FUNCTION [dbo].[NumDisconnects](@lastHours AS INT, @disconnectInterval AS INT)
					RETURNS @NumDisconnects TABLE (
						Subnet BIGINT,
						NumDisconnects BIGINT
					)
					AS
						BEGIN

						INSERT INTO @NumDisconnects(Subnet, NumDisconnects)
						SELECT si.SubnetMaskV4 AS Subnet, Count(1) AS NumDisconnects 
						FROM [dbo].[SubTransaction] AS STrn
						JOIN [dbo].[DataTransaction] AS DTrn ON DTrn.ID = STrn.TransactionId
						JOIN [dbo].[Container] AS c ON c.PvdId = DTrn.PvdId
						JOIN [dbo].[SubnetInfo] AS si ON si.ContainerId = c.ID
						WHERE STrn.ID IN
						(
							SELECT s1.ID
							FROM [dbo].[SubTransaction] AS s1 CROSS APPLY(
								SELECT TOP 1 ID AS fID
								FROM [dbo].[SubTransaction] as s2
								WHERE s2.StartTime < DateAdd(minute, @disconnectInterval, s1.EndTime)
								AND s2.StartTime > s1.EndTime
								AND s1.TransactionId = s2.TransactionId) as s3
							WHERE s1.EndTime > DateAdd(hour, -@lastHours, GetUtcDate())
							AND s1.TrnType NOT IN (8, 10) --Internal and BR
							AND s1.TrnStatus = 13 --Network Error
						)
						AND si.Priority = 1
						GROUP BY si.SubnetMaskV4
						RETURN;
					END	
				");

            // NumDevices counts containers per subnet from priority-1 SubnetInfo rows, with no
            // time window.
            sqlCommands.Add(@"
					IF OBJECT_ID (N'NumDevices', N'TF') IS NOT NULL
					DROP FUNCTION [dbo].[NumDevices]
				");

            // The function is used in the "GetDisconnectInfo" function.
            sqlCommands.Add(@"
					CREATE FUNCTION [dbo].[NumDevices]()
					RETURNS @NumDevices TABLE (
						Subnet BIGINT,
						NumDevices BIGINT
					)
					AS
						BEGIN

						INSERT INTO @NumDevices(Subnet, NumDevices)
						SELECT SubnetMaskV4 AS Subnet, Count(ContainerId) AS NumDevices
						FROM[SubnetInfo]
						WHERE Priority = 1
						GROUP BY SubnetMaskV4
	
						RETURN;
					END
				");

            // AvgConnectionTime counts sub-transactions per subnet and sums their durations in
            // milliseconds. Each duration is cast to BIGINT before summing so a large total does
            // not overflow INT. The division is left to GetDisconnectInfo.
            sqlCommands.Add(@"
					IF OBJECT_ID (N'AvgConnectionTime', N'TF') IS NOT NULL
						DROP FUNCTION [dbo].[AvgConnectionTime]
				");

            // The function is used in the "GetDisconnectInfo" function.
            sqlCommands.Add(@"
					CREATE FUNCTION [dbo].[AvgConnectionTime](@lastHours AS INT)
					RETURNS @AvgConnectionTime TABLE (
						Subnet BIGINT,
						NumSubTransactions BIGINT,
						SumConnectionTime BIGINT
					)
					AS
						BEGIN

						INSERT INTO @AvgConnectionTime(Subnet, NumSubTransactions, SumConnectionTime)
						SELECT si.SubnetMaskV4 AS Subnet, Count(1) AS NumSubTransactions, 
							Sum(Cast(DateDiff(millisecond, STrn.StartTime, STrn.EndTime) AS BIGINT)) AS SumConnectionTime 
						FROM [dbo].[SubTransaction] AS STrn
						JOIN [dbo].[DataTransaction] AS DTrn ON DTrn.ID = STrn.TransactionId
						JOIN [dbo].[Container] AS c ON c.PvdId = DTrn.PvdId
						JOIN [dbo].[SubnetInfo] AS si ON si.ContainerId = c.ID
						WHERE STrn.EndTime > DateAdd(hour, -@lastHours, GetUtcDate())
							AND STrn.TrnType NOT IN (8, 10) --Internal and BR
							AND si.Priority = 1
						GROUP BY si.SubnetMaskV4
						RETURN;
					END
				");

            // GetDisconnectInfo is created after the three helper functions it calls by name.
            sqlCommands.Add(@"
					IF OBJECT_ID (N'GetDisconnectInfo', N'TF') IS NOT NULL
						DROP FUNCTION [dbo].[GetDisconnectInfo]
				");

            // Inner joins keep only subnets present in all three helpers, so a subnet with no
            // counted disconnect is missing from the result. Casting to DOUBLE PRECISION avoids
            // integer division: 6 disconnects over 4 devices gives 1.5, not 1.
            sqlCommands.Add(@"
					CREATE FUNCTION [dbo].[GetDisconnectInfo](@lastHours AS INT, @disconnectInterval AS INT)
					RETURNS @DisconnectInfo TABLE (
						Subnet BIGINT,
						AvgDisconnects DOUBLE PRECISION,
						NumDevices BIGINT,
						AvgConnectionTime DOUBLE PRECISION
					)
					AS
					BEGIN

					INSERT INTO @DisconnectInfo(Subnet, AvgDisconnects, NumDevices, AvgConnectionTime)
	
						SELECT nd.Subnet AS Subnet, nd.NumDisconnects / Cast(nDevices.NumDevices AS DOUBLE PRECISION) AS AvgDisconnects,
							nDevices.NumDevices AS NumDevices, act.SumConnectionTime / Cast(act.NumSubTransactions AS DOUBLE PRECISION) AS AvgConnectionTime
						FROM NumDisconnects(@lastHours, @disconnectInterval) AS nd
						JOIN NumDevices() AS nDevices ON nd.Subnet = nDevices.Subnet
						JOIN AvgConnectionTime(@lastHours) AS act ON act.Subnet = nd.Subnet
						RETURN;
					END
				");

            sqlCommands.Add("COMMIT");

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        [SqlUpgradeCommand(105)]
        public static bool Upgrade42_ResetDoNotUploadConfig(SqlConnection connection)
        {
            // Removes the doNotFailUploadRules setting; if no such row exists, the DELETE affects
            // no rows.
            string[] sqlCommands = new string[]
            {
                "BEGIN TRANSACTION",
                "DELETE FROM [CommonServerConfiguration] WHERE [name] = 'doNotFailUploadRules'",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Performs no schema change itself and only returns DoNotRemoveThisStep's result; steps
        /// 107 and 108 do the same.
        /// </summary>
        [SqlUpgradeCommand(106)]
        public static bool Upgrade42_UpdateShortDisconnectsFunctionTake1(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(107)]
        public static bool Upgrade42_UpdateShortDisconnectsFunctionTake2(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(108)]
        public static bool Upgrade42_UpdateShortDisconnectsFunctionTake3(SqlConnection connection)
        {
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(109)]
        public static bool Upgrade42_UpdateShortDisconnectsFunctionTake4(SqlConnection connection)
        {
            // Reruns step 104 unchanged. Its guarded DROP statements let the four functions be
            // recreated even though they already exist, so any edit to
            // Upgrade42_AddGetDisconnectInfo changes what both steps create.
            return Upgrade42_AddGetDisconnectInfo(connection);
        } 


        #endregion
    }
}
