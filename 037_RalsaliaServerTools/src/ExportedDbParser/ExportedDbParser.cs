/*
 * Splits an exported database text file into one CSV file per table. A line starting with "Table="
 * closes the current writer and opens a new file named after the quoted table name. Following
 * lines are copied into that file until the next header, and lines before the first header are
 * dropped. The output folder is either given or created as parsedExportedDb beside the input file.
 */
using System;
using System.IO;

using Ralsalia.Server.Tools.ManTools;

namespace Ralsalia.Server.Tools.ExportedDbParser
{
    [PublicTool]
	class ExportedDbParser
	{
        private String currentTable;

        /// <summary>
        /// These static fields are filled by CheckArgs and must be set before ParseDb runs.
        /// </summary>
        private static String destination;
        private static String dbFile;
        private StreamWriter streamWriter;

	    public static void Main(String[] args)
		{
	        if (!CheckArgs(args))
	        {
	            return;
	        }
			new ExportedDbParser().ParseDb();
		}

	    private static bool CheckArgs(string[] args)
	    {
	        if (args.Length == 1)
	        {
	            dbFile = args[0];
	            // With one argument, the output folder is a parsedExportedDb subfolder of the
	            // input file's directory; CreateSubdirectory also succeeds if that folder already
	            // exists.
	            destination = Directory.GetParent(dbFile).CreateSubdirectory("parsedExportedDb").ToString();
	            return true;
	        }
	        
            if (args.Length != 2)
            {
                PrintUsage();
                return false;
            }

			dbFile = args[0];
            // Strips every double quote, for example "C:\out" becomes C:\out.
            destination = FixDestination(args[1]);
            Directory.CreateDirectory(destination);
            return true;
        }

	    private static String FixDestination(String dest)
        {
            return dest.Replace("\"", "");
        }

	    private void ParseDb()
	    {
            try
            {
                using (var streamReader = new StreamReader(dbFile))
                {
	                while (!streamReader.EndOfStream)
	                {
	                    HandleLine(streamReader.ReadLine());
	                }
	            }
            }
            finally
            {
                // Disposes, and so flushes, the last table's writer; earlier writers are disposed
                // when the next header arrives.
                if (streamWriter != null)
                {
                    streamWriter.Dispose();
                }
            }
	    }
        private void HandleLine(String line)
        {
            if (line.StartsWith("Table="))
            {
                // The table name is the text between the first and second single quote, for
                // example Table='Users' gives Users. A header with no quote makes the index throw
                // IndexOutOfRangeException.
                currentTable = line.Split('\'')[1];
                Console.WriteLine("Creating table:{0}, at:{1}", currentTable, destination + "\\" + currentTable + ".csv");
                if (streamWriter != null)
                {
                    streamWriter.Dispose();
                }
                streamWriter = new StreamWriter(destination + "\\" + currentTable + ".csv");
                return;
            }

            // Lines before the first table header have no writer, so they are skipped.
            if (currentTable == null)
            {
                return;
            }

            streamWriter.WriteLine(line);
        }

	    public static void PrintUsage()
		{
			Console.WriteLine(@"Usage: {0} [ExportedDB.CSV] <outputPath>", typeof(ExportedDbParser).Name);
		}
	}	
}
