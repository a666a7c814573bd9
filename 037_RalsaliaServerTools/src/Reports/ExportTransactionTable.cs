/*
 * Prints the rows of the SubTransaction table in the MirageDB catalog on a given server, or only
 * their count. Rows can be filtered by a start-time range or by a raw WHERE clause. ArgsParser
 * reads the options and then exactly one server argument. ExportDb builds the SQL text, selects
 * the catalog with USE, and prints each array from SimpleDbAccess.ExecuteQuery through
 * TableFormatter. The first array printed is the column names.
 */
using System;
using Ralsalia.Server.Tools.Analysis;
using Ralsalia.Server.Tools.Database;

namespace Ralsalia.Server.Tools.Reports
{
    class ExportTransactionTable
    {
        #region Members
        /// <summary>
        /// Used with the invariant culture to parse -startTime and -endTime. M, d and H accept one
        /// or two digits, and yy is a two-digit year.
        /// </summary>
        private const string dateFormat = "M/d/yy H:mm:ss"; // 9/13/10 10:00:00
        private const int ConnectRetries = 5;
        private const string TableName = "SubTransaction";
        #endregion

        public static void Main( string[] args )
        {
            ExportDb ( new ArgsParser( args ) );
        }

        private static void ExportDb ( ArgsParser args )
        {                       
            using ( SimpleDbAccess db = new SimpleDbAccess( args.dbServer, args.dbCatalog ) )
            {
                db.OpenConnection();

                // The catalog is selected on the connection before the select runs.
                string cmd = string.Format( "USE {0}", args.dbCatalog );
                db.ExecuteNonQuery ( cmd );

                if (!args.countOnly)
                {
                    cmd = string.Format("select * from {0} ", TableName);
                }
                else
                {
                    cmd = string.Format("select count(*) from {0} ", TableName);
                }

                // A -where clause replaces the time filter completely, and startTime and endTime
                // are then ignored.
                if (args.whereClause == null)
                {
                    // DateTime not equal to unset value...
                    if (!args.startTime.Equals(DateTime.MinValue))
                    {
                        // Dates are written in a year-first SQL literal form. Both bounds test the
                        // startTime column. For example, start 9/13/10 22:00:00 and end 9/14/10
                        // 6:00:00 give "... where startTime >= '2010-09-13 22:00:00' and startTime
                        // <= '2010-09-14 6:00:00' ".
                        args.whereClause = string.Format("startTime >= '{0}' ", args.startTime.ToString("yyyy-MM-dd H:mm:ss"));
                    }
                    // MaxValue here and MinValue above mark an option that was not given.
                    if (!args.endTime.Equals(DateTime.MaxValue))
                    {
                        if (args.whereClause == null)
                            args.whereClause = string.Format("startTime <= '{0}' ", args.endTime.ToString("yyyy-MM-dd H:mm:ss"));
                        else
                            args.whereClause = string.Format("{0} and startTime <= '{1}' ", args.whereClause, args.endTime.ToString("yyyy-MM-dd H:mm:ss"));
                    }
		}
                if ( args.whereClause != null )
                    cmd = string.Format( "{0} where {1}", cmd, args.whereClause );

                // A fixed label line comes first, before the column-name row.
                WriteLine ( "Table='SubTransaction', " );

                foreach ( string[] s in db.ExecuteQuery( cmd ) )
                {
                    WriteLine ( TableFormatter.ArrayToString( s, ", ") );
                }
            }
        }

        private static void WriteLine ( string s )
        {
            Console.WriteLine ( s );
        }

        class ArgsParser
        {
            /// <summary>
            /// The fields are public and mutable because ExportDb writes the time filter into
            /// whereClause.
            /// </summary>
            public string whereClause;
            public bool countOnly = false;
            public string dbServer;
            public string dbCatalog;

            static void UsageAndExit()
            {
                Console.WriteLine("Usage: {0} [Options] <db server>", typeof(Database.ExportDatabase).Name);
                Console.WriteLine("Options:");
                Console.WriteLine(" -startTime <start time> - Filter transactions starting from date. Date format: {0}", dateFormat);
                Console.WriteLine(" -endTime <start time> - Filter transactions older than date. Date format: {0}", dateFormat);
                Console.WriteLine(" -where <where sql clause> - Supply MsSql where exp (overrides startTime, endTime)");
                Console.WriteLine(" -count - count instead of table dump");
            Console.WriteLine( "\nExamples:\nRalsalia.Server.Tools.exe ExportTransactionTable -starttime \"9/13/10 22:00:00\" dbserver.example\\sqlexpress\n" );
            Console.WriteLine("Ralsalia.Server.Tools.exe ExportTransactionTable -where \"starttime > '2011-4-8 00:00:00' and pvdname like 'device6%'\" dbserver2.example\\sqlexpress");
                Environment.Exit(1);
            }
            /// <summary>
            /// The sentinel defaults mean "no bound", and ExportDb checks for exactly these values.
            /// </summary>
            public DateTime startTime = DateTime.MinValue, endTime = DateTime.MaxValue;

            public ArgsParser(string[] args)
            {
                int idx = 0;
                // Options are read until the first argument without a leading "-". An option that
                // takes a value moves idx past that value as well.
                for (; idx < args.Length && args[idx].StartsWith("-"); ++idx)
                {
                    switch (args[idx].ToLower())
                    {
                        case "-starttime":
                            // A value option that is the last argument prints an error and exits.
                            if (idx + 1 >= args.Length)
                            {
                                Console.WriteLine("Missing argument for " + args[idx] + " parameter");
                                UsageAndExit();
                            }
                            // ParseExact throws FormatException when the text does not match
                            // dateFormat, and nothing here catches it.
                            this.startTime = DateTime.ParseExact(args[++idx], dateFormat, System.Globalization.CultureInfo.InvariantCulture);
                            break;
                        case "-endtime":
                            if (idx + 1 >= args.Length)
                            {
                                Console.WriteLine("Missing argument for " + args[idx] + " parameter");
                                UsageAndExit();
                            }
                            this.endTime = DateTime.ParseExact(args[++idx], dateFormat, System.Globalization.CultureInfo.InvariantCulture);
                            break;
		     case "-where":
		       if (idx + 1 >= args.Length)
		       {
			 Console.WriteLine("Missing argument for " + args[idx] + " parameter");
			 UsageAndExit();
		       }
		       this.whereClause = args[++idx];
		       break;
                        case "-count":
                            this.countOnly = true;
                            break;
                        default:
                            UsageAndExit();
                            break;
                    }
                }

                // Exactly one positional argument, the server, must follow the options.
                if (args.Length - idx != 1)
                {
                    Console.WriteLine("Missing argument: dbServer ({0}, {1})", args.Length, idx);
                    UsageAndExit();
                }

                this.dbServer = args[idx];
                // The catalog is always MirageDB, because no option changes it.
                this.dbCatalog = "MirageDB"; // default catalog name                
            }
        }
    }
}
