/*
 * Runs a single SQL command against the server and catalog given on the command line, and prints
 * each returned row as comma-joined text. ArgsParser checks the arguments. ExecuteQuery opens a
 * SimpleDbAccess and collects the rows, and the column-name row always comes first. Main prints
 * every row through TableFormatter.ArrayToString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Server.Tools.Analysis;
using Ralsalia.Server.Tools.Reports;
namespace Ralsalia.Server.Tools.Database
{
    [Sis2AccessRequired(false)]
    class DbCommand
    {
        public static void Main( string[] args )
        {
            ArgsParser config = new ArgsParser( args );

            foreach( var row in ExecuteQuery( config.dbServer, config.dbCatalog, config.dbCommand ) )
            {
                Console.WriteLine ( TableFormatter.ArrayToString( row, "," ) );
            }
        }

        public static IEnumerable<string[]> ExecuteQuery( string dbServer, string dbCatalog, string dbCommand )
        {
            using ( SimpleDbAccess db = new SimpleDbAccess( dbServer, dbCatalog ) )
            {
                db.OpenConnection();
                // SimpleDbAccess.ExecuteQuery is a lazy iterator, so ToList reads every row while
                // the connection is still open. A returned lazy sequence would only be enumerated
                // after the using block had closed the connection.
                return db.ExecuteQuery ( dbCommand ).ToList ();
            }
        }

        class ArgsParser
        {
            public readonly string dbServer;
            public readonly string dbCatalog;
            public readonly string dbCommand;

            static void UsageAndExit()
            {
                Console.WriteLine("Usage: {0} <db server> <db catalog> <db command>", typeof(DbCommand).Name);
                Console.WriteLine("For example: DbCommand dbserver.example\\sqlexpress MirageDB  \"select * from Pvd\"");
                Console.WriteLine("Example2: DbCommand dbserver.example\\sqlexpress MirageDB  \"select distinct TABLE_NAME from INFORMATION_SCHEMA.COLUMNS\" - dump table names");
                // Environment.Exit ends the process, so the constructor assigns its fields only
                // when the checks pass.
                Environment.Exit(1);
            }

            public ArgsParser(string[] args)
            {
                int idx = 0;
                // No option is defined, so any leading argument that starts with "-" reaches the
                // default branch and exits with usage.
                for (; idx < args.Length && args[idx].StartsWith("-"); ++idx)
                {
                    switch (args[idx].ToLower())
                    {
                        default:
                            UsageAndExit();
                            break;
                    }
                }

                // After any options there must be exactly three positional arguments: server,
                // catalog and command text.
                if (args.Length - idx != 3)
                {
                    Console.WriteLine("Missing arguments");
                    UsageAndExit();
                }

                this.dbServer = args[idx++];
                this.dbCatalog = args[idx++];
                this.dbCommand = args[idx];
            }
        }
    }
}
