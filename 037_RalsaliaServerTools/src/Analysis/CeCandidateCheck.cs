/*
 * Prints the names from an input file that have no live CVD in the database. Main stores the two
 * arguments in static fields, then runs three steps in order: load every Pvd name with
 * PendingRemoval = 0 into one set, load every line of the input file into another, and print the
 * input names missing from the first set. Both sets ignore case, so a name repeated in the file,
 * even in different case, is printed once.
 */
using NHibernate;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Ralsalia.Server.Tools.Database;
using Ralsalia.Server.Common.Database;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Tools.Analysis {
	[DevTool("Analysis", "Check supplied list of devices upon database to identify the devices that still needs to be deployed")]
	public class CeCandidateCheck {
		static HashSet<string> initialList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    static HashSet<string> deployed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		static string db;
    static string infile;

		public static void Main(string[] args) {
			// With fewer than two arguments only the usage line is printed; extra arguments are
			// ignored.
			if (args.Length < 2) {
				PrintUsage();
				return;
			}
			db = args[0];
			infile = args[1];
			QueryLiveCvds();
      CreateFilteredCandidateList();
      PrintOutput();
		}

		static void PrintUsage() {
			Console.WriteLine("Usage: {0} [options] <db> <infile>", typeof(CeCandidateCheck).Name);
		}

		static void QueryLiveCvds() {
			WriteLine("Gathering information from DB...");
			using (SqlConnection conn = CreateSqlConnection()) {
				SqlUtils.OpenSqlConnection(conn);
				using (SqlDataAdapter adapter = new SqlDataAdapter()) {

					adapter.SelectCommand = SqlUtils.CreateSqlCommand(conn, @"SELECT *
																									FROM Pvd
																									WHERE Pvd.PendingRemoval = 0");

					DataSet data = SqlUtils.ExecuteDataSetQuery(adapter, false);

					foreach (DataRow row in data.Tables[0].Rows) {
						string cdeName = (String)row["Name"];
            deployed.Add(cdeName);
					}
				}
			}
		}

		static void CreateFilteredCandidateList() {
			using (StreamReader reader = new StreamReader(infile)) {
				string cdeName;
				// Lines are added as they are read, without trimming, so surrounding spaces keep a
				// name from matching a database name.
				while ((cdeName = reader.ReadLine()) != null) {
          initialList.Add(cdeName);
				}
			}
		}

    static SqlConnection CreateSqlConnection() {
			// The db argument is either 'server' or 'server:database'; without a colon a fixed
			// default database name is used.
			string comp = db.Contains(":") ? db.Substring(0, db.IndexOf(':')) : db;
			string dbName = db.Contains(":") ? db.Substring(db.IndexOf(':') + 1) : "MirageDB";

			string connString = ServerStorageSessionFactoryProvider.GetMsSqlServerConnectionString(comp, dbName);
			return new SqlConnection(connString);
		}

    static void PrintOutput() {
      // Since we care about comparisons in a case-insensitive way,
      // and HashSet only allows us to specify a comparer at construction,
      // we will need to go with ExceptWith to merge the two HashSets
      HashSet<string> candidates = new HashSet<string>(initialList, StringComparer.OrdinalIgnoreCase);
      // Removing from the copy leaves initialList unchanged.
      candidates.ExceptWith(deployed);
      foreach (string candidate in candidates) {
        WriteLine(candidate);
      }
    }
    
    static void WriteLine(string format, params object[] args) {
			Console.WriteLine(format, args);
		}
	}
}
