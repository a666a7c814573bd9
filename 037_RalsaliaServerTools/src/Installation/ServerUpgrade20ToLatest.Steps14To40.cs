/*
 * Migration steps 14 through 40 for the server database; each is a static method tagged with
 * SqlUpgradeCommand and its step number, takes an open SqlConnection and returns a bool for
 * success. Most steps build an array of T-SQL strings bracketed by BEGIN TRANSACTION and COMMIT
 * and hand it to ServerUpgradeUtils.PerformDbCommands. Steps 15 and 30 first read rows through a
 * SqlDataAdapter and derive their work from them, and steps 26 and 27 run no SQL. Some steps rely
 * on earlier ones: 36 writes the ImmediateAction column added by 25, 33 drops the Pvd_User table
 * created by 19, and 31 moves Container.Characteristics into the new ContainerObjects table.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Linq;
using Ralsalia.Server.Tools.Database;
using Ralsalia.Server.Common.Management;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.BackRunner;

namespace Ralsalia.Server.Tools.Installation
{
    public partial class ServerUpgrade20ToLatest
    {
        /// <summary>
        /// Step 14 adds LayerType to BaseImage and rebuilds the BaseImageWithCvdCount view to
        /// expose it. Because the column is NOT NULL with DEFAULT 0, SQL Server fills 0 into every
        /// existing row, so the view never shows NULL there.
        /// </summary>
        [SqlUpgradeCommand(14)]
        static public bool Upgrade20_AddLayerType(SqlConnection connection)
        {          
            // The view unions four arms: Pvds whose actual or pending base image is this row, and
            // Pvds whose actual or pending layer is this row. COUNT skips NULLs and AVG ignores
            // them, so for an image with one actual Pvd at compliance 80 and nothing pending, the
            // arms give one row with ActualPvdId and Compliance 80 plus rows of NULLs, and the
            // group yields CvdsCount 1, PendingCvdsCount 0 and Compliance 80. LayerType has to
            // appear in every arm and in GROUP BY, since it is selected without an aggregate.
            string[] sqlCommands = new string[] 
            {
                //Add a LayerType column to each base image
                "BEGIN TRANSACTION",                              
                "ALTER TABLE [BaseImage] ADD LayerType int NOT NULL DEFAULT 0",   
                
                // we have to add the layer type column to the view
                    @"ALTER VIEW [dbo].[BaseImageWithCvdCount]
AS
	SELECT
		RES.ID, RES.BIID, RES.MajorVersion, RES.MinorVersion, RES.Name, RES.Path, RES.Description, RES.FileCount, RES.ByteCount, RES.CaptureDate, 
		RES.MachineName, RES.BiDriveLetters, RES.OSVersion, RES.Vendor,  RES.Laptop, RES.Obsolete, RES.LayerType, COUNT(ActualPvdId) AS CvdsCount, 
		COUNT(PendingPvdId) AS PendingCvdsCount, (CASE WHEN AVG(Compliance) IS NULL THEN 0 ELSE AVG(Compliance) END) AS Compliance
		FROM
		((SELECT	dbo.BaseImage.ID AS ID, dbo.BaseImage.BIID, dbo.BaseImage.MajorVersion, dbo.BaseImage.MinorVersion, dbo.BaseImage.Name, 
					dbo.BaseImage.Path, dbo.BaseImage.Description, dbo.BaseImage.FileCount, dbo.BaseImage.ByteCount, dbo.BaseImage.CaptureDate, 
					dbo.BaseImage.MachineName, dbo.BaseImage.BiDriveLetters,  dbo.BaseImage.OSVersion,  dbo.BaseImage.Vendor,  dbo.BaseImage.Laptop, 
					dbo.BaseImage.Obsolete, dbo.BaseImage.LayerType, ActualPvd.ID AS ActualPvdId, NULL AS PendingPvdId, ActualPvd.Compliance AS Compliance
					FROM	dbo.BaseImage LEFT OUTER JOIN dbo.Pvd AS ActualPvd ON ActualPvd.ActualBaseImageId = dbo.BaseImage.ID
					WHERE	(dbo.BaseImage.Obsolete = 'false'))
					UNION
		(SELECT     dbo.BaseImage.ID, dbo.BaseImage.BIID, dbo.BaseImage.MajorVersion, dbo.BaseImage.MinorVersion, dbo.BaseImage.Name, 
					dbo.BaseImage.Path, dbo.BaseImage.Description, dbo.BaseImage.FileCount, dbo.BaseImage.ByteCount, dbo.BaseImage.CaptureDate, 
					dbo.BaseImage.MachineName, dbo.BaseImage.BiDriveLetters, dbo.BaseImage.OSVersion, dbo.BaseImage.Vendor,  dbo.BaseImage.Laptop, 
					dbo.BaseImage.Obsolete, dbo.BaseImage.LayerType, NULL AS ActualPvdId, PendingPvd.ID AS PendingPvdId, NULL AS Compliance
					FROM	dbo.BaseImage LEFT OUTER JOIN dbo.Pvd AS PendingPvd ON PendingPvd.PendingBaseImageId = dbo.BaseImage.ID
					WHERE   (dbo.BaseImage.Obsolete = 'false'))
					UNION
		(SELECT	dbo.BaseImage.ID AS ID, dbo.BaseImage.BIID, dbo.BaseImage.MajorVersion, dbo.BaseImage.MinorVersion, dbo.BaseImage.Name, 
					dbo.BaseImage.Path, dbo.BaseImage.Description, dbo.BaseImage.FileCount, dbo.BaseImage.ByteCount, dbo.BaseImage.CaptureDate, 
					dbo.BaseImage.MachineName, dbo.BaseImage.BiDriveLetters,  dbo.BaseImage.OSVersion,  dbo.BaseImage.Vendor,  dbo.BaseImage.Laptop, 
					dbo.BaseImage.Obsolete, dbo.BaseImage.LayerType, ActualPvd.ID AS ActualPvdId, NULL AS PendingPvdId, ActualPvd.Compliance AS Compliance
					FROM	dbo.BaseImage LEFT OUTER JOIN dbo.Pvd AS ActualPvd ON ActualPvd.ActualLayerId = dbo.BaseImage.ID
					WHERE	(dbo.BaseImage.Obsolete = 'false'))
					UNION
		(SELECT     dbo.BaseImage.ID, dbo.BaseImage.BIID, dbo.BaseImage.MajorVersion, dbo.BaseImage.MinorVersion, dbo.BaseImage.Name, 
					dbo.BaseImage.Path, dbo.BaseImage.Description, dbo.BaseImage.FileCount, dbo.BaseImage.ByteCount, dbo.BaseImage.CaptureDate, 
					dbo.BaseImage.MachineName, dbo.BaseImage.BiDriveLetters, dbo.BaseImage.OSVersion, dbo.BaseImage.Vendor,  dbo.BaseImage.Laptop, 
					dbo.BaseImage.Obsolete, dbo.BaseImage.LayerType, NULL AS ActualPvdId, PendingPvd.ID AS PendingPvdId, NULL AS Compliance
					FROM	dbo.BaseImage LEFT OUTER JOIN dbo.Pvd AS PendingPvd ON PendingPvd.PendingLayerId = dbo.BaseImage.ID
					WHERE   (dbo.BaseImage.Obsolete = 'false'))) RES
		GROUP BY RES.ID, RES.BIID, RES.MajorVersion, RES.MinorVersion, RES.Name, RES.Path, RES.Description, RES.FileCount, RES.ByteCount, RES.CaptureDate, 
				RES.MachineName, RES.BiDriveLetters, RES.OSVersion,  RES.Vendor,  RES.Laptop, RES.Obsolete, RES.LayerType
",
                "COMMIT" 
            };

            // The transaction strings are sent as elements of the same list, so the ALTER TABLE
            // and ALTER VIEW stand or fall together.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 15 rewrites the serialized state of every AssignDeviceTask row in WorkQueue: it
        /// reads each Task XML, parses it with ParseState, serializes the result again and writes
        /// the new text back over the old.
        /// </summary>
        [SqlUpgradeCommand(15)]
        static public bool Upgrade20_RebaseState(SqlConnection connection)
        {
            // fetching current state manually
            string selectCommand = string.Format("SELECT Task FROM WorkQueue WHERE Type = {0}", (int)WorkTasks.AssignDeviceTask);
            // Collected before any update so the read completes before the rewrite commands are
            // built.
            List<string> xmls = new List<string>();
            using (SqlDataAdapter da = new SqlDataAdapter())
            {
                da.SelectCommand = SqlUtils.CreateSqlCommand(connection, selectCommand);
                // Only the first table of the DataSet is read, as the query has a single SELECT.
                DataSet ds = SqlUtils.ExecuteDataSetQuery(da, false);
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    // A NULL Task converts through ToString to an empty string, which is then
                    // passed to ParseState like any other text.
                    xmls.Add(row["Task"].ToString());
                }
            }

            // converting current state
            var oldToNewXmlMap = new Dictionary<string, string>();
            // If two rows hold the same Task text, they share one entry, and the single UPDATE
            // below rewrites both rows.
            foreach (string xml in xmls)
            {
                // Parsing and re-serializing is what changes the text; XmlSerializeObjectToString
                // produces the current XML shape of SerializableState.
                AssignDeviceWorkTask.SerializableState state = ParseState(xml);
                string newXml = XmlUtils.XmlSerializeObjectToString(state);
                oldToNewXmlMap[xml] = newXml;
            }

            // updating database
            List<string> sqlCommands = new List<string>();
            // All updates share one transaction, so a failure part way leaves no row half
            // converted. With no matching rows the list holds only BEGIN TRANSACTION and COMMIT.
            sqlCommands.Add("BEGIN TRANSACTION");            
            foreach (string oldState in oldToNewXmlMap.Keys)
            {
                // Single quotes are doubled so the XML can sit inside a T-SQL string literal, for
                // example a'b becomes a''b. If serialization returned null, the Task is set to an
                // empty string.
                sqlCommands.Add(
                    string.Format("UPDATE WorkQueue SET Task = '{0}' WHERE Task LIKE '{1}'",
                                    (oldToNewXmlMap[oldState] ?? string.Empty).Replace("'", "''"),
                                    oldState.Replace("'", "''")
                                ));
            }
            sqlCommands.Add("COMMIT");

            // The list form of the command set is passed the same way as the arrays used by the
            // other steps.
            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 16 widens AuditEvent.details and TaskInfo.entity to nvarchar(max). ALTER COLUMN
        /// restates nullability, because leaving it out would let SQL Server change details from
        /// NOT NULL to nullable.
        /// </summary>
        [SqlUpgradeCommand(16)]
        static public bool Upgrade20_ColumnSizes(SqlConnection connection)
        { 

            string[] sqlCommands = new string[] 
            {             
                "BEGIN TRANSACTION",
                "ALTER TABLE [AuditEvent] alter column details nvarchar (max) NOT NULL",                   
                "ALTER TABLE [TaskInfo] alter column entity nvarchar (max) NULL",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 17 creates Profile, with an identity key, and the Profile_Folder link table, whose
        /// two foreign keys point at Profile and at the existing Folder table, so Folder must
        /// already exist when this runs.
        /// </summary>
        [SqlUpgradeCommand(17)]
        static public bool Upgrade20_AddProfileTable(SqlConnection connection)
        { 
            string[] sqlCommands = new string[] 
            {             
                "BEGIN TRANSACTION",
                @"CREATE TABLE [Profile](
												[ID] [int] IDENTITY(1,1) NOT NULL,
												[Name] [nvarchar](100) NOT NULL,
												[Description] [nvarchar] (250),
												[Filter] [nvarchar](max),
											 CONSTRAINT [PK_Profile] PRIMARY KEY([ID]))
                                              CREATE TABLE [Profile_Folder](
												[profile_id] [int] NOT NULL,
												[folder_id] [int] NOT NULL)
												
												ALTER TABLE [Profile_Folder] ADD CONSTRAINT [FK_Profile_Folder_Profile] FOREIGN KEY([profile_id]) REFERENCES [Profile] ([ID])
												ALTER TABLE [Profile_Folder] ADD CONSTRAINT [FK_Profile_Folder_Folder] FOREIGN KEY([folder_id]) REFERENCES [Folder] ([ID])
                                            ",
                                  
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 18 indexes both columns of each of three link tables, so lookups starting from
        /// either side of a link can use an index instead of scanning.
        /// </summary>
        [SqlUpgradeCommand(18)]
        static public bool Upgrade20_AddIndices(SqlConnection connection)
        { 
            string[] sqlCommands = new string[] 
            {             
                "BEGIN TRANSACTION",
                @"CREATE NONCLUSTERED INDEX [IX_Container_AdGroup_AdGroupId] ON [dbo].[Container_AdGroup] ([adGroup_id] ASC)",
                @"CREATE NONCLUSTERED INDEX [IX_Container_AdGroup_ContainerId] ON [dbo].[Container_AdGroup] ([container_id] ASC)",
                @"CREATE NONCLUSTERED INDEX [IX_Collection_Cvd_CvdId] ON [dbo].[Collection_Cvd] ([cvd_id] ASC)",
                @"CREATE NONCLUSTERED INDEX [IX_Collection_Cvd_CollectionId] ON [dbo].[Collection_Cvd] ([collection_id] ASC)",
                @"CREATE NONCLUSTERED INDEX [IX_Folder_Driver_DriverId] ON [dbo].[Folder_Driver] ([driver_id] ASC)",
                @"CREATE NONCLUSTERED INDEX [IX_Folder_Driver_FolderId] ON [dbo].[Folder_Driver] ([folder_id] ASC)",               
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 19 creates Pvd_User keyed for lookup by PvdId; step 33 drops this table and
        /// replaces it with UserProfile.
        /// </summary>
        [SqlUpgradeCommand(19)]
        static public bool Upgrade20_AddPvdUsers(SqlConnection connection)
        { 
            string[] sqlCommands = new string[] 
            {             
                "BEGIN TRANSACTION",
                @"CREATE TABLE [Pvd_User](
												[PvdId] [bigint] NOT NULL,
												[Sid] [nvarchar](100) NOT NULL,
												[ProfileLocation] [nvarchar](MAX) NOT NULL)",
                @"CREATE NONCLUSTERED INDEX [IX_Pvd_User_PvdId] ON [dbo].[Pvd_User] ([PvdId] ASC)",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 20 adds two nullable varbinary(max) columns to Policy; existing policies get NULL
        /// in both.
        /// </summary>
        [SqlUpgradeCommand(20)]
        static public bool Upgrade20_PolicyImage(SqlConnection connection)
        {
            string[] sqlCommands = new string[] 
            {
                "BEGIN TRANSACTION",     
                @"ALTER TABLE [Policy] ADD [Image] [varbinary] (MAX) NULL",      
                @"ALTER TABLE [Policy] ADD [MergedImage] [varbinary] (MAX) NULL",
                "COMMIT"    
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 21 adds nullable CommentDate and CommentName to Pvd, leaving existing rows NULL.
        /// </summary>
        [SqlUpgradeCommand(21)]
        static public bool Upgrade20_CommentDate(SqlConnection connection)
        {
            string[] sqlCommands = new string[] 
            {
                "BEGIN TRANSACTION",                              
                @"ALTER TABLE [Pvd] ADD [CommentDate] [datetime] NULL",                                                                   
                @"ALTER TABLE [Pvd] ADD [CommentName] [nvarchar](150) NULL",
                "COMMIT"    
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        [SqlUpgradeCommand(22)]
        static public bool Upgrade20_PolicyStore(SqlConnection connection)
        {
            // The ImageStore key constraint is named PK_PolicyStore, and any later statement that
            // refers to the constraint must use that name as it stands.
            string[] sqlCommands = new string[] 
            {
                "BEGIN TRANSACTION",             
                @"CREATE TABLE [ImageStore](
												[ID] [int] IDENTITY(1,1) NOT NULL,
												[Type] [smallint] NOT NULL,
												[Image] [varbinary] (MAX) NULL,
												CONSTRAINT [PK_PolicyStore] PRIMARY KEY([ID]))",      
                "COMMIT"    
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 23 adds a nullable Image column to BiRules; existing rows hold NULL until written.
        /// </summary>
        [SqlUpgradeCommand(23)]
        static public bool Upgrade20_BiRulesImage(SqlConnection connection)
        {
            string[] sqlCommands = new string[] 
            {
                "BEGIN TRANSACTION",     
                @"ALTER TABLE [BiRules] ADD [Image] [varbinary] (MAX) NULL",                                                                         
                "COMMIT"    
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 24 creates LicenseStore with an identity key and a nullable image blob; the table
        /// starts empty.
        /// </summary>
        [SqlUpgradeCommand(24)]
        static public bool Upgrade20_LicenseImage(SqlConnection connection)
        {
            string[] sqlCommands = new string[] 
            {
                "BEGIN TRANSACTION",             
                @"CREATE TABLE [LicenseStore](
												[ID] [int] IDENTITY(1,1) NOT NULL,
												[Image] [varbinary] (MAX) NULL,
												CONSTRAINT [PK_LicenseStore] PRIMARY KEY([ID]))",      
                "COMMIT"    
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 25 adds ImmediateAction to WorkQueue with default 0, so every queued item already
        /// present gets 0; step 36 later sets it to 1 for selected task types.
        /// </summary>
        [SqlUpgradeCommand(25)]
        static public bool Upgrade20_AddWorkQueueAction(SqlConnection connection)
        {
            string[] sqlCommands = new string[] 
            {          
                "BEGIN TRANSACTION",           
                @"ALTER TABLE [WorkQueue] ADD [ImmediateAction] [smallint] NOT NULL DEFAULT 0",      
                "COMMIT"    
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        [SqlUpgradeCommand(26)]
        static public bool Upgrade20_CopyLicenseFileToDatabase(SqlConnection connection)
        {
            // The step runs no SQL and ignores the connection; its result is whatever
            // DoNotRemoveThisStep returns, while step number 26 stays taken.
            return DoNotRemoveThisStep();
        }

        [SqlUpgradeCommand(27)]
        static public bool Upgrade20_CopyPoliciesToDatabase(SqlConnection connection)
        {
            // Same as step 26: no SQL runs, the connection is unused, and step number 27 stays
            // taken.
            return DoNotRemoveThisStep();
        }
        /// <summary>
        /// Step 28 adds a nullable WorkQueueId to TaskInfo; no foreign key is declared, so the
        /// database does not check that the value matches a WorkQueue row.
        /// </summary>
        [SqlUpgradeCommand(28)]
        static public bool Upgrade20_AddTaskInfoConnection(SqlConnection connection)
        {
            string[] sqlCommands = new string[] 
            {          
                "BEGIN TRANSACTION",           
                @"ALTER TABLE [TaskInfo] ADD [WorkQueueId] [bigint] NULL",      
                "COMMIT"    
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }
        /// <summary>
        /// Step 29 adds six nullable nvarchar(100) columns to Container; existing containers get
        /// NULL in each.
        /// </summary>
        [SqlUpgradeCommand(29)]
        static public bool Upgrade20_AddContainerCharacteristicColums(SqlConnection connection)
        {
            string[] sqlCommands = new string[] 
            {  
                
                "BEGIN TRANSACTION", 
                @"ALTER TABLE [Container] ADD [IdentifyingNumber] [nvarchar](100) NULL",
                @"ALTER TABLE [Container] ADD [BiosManufacturer] [nvarchar](100) NULL",
                @"ALTER TABLE [Container] ADD [BiosVersion] [nvarchar](100) NULL",
                @"ALTER TABLE [Container] ADD [BiosCaption] [nvarchar](100) NULL",
                @"ALTER TABLE [Container] ADD [BiosDescription] [nvarchar](100) NULL",
                @"ALTER TABLE [Container] ADD [BiosName] [nvarchar](100) NULL", 
                "COMMIT"    
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 30 makes sure every Pvd has a clone task: it loads the Pvd ids that already have
        /// one, then calls CreateCloneBiTask for each Pvd that does not.
        /// </summary>
        [SqlUpgradeCommand(30)]
        static public bool Upgrade20_BiRedundancyIntegrity(SqlConnection connection)
        {
            // Starts true and is ANDed with each creation result, so one failure makes the step
            // return false while the loop still goes on to the remaining Pvds.
            bool isSuccess = true;

            // Read once before the loop; Contains on it then compares against the numeric Id of
            // each parsed PvdId.
            IList<long> cloneBiTasks = GetCloneBiForCvdTaskIds(connection);

            var query = string.Format("SELECT ID FROM Pvd");
            using (SqlDataAdapter da = new SqlDataAdapter())
            {
                da.SelectCommand = SqlUtils.CreateSqlCommand(connection, query);

                DataSet ds = SqlUtils.ExecuteDataSetQuery(da, false);

                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    // The ID column is turned to text and parsed into a PvdId, whose Id is what
                    // the task list holds.
                    PvdId pvdId = PvdId.Parse(row["ID"].ToString());
                    Console.WriteLine("Found CVD Id: " + pvdId);
                    // A Pvd that already has a task is skipped, so running the step again creates
                    // no duplicate for it.
                    if (!cloneBiTasks.Contains(pvdId.Id))
                    {
                        isSuccess &= CreateCloneBiTask(pvdId, connection);
                    }
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// Step 31 moves each container's Characteristics into a new ContainerObjects row and links
        /// the container to it through ContainerObjectsId, then drops the old column.
        /// </summary>
        [SqlUpgradeCommand(31)]
        static public bool Upgrade20_CreateContainerObjectsTable(SqlConnection connection)
        {
            // The cursor runs in its own command string, after the one that adds
            // ContainerObjectsId, because SQL Server checks column names of existing tables when
            // it compiles a batch. Inside the loop, OUTPUT inserted.ID captures the new key in
            // @InsertedRows; the delete afterwards empties it, since with two rows the scalar
            // subquery in the UPDATE would fail on the next container. Characteristics is dropped
            // only after every container has been copied.
            string[] sqlCommands = new string[] 
            {          
                "BEGIN TRANSACTION", 
                @"CREATE TABLE [ContainerObjects](
													[ID] [bigint] IDENTITY(1,1) NOT NULL,
													[DriversInfo] [nvarchar](MAX) NULL,
                                                    [Characteristics] [nvarchar](MAX) NULL,
												CONSTRAINT [PK_ContainerObjects] PRIMARY KEY([ID]))

											ALTER TABLE [Container] ADD [ContainerObjectsId] [bigint] NULL
											ALTER TABLE [Container] ADD CONSTRAINT [FK_Container_ContainerObjects] FOREIGN KEY([ContainerObjectsId]) REFERENCES [ContainerObjects] ([ID])",
                                            
                                            @"
                                            DECLARE @ContainerID BIGINT
                                            DECLARE @ContainerCharacteristics nvarchar(max)
                                            DECLARE @InsertedRows TABLE (Id BIGINT)
                                            DECLARE @getContainer CURSOR

                                            SET @getContainer = CURSOR FOR
                                            SELECT ID, Characteristics FROM Container OPEN @getContainer
                                            FETCH NEXT FROM @getContainer INTO @ContainerID , @ContainerCharacteristics WHILE @@FETCH_STATUS = 0 
                                            BEGIN

                                            INSERT into ContainerObjects (Characteristics)
                                            output inserted.ID into @InsertedRows values (@ContainerCharacteristics)
                                            UPDATE Container set ContainerObjectsId = (select ID from @InsertedRows) where ID = @ContainerID
                                            delete from @InsertedRows
                                            FETCH NEXT FROM @getContainer INTO @ContainerID, @ContainerCharacteristics

                                            END

                                            CLOSE @getContainer
                                            DEALLOCATE @getContainer

                                            ALTER table container drop column Characteristics",
                                    
                "COMMIT"    
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 32 adds the bind and SSL settings to ServerNode; existing nodes get BindPort 8000
        /// and UseSslTransport 0 from the defaults, and the old DiskUsagePrecentage column is
        /// dropped under its existing spelling.
        /// </summary>
        [SqlUpgradeCommand(32)]
        static public bool Upgrade20_AlterServerNodeTableToContainSslParams(SqlConnection connection)
        {
            string[] sqlCommands = new string[] 
            {          
                "BEGIN TRANSACTION", 
                @"ALTER TABLE [ServerNode] ADD [BindAddress] [nvarchar](128) NULL
											ALTER TABLE [ServerNode] ADD [BindPort] [int] NOT NULL DEFAULT 8000
											ALTER TABLE [ServerNode] ADD [UseSslTransport] [bit] NOT NULL DEFAULT 0
											ALTER TABLE [ServerNode] ADD [CertificateSubjectName] [nvarchar](256) NULL
											ALTER TABLE [ServerNode] ADD [CertificateIssuerName] [nvarchar](256) NULL
											ALTER TABLE [ServerNode] DROP Column DiskUsagePrecentage",
                                    
                "COMMIT"    
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 33 drops Pvd_User, discarding its rows, and creates UserProfile with an identity
        /// key plus UserName and ProfileInfo in place of ProfileLocation. The three indexes let
        /// lookups start from PvdId, Sid or UserName.
        /// </summary>
        [SqlUpgradeCommand(33)]
        static public bool Upgrade20_FixPvdUsers(SqlConnection connection)
        {
            string[] sqlCommands = new string[] 
            {          
                "BEGIN TRANSACTION", 
                @"DROP TABLE [Pvd_User]",
                @"CREATE TABLE [UserProfile](
												[ID] [int] IDENTITY(1,1) NOT NULL,
												[PvdId] [bigint] NOT NULL,
												[Sid] [nvarchar](100) NOT NULL,
												[UserName] [nvarchar](256) NOT NULL,
												[ProfileInfo] [nvarchar](MAX) NOT NULL)",
                @"CREATE NONCLUSTERED INDEX [IX_UserProfile_PvdId] ON [dbo].[UserProfile] ([PvdId] ASC)",
                @"CREATE NONCLUSTERED INDEX [IX_UserProfile_Sid] ON [dbo].[UserProfile] ([Sid] ASC)",
                @"CREATE NONCLUSTERED INDEX [IX_UserProfile_UserName] ON [dbo].[UserProfile] ([UserName] ASC)",
                "COMMIT"    
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 34 adds Driver.Enabled with default 1, so every driver already stored comes out
        /// enabled.
        /// </summary>
        [SqlUpgradeCommand(34)]
        static public bool Upgrade20_DriverEnabled(SqlConnection connection)
        { 
            string[] sqlCommands = new string[] 
            {          
                "BEGIN TRANSACTION",
                "ALTER TABLE [Driver] ADD [Enabled] [bit] NOT NULL DEFAULT 1",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 35 adds a nullable SysreportToken to Container; existing containers hold NULL.
        /// </summary>
        [SqlUpgradeCommand(35)]
        static public bool Upgrade20_AddContainerSysreportToken(SqlConnection connection)
        {
            string[] sqlCommands = new string[] 
            {          
                "BEGIN TRANSACTION",
                "ALTER TABLE [Container] ADD [SysreportToken] [bigint] NULL",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 36 marks queued work of five task types with ImmediateAction 1, using the column
        /// from step 25.
        /// </summary>
        [SqlUpgradeCommand(36)]
        static public bool Upgrade20_CancelTasks(SqlConnection connection)
        {
            // The format yields UPDATE [WorkQueue] set [ImmediateAction]= 1 where Type in (70, 80,
            // 90, 100, 110); rows of any other type keep their current value.
            string[] sqlCommands = new string[] 
            {          
                "BEGIN TRANSACTION",
                string.Format("UPDATE [WorkQueue] set [ImmediateAction]= {0} where Type in ({1}, {2}, {3}, {4}, {5})",
                                1,
                                70,
                                80,
                                90,
                                100,
                                110
                             ),
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 37 grants the WebAccessForCvds permission to the role named Administrator.
        /// </summary>
        [SqlUpgradeCommand(37)]
        static public bool Upgrade20_WebAccessPermissions(SqlConnection connection)
        {
            // TOP 1 picks a single matching role; if none exists @adminId stays NULL and nothing
            // is inserted, and the step still commits. The table names carry an explicit database
            // name, so they resolve in that catalog and not the connection's current one.
            string[] sqlCommands = new string[] 
            {          
                "BEGIN TRANSACTION",
                @"DECLARE @adminId int;
                        SELECT TOP 1 @adminId = [ID] FROM  [MirageDB].[dbo].[Role] WHERE [Name] = 'Administrator'
                            IF @adminId IS NOT NULL 
                            BEGIN 
                            INSERT INTO [MirageDB].[dbo].[Permission] (Name, RoleId) VALUES ('WebAccessForCvds',  @adminId )
                            END
                        ",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 38 adds Pvd.BlockWebAccess with default 0, so existing Pvds start with the flag
        /// cleared.
        /// </summary>
        [SqlUpgradeCommand(38)]
        static public bool Upgrade20_Pvd_AddAllowWebAccess(SqlConnection connection)
        {
            string[] sqlCommands = new string[] 
            {          
                "BEGIN TRANSACTION",
                @"ALTER TABLE [Pvd] ADD [BlockWebAccess] [bit] NOT NULL DEFAULT 0",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 39 deletes 19 named rows from CommonServerConfiguration; a name with no row simply
        /// deletes nothing, so the step does not fail on it.
        /// </summary>
        [SqlUpgradeCommand(39)]
        static public bool Upgrade20_CleanResettableConfigs(SqlConnection connection)
        {
            string[] sqlCommands = new string[] 
            {          
                "BEGIN TRANSACTION",
                @"DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'addressManagementServer'",
                @"DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'dbServer'",
                @"DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'dbServerCatalog'",
                @"DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'diffFileEnabled'",
                @"DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'diffFileExcludeList'",
                @"DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'diffFileIncludeList'",
                @"DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'diskSpaceReporterCheckPeriod'",
                @"DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'messageQueuePollingInterval'",
                @"DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'minDiffFileSize'",
                @"DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'moveElementExecutionInterval'",
                @"DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'moveElementSleepInterval'",
                @"DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'ReadDiskSpaceIntervalsSeconds'",
                @"DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'remoteStorageNotAvailableMaxErrorPeriod'",
                @"DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'remoteStorageNotAvailableMinErrorPeriod'",
                @"DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'RemoteStorageNotAvailableRetryPeriod'",
                @"DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'serverDir'",
                @"DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'serverStatsRefreshInterval'",
                @"DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'workQueuePollingInterval'",
                @"DELETE FROM [CommonServerConfiguration] WHERE [Name] = 'workQueueStartDelay'",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }

        /// <summary>
        /// Step 40 rewrites the serialized Filter text of every Collection with two plain string
        /// replacements, run in order inside one transaction.
        /// </summary>
        [SqlUpgradeCommand(40)]
        static public bool Upgrade20_UpgradeCollections(SqlConnection connection)
        {
            // The first replacement swaps the namespace text in each filter. The second turns each
            // <d5p1:short>10</d5p1:short> into that element followed by
            // <d5p1:short>11</d5p1:short>, so a filter listing 10 then lists 10 and 11; filters
            // without that element are unchanged.
            string[] sqlCommands = new string[] 
            {          
                "BEGIN TRANSACTION",
                @"UPDATE [Collection]   SET [Filter] = REPLACE([Filter],'Ralsalia.Management.Common','Ralsalia.Common.Filter')",
                @"UPDATE [Collection]   SET [Filter] = REPLACE([Filter],'<d5p1:short>10</d5p1:short>','<d5p1:short>10</d5p1:short><d5p1:short>11</d5p1:short>')",
                "COMMIT"
            };

            return ServerUpgradeUtils.PerformDbCommands(sqlCommands, connection);
        }
    }
}
