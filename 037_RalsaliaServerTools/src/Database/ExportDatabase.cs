/*
 * Dumps rows of a SQL Server database as text, table by table, either for a command line or for a
 * caller that supplies its own writer. Main and ExportDbToCsvDirectly both go through
 * ProcessExportRequest. It parses arguments with GetOptions, which also reads the database server
 * and catalog from the server tools config under the install directory, and then calls ExportDb.
 * ExportDb opens one connection and switches it to the catalog. It then picks the table list,
 * either the given names or every table name in INFORMATION_SCHEMA.COLUMNS. For each table it runs
 * the query built by CreateQuery through ExportDbUtils, with the column parsers from GetParsers.
 * All progress and header lines go through the static outputStream field, which defaults to the
 * console and is replaced by ExportDbToCsvDirectly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Stat;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Common;
using Ralsalia.Management.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Server.Common.MessageQueue;

namespace Ralsalia.Server.Tools.Database
{
    /// <summary>
    /// Exporteds a given database server database to a csv file.
    /// Intentionally works only on SQL Server.
    /// </summary>
    [DevTool("Database", "Export partial content of MSSQL database")]
    public class ExportDatabase
    {
        /// <summary>
        /// The entry point for the command-line application
        /// </summary>
        /// <param name="args">
        /// The arguments
        /// </param>
        /// <returns>
        /// The return code of the program. 0 indicates success and other values indicate errors
        /// </returns>
        public static int Main(string[] args)
        {
            // Return codes come from ProcessExportRequest: 1 for bad arguments, -1 for an
            // exception during the export, 0 on success.
            return ProcessExportRequest(args);
        }

        /// <summary>
        /// Processes the command-line argument for requests to export database. 
        /// </summary>
        /// <param name="args">
        /// Command-line argument arraw.
        /// </param>
        /// <returns>
        /// The return code of the operation.
        /// </returns>
        private static int ProcessExportRequest(string[] args)
        {
            string serverInstallDir, databaseServer, databaseCatalog;
            int days = dontLimit;
            int numOfEvents = dontLimit;
            bool parse;
            List<string> tablesName;

            // Argument errors print usage and return 1 before any connection is tried. GetOptions
            // runs outside the try below, so its exceptions reach the caller instead of becoming
            // -1; one example is a FormatException from a non-numeric /maxevents: value.
            if (!GetOptions(args, out serverInstallDir, out databaseServer, out databaseCatalog, out tablesName, out days, out numOfEvents, out parse))
            {
                return 1;
            }
            
            try
            {
                // These header lines go to outputStream, so when exporting to a writer they come
                // ahead of the table data.
                WriteLine(string.Format("Server-install-dir: {0}", serverInstallDir), false);
                WriteLine(string.Format("Database-server: {0}", databaseServer), false);
                WriteLine(string.Format("Database-catalog: {0}", databaseCatalog), false);
                ExportDb(databaseServer, databaseCatalog, tablesName, days, numOfEvents, parse);
                return 0;
            }
            catch (Exception exception)
            {
                // Failure details go to the console, not to outputStream, so a writer passed to
                // ExportDbToCsvDirectly receives none of them.
                Console.WriteLine("Unhandled exception when trying to export database!");
                Console.WriteLine(exception);
                Console.WriteLine();
                return -1;
            }
        }

        /// <summary>
        /// Sends all export output to csvFile and runs the command-line path with only the install
        /// directory. Every table is therefore exported with no row limits and no parsing, and the
        /// return code is discarded. The writer is flushed but not closed, so its lifetime stays
        /// with the caller.
        /// </summary>
        public static void ExportDbToCsvDirectly(string mgmtInstallDir, TextWriter csvFile)
        {
            outputStream = csvFile;
            ProcessExportRequest(new string[] { mgmtInstallDir });
            outputStream.Flush();
        }

        /// <summary>
        /// Exports the given database server and catalog to the console output
        /// using the provided tables.
        /// </summary>
        /// <param name="databaseServer">
        /// The database server to connect to.
        /// </param>
        /// <param name="databaseCatalog">
        /// The database catalog to use.
        /// </param>
        /// <param name="tablesName">
        /// The table names.
        /// </param>
        public static void ExportDb(string databaseServer, string databaseCatalog, IList<string> tablesName)
        {
            // Passing dontLimit for both limits and false for parsing makes CreateQuery return a
            // plain select for every table.
            ExportDb(databaseServer, databaseCatalog, tablesName, dontLimit, dontLimit, false);
        }

        /// <summary>
        /// The export database.
        /// </summary>
        /// <param name="databaseServer">
        /// The database server.
        /// </param>
        /// <param name="databaseCatalog">
        /// The database catalog.
        /// </param>
        /// <param name="tablesName">
        /// The tables name.
        /// </param>
        /// <param name="timeIntervalInDays">Time interval in days</param>
        /// <param name="maxEvents">Maximal number of events</param>
        /// <param name="parse">Parse enum elements to text values</param>
        public static void ExportDb(string databaseServer, string databaseCatalog, IList<string> tablesName, int timeIntervalInDays, int maxEvents, bool parse)
        {
            string connStr = ServerStorageSessionFactoryProvider.GetMsSqlServerConnectionString(
                databaseServer,
                databaseCatalog);

            using (var sqlConnection = new SqlConnection(connStr))
            {
                // The finally block below closes the connection whatever the export throws, and
                // the using disposes it afterwards.
                ExportDbUtils.OpenConnectionWithRetries(sqlConnection);
                try
                {
                    // USE with the bracket-quoted catalog makes the unqualified table names in
                    // later queries resolve in that database on this connection.
                    var queryStr = new StringBuilder("USE ");
                    queryStr.Append(QuoteName(databaseCatalog));
                    ExportDbUtils.ExecuteNonQuery(sqlConnection, queryStr);

                    queryStr = new StringBuilder("select distinct TABLE_NAME from INFORMATION_SCHEMA.COLUMNS");
                    // A null list means no table arguments were given, so all tables are exported:
                    // the distinct table names, which include views, are read from
                    // INFORMATION_SCHEMA.COLUMNS.
                    IList<string> resTableNames = tablesName ?? ExportDbUtils.ExecuteQuery(sqlConnection, queryStr, null, true);

                    foreach (var table in resTableNames)
                    {
                        if ("TABLE_NAME".Equals(table))
                        {
                            return;
                        }
                        // Each table's rows are preceded by a Table='name' line, so the output can
                        // be split per table.
                        WriteLine("Table='" + table + "', ", false);

                        queryStr = new StringBuilder(CreateQuery(table, maxEvents, timeIntervalInDays));

                        // The parser map is null unless /parse was given, so values are then
                        // written as stored.
                        ExportDbUtils.ExecuteQuery(sqlConnection, queryStr, GetParsers(parse, table), false);
                    }
                }
                finally
                {
                    sqlConnection.Close();
                }
            }
        }

        /// <summary>
        /// Builds the select query of a table, limiting the history tables by rows and/or days.
        /// </summary>
        private static string CreateQuery(string table, int maxEvents, int intervalInDays)
        {
            // Only tables listed in mapTable2DateTimeField can be limited. Any other table gets a
            // plain select even when limits were requested, and so does a name that differs only
            // by case, since the map uses the default case-sensitive comparer.
            string quotedTable = QuoteTableName(table);
            string dateTimeField;
            if (!mapTable2DateTimeField.TryGetValue(table, out dateTimeField))
            {
                return string.Format(" Select * from {0}", quotedTable);
            }

            bool limitRows = ShouldLimit(maxEvents);
            bool limitDays = ShouldLimit(intervalInDays);

            // Example: table Event, maxEvents 100, 7 days. The inner select takes the 100 rows
            // with the newest LastTime among those no more than 7 calendar days old. The outer
            // select re-sorts them by ID ascending, so the table must have an ID column.
            if (limitRows && limitDays)
            {
                return string.Format(" Select * from  (Select top {1} * from {0} WHERE DATEDIFF(day,{3},GETDATE()) <= {2} Order By [{3}] Desc) AS INPUT Order By ID ASC", quotedTable, maxEvents, intervalInDays, dateTimeField);
            }

            if (limitRows)
            {
                // Rows only: the newest maxEvents rows by the date column, re-sorted by ID. For
                // example, SubTransaction with 500 takes the 500 latest EndTime values.
                return string.Format(" Select * from  (Select top {1} * from {0} Order By [{2}] Desc) AS INPUT Order By ID ASC", quotedTable, maxEvents, dateTimeField);
            }

            if (limitDays)
            {
                // Days only: there is no TOP and no ORDER BY, so rows come back in whatever order
                // SQL Server returns them.
                return string.Format(" Select * from {0} WHERE DATEDIFF(day,{2},GETDATE()) <= {1}", quotedTable, intervalInDays, dateTimeField);
            }

            return string.Format(" Select * from {0}", quotedTable);
        }

        private static bool ShouldLimit(int value)
        {
            // Any value other than -1 counts as a limit. So 0 yields TOP 0, or with days a window
            // of today only, rather than no limit.
            return value != dontLimit;
        }

        private static string QuoteTableName(string table)
        {
            // Each dot-separated part is quoted on its own: dbo.Event becomes [dbo].[Event].
            return table == null ? null : string.Join(".", table.Split('.').Select(QuoteName));
        }

        private static string QuoteName(string name)
        {
            // Closing brackets are doubled, as T-SQL requires inside a bracketed name: a]b becomes
            // [a]]b].
            return name == null ? null : "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Parse command line arguments.
        /// </summary>
        /// <param name="args">
        /// The arguments.
        /// </param>
        /// <param name="serverInstallDir">
        /// The server install dir.
        /// </param>
        /// <param name="databaseServer">
        /// The database server.
        /// </param>
        /// <param name="databaseCatalog">
        /// The database catalog.
        /// </param>
        /// <param name="tablesName">
        /// The tables name.
        /// </param>
        /// <returns>
        /// True iff got all parameters.
        /// </returns>
        private static bool GetOptions(string[] args, out string serverInstallDir, out string databaseServer, out string databaseCatalog, out List<string> tablesName, out int timeIntervalInDays, out int maxEvents, out bool parse)
        {
            // With no arguments, usage is printed and every out parameter still gets a placeholder
            // value, because C# requires out parameters to be assigned before returning.
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: {0} <server-install-dir> [table-name]* [{1}]", typeof(ExportDatabase).Name, MostUsedTablesToken);
                Console.WriteLine("Optional /timeinterval:[days] /maxevents:[num] to limit Events and Transactions");
                Console.WriteLine("Optional /parse to parse to human readable");
                serverInstallDir = null;
                databaseServer = null;
                databaseCatalog = null;
                tablesName = null;
                maxEvents = dontLimit;
                timeIntervalInDays = dontLimit;
                parse = false;
                return false;
            }
            timeIntervalInDays = dontLimit;
            maxEvents = dontLimit;
            parse = false;

            // The first argument is always the install directory. The remaining arguments are
            // table names, option switches or the mostUsedTables token, in any order.
            serverInstallDir = args[0];

            if (args.Length > 1)
            {
                tablesName = new List<string>();
                for (int index = 1; index < args.Length; index++)
                {
                    // The token is matched case-sensitively and appends the fixed list. Repeating
                    // it, or also naming one of those tables, adds duplicate entries, and each
                    // entry is exported again.
                    if (args[index].Equals(MostUsedTablesToken))
                    {
                        tablesName.AddRange(mostUsedTables);
                        continue;
                    }

                    // Switches are recognised by case-insensitive substring match, so
                    // /TimeInterval:3 works and any argument containing /parse sets parsing. A
                    // repeated switch overwrites the earlier value.
                    if (IsTimeInterval(args[index]) || IsMaxEvents(args[index]) || IsParse(args[index]))
                    {
                        if (IsTimeInterval(args[index]))
                        {
                            timeIntervalInDays = SetValueFromArgs(args[index]);
                        }
                        else if (IsMaxEvents(args[index]))
                        {
                            maxEvents = SetValueFromArgs(args[index]);
                        }
                        else
                        {
                            parse = true;
                        }
                        continue;
                    }

                    // Anything else is taken verbatim as a table name.
                    tablesName.Add(args[index]);
                }
            }
            else
            {
                tablesName = null;
            }

            // Server and catalog always come from the server tools config under the install
            // directory, never from the command line.
            databaseServer = ConfigurationManagerUtils.ReadParamFromServerToolsConfig(serverInstallDir, "dbServer");
            databaseCatalog = ConfigurationManagerUtils.ReadParamFromServerToolsConfig(serverInstallDir, "dbServerCatalog");

            // Example: args {dir, /maxevents:100} leave an empty list. It becomes null here, so
            // ExportDb exports every table, with Event and SubTransaction limited to 100 rows.
            if (tablesName != null && tablesName.Count == 0)
            {
                tablesName = null;
            }

            return true;
        }

        private static int SetValueFromArgs(string arg)
        {
            // Takes the text after the first colon: /maxevents:250 gives 250, and /timeinterval:-1
            // gives dontLimit. Non-numeric text throws FormatException.
            return Convert.ToInt32(arg.Substring(arg.IndexOf(':') + 1).Trim());
        }

        private static bool IsTimeInterval(string arg)
        {
            return arg.ToLower().Contains("/timeinterval:");
        }

        private static bool IsMaxEvents(string arg)
        {
            return arg.ToLower().Contains("/maxevents:");
        }

        private static bool IsParse(string arg)
        {
            return arg.ToLower().Contains("/parse");
        }

        /// <summary>
        /// Every caller in this class passes quiet as false, so each line reaches outputStream.
        /// </summary>
        private static void WriteLine(string s, bool quiet)
        {
            if (!quiet)
            {
                outputStream.WriteLine(s);
            }
        }

        private static IDictionary<string, IParser> GetParsers(bool parse, string table)
        {
            // Stays null when parse is false. Otherwise it maps column names to parsers, chosen by
            // case-insensitive table name, and stays empty for tables not listed below.
            IDictionary<string, IParser> parsers = null;
            if (parse)
            {
                parsers = new Dictionary<string, IParser>();
                if (table.Equals("Container", StringComparison.OrdinalIgnoreCase))
                {
                    parsers["Status"] = new Parser_Container_Status();
                    parsers["Attributes"] = new Parser_Container_Attributes();
                    parsers["State"] = new Parser_Container_State();
                    parsers["PendingState"] = new Parser_Container_PendingState();
                    parsers["OsVersion"] = new Parser_Container_OsVersion();
                }
                else if (table.Equals("AuditEvent", StringComparison.OrdinalIgnoreCase))
                {
                    parsers["Operation"] = new Parser_AuditEvent_Operation();
                }
                else if (table.Equals("TaskInfo", StringComparison.OrdinalIgnoreCase))
                {
                    parsers["Name"] = new Parser_TaskInfo_Name();
                    parsers["StatusCode"] = new Parser_TaskInfo_StatusCode();
                }
                else if (table.Equals("WorkQueue", StringComparison.OrdinalIgnoreCase))
                {
                    parsers["Type"] = new Parser_WorkQueue_Type();
                    parsers["Dispatcher"] = new Parser_WorkQueue_Dispatcher();
                    parsers["ImmediateAction"] = new Parser_WorkQueue_ImmediateAction();
                }
                else if (table.Equals("Event", StringComparison.OrdinalIgnoreCase))
                {
                    parsers["Type"] = new Parser_Event_Type();
                    parsers["Severity"] = new Parser_Event_Severity();
                    parsers["ShortDescription"] = new Parser_Event_ShortDescription();
                    parsers["LongDescription"] = new Parser_Event_LongDescription();
                }
                else if (table.Equals("Pvd", StringComparison.OrdinalIgnoreCase))
                {
                    parsers["ActionFlags"] = new Parser_Pvd_ActionFlags();
                    parsers["OsVersion"] = new Parser_Pvd_OsVersion();
                }
                else if (table.Equals("SubTransaction", StringComparison.OrdinalIgnoreCase) ||
                         table.Equals("DataTransaction", StringComparison.OrdinalIgnoreCase))
                {
                    parsers["TrnType"] = new Parser_Transaction_TrnType();
                    parsers["TrnStatus"] = new Parser_Transaction_TrnStatus();
                }
                else if (table.Equals("MessageQueue", StringComparison.OrdinalIgnoreCase))
                {
                    parsers["MessageType"] = new Parser_MessageQueue_MessageType();
                }
                else if (table.Equals("BaseImage", StringComparison.OrdinalIgnoreCase))
                {
                    parsers["LayerType"] = new Parser_BaseImage_LayerType();
                    parsers["OsVersion"] = new Parser_BaseImage_OsVersion();
                    parsers["BcdReady"] = new Parser_BaseImage_BcdReady();
                }   
                else if (table.Equals("Assignment", StringComparison.OrdinalIgnoreCase))
                {
                    parsers["Status"] = new Parser_Assignment_Status();
                    parsers["Type"] = new Parser_Assignment_Type();
                }
                else if (table.Equals("NetTrafficStat", StringComparison.OrdinalIgnoreCase))
                {
                    parsers["Type"] = new Parser_NetTrafficStat_Type();
                }
                else if (table.Equals("ImageStore", StringComparison.OrdinalIgnoreCase))
                {
                    parsers["Type"] = new Parser_ImageStore_Type();
                }
                else if (table.Equals("BiRules", StringComparison.OrdinalIgnoreCase))
                {
                    parsers["Status"] = new Parser_BiRules_Status();
                }
                else if (table.Equals("Volume", StringComparison.OrdinalIgnoreCase))
                {
                    parsers["State"] = new Parser_Volume_State();
                    parsers["UserState"] = new Parser_Volume_UserState();
                }
                else if (table.Equals("Cvd_BaseImage", StringComparison.OrdinalIgnoreCase))
                {
                    parsers["LayerStatus"] = new Parser_Cvd_BaseImage_LayerStatus();
                }
                else if (table.Equals("Report", StringComparison.OrdinalIgnoreCase))
                {
                    parsers["Status"] = new Parser_Report_Status();
                    parsers["Type"] = new Parser_Report_Type();
                }
                else if (table.Equals("IopsStat", StringComparison.OrdinalIgnoreCase))
                {
                    parsers["Type"] = new Parser_IopsStat_Type();
                }
            }
            return parsers;
        }

        /**********************************************************************************************************
         * Column parsers                                                                                         *
         **********************************************************************************************************/

        public class Parser_Container_Status : IParser
        {
            /// <summary>
            /// Each parser reads the column text as an integer of a fixed width, casts it to an
            /// enum and returns Enum.ToString. That gives the member name, or the number when
            /// nothing matches. Empty or non-numeric text throws FormatException.
            /// </summary>
            public string Parse(string s)
            {
                return ((DesktopState) Int32.Parse(s)).ToString();
            }
        }

        public class Parser_Container_Attributes : IParser
        {
            public string Parse(string s)
            {
                // The value is read as Int64 and narrowed to Int32 before the enum cast. The
                // Attributes column is shown as ContainerState.
                return ((ContainerState) (Int32) Int64.Parse(s)).ToString();
            }
        }

        public class Parser_Container_State : IParser
        {
            public string Parse(string s)
            {
                return ((ContainerMode) Int32.Parse(s)).ToString();
            }
        }

        public class Parser_AuditEvent_Operation : IParser
        {
            public string Parse(string s)
            {
                return ((AuditEventCodes) Int64.Parse(s)).ToString();
            }
        }

        public class Parser_Event_ShortDescription : IParser
        {
            public string Parse(string s)
            {
                // Returns the description text for the event code instead of an enum name.
                return EventCode.GetShortDescription(Int64.Parse(s));
            }
        }

        public class Parser_Event_LongDescription : IParser
        {
            public string Parse(string s)
            {
                return EventCode.GetLongDescription(Int64.Parse(s));
            }
        }

        public class Parser_Event_Type : IParser
        {
            public string Parse(string s)
            {
                // Byte.Parse throws OverflowException for negative values or values above 255.
                return ((EventType)Byte.Parse(s)).ToString();
            }
        }

        public class Parser_Event_Severity : IParser
        {
            public string Parse(string s)
            {
                return ((EventSeverity)Byte.Parse(s)).ToString();
            }
        }

        public class Parser_TaskInfo_Name : IParser
        {
            public string Parse(string s)
            {
                return ((TaskName)Byte.Parse(s)).ToString();
            }
        }

        public class Parser_TaskInfo_StatusCode : IParser
        {
            public string Parse(string s)
            {
                return ((TaskStatusCode) Byte.Parse(s)).ToString();
            }
        }

        public class Parser_WorkQueue_Type : IParser
        {
            public string Parse(string s)
            {
                return ((WorkTasks)Int16.Parse(s)).ToString();
            }
        }

        public class Parser_WorkQueue_Dispatcher : IParser
        {
            public string Parse(string s)
            {
                return ((TaskDispatcherType)Byte.Parse(s)).ToString();
            }
        }

        public class Parser_WorkQueue_ImmediateAction : IParser
        {
            public string Parse(string s)
            {
                return ((WorkQueueEntityAction)Int16.Parse(s)).ToString();
            }
        }

        public class Parser_Pvd_ActionFlags : IParser
        {
            public string Parse(string s)
            {
                // Also read as Int64 and narrowed to Int32 before the cast.
                return ((ActionFlags)(Int32)Int64.Parse(s)).ToString();
            }
        }

        public class Parser_Transaction_TrnType : IParser
        {
            public string Parse(string s)
            {
                return ((TransactionType)Int32.Parse(s)).ToString();
            }
        }

        public class Parser_Transaction_TrnStatus : IParser
        {
            public string Parse(string s)
            {
                // Transaction status is shown as a ServerError.Code member name.
                return ((ServerError.Code)Int32.Parse(s)).ToString();
            }
        }

        public class Parser_MessageQueue_MessageType : IParser
        {
            public string Parse(string s)
            {
                return ((MessageType)Int32.Parse(s)).ToString();
            }
        }

        public class Parser_BaseImage_LayerType : IParser
        {
            public string Parse(string s)
            {
                return ((LayerType)Int32.Parse(s)).ToString();
            }
        }

        public class Parser_Assignment_Status : IParser
        {
            public string Parse(string s)
            {
                return ((AssignmentStatus)Int32.Parse(s)).ToString();
            }
        }

        public class Parser_Assignment_Type : IParser
        {
            public string Parse(string s)
            {
                return ((AssignmentType)Int32.Parse(s)).ToString();
            }
        }

        public class Parser_NetTrafficStat_Type : IParser
        {
            public string Parse(string s)
            {
                return ((CounterNames)Int32.Parse(s)).ToString();
            }
        }

        public class Parser_ImageStore_Type : IParser
        {
            public string Parse(string s)
            {
                return ((ImageEntityType)Int32.Parse(s)).ToString();
            }
        }

        public class Parser_BiRules_Status : IParser
        {
            public string Parse(string s)
            {
                return ((BiRulesStatus)Int32.Parse(s)).ToString();
            }
        }

        public class Parser_Volume_State : IParser
        {
            public string Parse(string s)
            {
                return ((VolumeState)Int32.Parse(s)).ToString();
            }
        }

        public class Parser_Volume_UserState : IParser
        {
            public string Parse(string s)
            {
                return ((VolumeUserState)Int32.Parse(s)).ToString();
            }
        }

        public class Parser_Cvd_BaseImage_LayerStatus : IParser
        {
            public string Parse(string s)
            {
                return ((LayerStatus)Int32.Parse(s)).ToString();
            }
        }

        public class Parser_Container_PendingState : IParser
        {
            public string Parse(string s)
            {
                return ((PendingState) Int32.Parse(s)).ToString();
            }
        }

        public class Parser_Container_OsVersion : IParser
        {
            public string Parse(string s)
            {
                // OsVersion columns are read as Int16; the BaseImage and Pvd parsers below do the
                // same.
                return ((OSVersion) Int16.Parse(s)).ToString();
            }
        }

        public class Parser_BaseImage_OsVersion : IParser
        {
            public string Parse(string s)
            {
                return ((OSVersion) Int16.Parse(s)).ToString();
            }
        }

        public class Parser_BaseImage_BcdReady : IParser
        {
            public string Parse(string s)
            {
                return ((BcdReady) Int32.Parse(s)).ToString();
            }
        }

        public class Parser_Pvd_OsVersion : IParser
        {
            public string Parse(string s)
            {
                return ((OSVersion)Int16.Parse(s)).ToString();
            }
        }

        public class Parser_Report_Status : IParser
        {
            public string Parse(string s)
            {
                return ((ReportStatus)Int32.Parse(s)).ToString();
            }
        }

        public class Parser_Report_Type : IParser
        {
            public string Parse(string s)
            {
                return ((ReportType)Int32.Parse(s)).ToString();
            }
        }

        public class Parser_IopsStat_Type : IParser
        {
            public string Parse(string s)
            {
                return ((IopsStatTypes)Byte.Parse(s)).ToString();
            }
        }

        #region Members
        /// <summary>
        /// Table argument that expands to the mostUsedTables list.
        /// </summary>
        private const string MostUsedTablesToken = "mostUsedTables";
        /// <summary>
        /// -1 marks a limit as off; ShouldLimit and CreateQuery compare against it.
        /// </summary>
        private const int dontLimit = -1;

        private static readonly List<string> mostUsedTables = new List<string>
		                                               {
			"Container",
			"pvd",
			"BaseImageWithCvdCount",
			"CollectionWithCvdCount",
            "DeviceConnectivityStats"
		                                               };
        /// <summary>
        /// in the following tables storing all history, need to limit the number of
        /// rows, mapping between them and the datetime filed for each table.
        /// </summary>
        private static readonly Dictionary<string, string> mapTable2DateTimeField = new Dictionary<string, string>
                                                {
            {"SubTransaction", "EndTime"},
            {"Event","LastTime"}
                                            };

        /// <summary>
        /// One shared writer for the process. WriteLine writes to it and ExportDbToCsvDirectly
        /// replaces it.
        /// </summary>
        private static TextWriter outputStream = Console.Out;
        #endregion
    }
}
