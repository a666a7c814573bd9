using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Tools.Analysis.SisInconsistency
{
	/// <summary>
	/// Processes SIS inconsistency events found in SIS integrity reports and writes them
	/// to a CSV file, to a database or to the console.
	/// </summary>
	[DevTool("Analysis", "Processes SIS inconsistency events from SIS integrity reports")]
	public class SisIntegrityAnalyzer : ILogEventAcceptor
	{
		/// <summary>
		/// Fixed local path shared by every report and every run. PrepareForLocalProcessing deletes
		/// it recursively and copies one report into it, so the parser only sees the current
		/// report.
		/// </summary>
		private const string LocalTemp = @"c:\temp\sis_integrity_analysis.tmp";

		private const string Error = "ERROR:";

		/// <summary>
		/// In all four patterns, group 1 is the CVD number (the digits after "CVD\") and group 2 is
		/// the path up to the quote before the message text. In MissingDataPattern, group 3 is the
		/// signature.
		/// </summary>
		private static readonly Regex FileNotFoundPattern = new Regex("File \'CVD\\\\(\\d+)\\\\(.+)\' cannot be found on disk");

		private static readonly Regex DiffFileHeaderCorruptionPattern = new Regex("File \'CVD\\\\(\\d+)\\\\(.+)\' cannot be opened - The DiffFile's header");

		private static readonly Regex MissingDataPattern = new Regex("File \'CVD\\\\(\\d+)\\\\(.+)\' points to non-existing SIS entry, signature (\\w+)");

		private static readonly Regex DiffFileCorruptionPattern = new Regex("File \'CVD\\\\(\\d+)\\\\(.+)\' cannot be opened - There are missing blocks in the file");

		private static IFileSystem fs = new NasFileSystem(ToolsEntryPoint.ThreadPool);

		private object outputLock = new object();

		private TextWriter outputStream;

		private SqlConnection dbConnection;

		/// <summary>
		/// ParseLine returns the first acceptor whose filter and pattern both match, so this order
		/// decides the event type for a line that would fit more than one.
		/// </summary>
		private BaseAcceptor[] ParseAcceptors = new BaseAcceptor[] { new FileNotFoundAcceptor(), new DiffFileHeaderCorruptionAcceptor(), new DiffFileCorruptionAcceptor(), new MissingAcceptor() };

		private string logArea;

		/// <summary>
		/// Report file name without its extension. It is stamped on every event parsed while that
		/// report is being read.
		/// </summary>
		private string currentVolume = "";

		/// <summary>
		/// Main entry point.
		/// </summary>
		/// <param name="args"></param>
		public static void Main(string[] args)
		{
			// The log folder is the only required argument. Every option also consumes the
			// argument after it as its value.
			if (args.Length < 1)
			{
				PrintUsage();
				return;
			}

			var tool = new SisIntegrityAnalyzer();
			tool.Execute(args);
		}

		private void Execute(string[] args)
		{
			// pos is the index of the first argument that is not a recognised option, and that
			// argument must be the log folder.
			int pos = ParseOptions(args);

			this.logArea = args[pos++];

			if (!SisIntegrityAnalyzer.fs.IsDir(this.logArea))
			{
				Console.WriteLine("ERROR: Unable to find '{0}' - please provide correct path", this.logArea);
				return;
			}

			// The header is written once for the whole run, and only for CSV output, before any
			// report is parsed.
			this.WriteHeader();

			// Subfolders are skipped. Every plain file is treated as one report and parsed in full
			// before the next one is copied over it.
			foreach (var item in SisIntegrityAnalyzer.fs.EnumerateDirectoryContents(this.logArea))
			{
				if (item.IsDir)
				{
					continue;
				}

				// For example, "vol12.log" gives volume "vol12" and "a.b.zip" gives "a.b". A name
				// without a dot is used as is.
				this.currentVolume = this.StripExt(item.Name);
				Console.WriteLine("Processing report: {0}", item.Name);
				PrepareForLocalProcessing(item.Name);

				// receive events from the parser
				GenericLogAnalyzerEngine logAnalyzer = new GenericLogAnalyzerEngine(new string[] { LocalTemp }, "", this);

				// process events
				logAnalyzer.ParseLogs();
			}

			this.TearDown();
		}

		private void PrepareForLocalProcessing(string file)
		{
			SisIntegrityAnalyzer.fs.DeleteDir(new FileProperties { path = LocalTemp }, true);
			SisIntegrityAnalyzer.fs.CopyFile(new FileProperties { path = StringUtils.ConcatPath(this.logArea, file) }, StringUtils.ConcatPath(LocalTemp, file));
		}

		private string StripExt(string sysreportZip)
		{
			int pos = sysreportZip.LastIndexOf('.');

			if (pos == -1)
			{
				return sysreportZip;
			}

			return sysreportZip.Substring(0, pos);
		}

		private static void PrintUsage()
		{
			Console.WriteLine("Usage: {0} [options] <logs>", typeof(SisIntegrityAnalyzer).Name);
			Console.WriteLine("Options:");
			Console.WriteLine("-toCsv - produce output to CSV file");
			Console.WriteLine("-toDb - produce output DB");
		}

		/// <summary>
		/// Parse the input options.
		/// </summary>
		/// <param name="args">Parameters to parse</param>
		/// <returns>The position of the next parameter to parse after the options</returns>
		private int ParseOptions(string[] args)
		{
			int pos = 0;

			bool done = false;
			while (!done)
			{
				// Options are case-insensitive and may repeat. -toDb clears the CSV stream, but a
				// later -toCsv sets it again and WriteOutput prefers the stream, so the last of
				// the two decides the target.
				switch (args[pos].ToLower())
				{
					case "-tocsv":
						var output = args[++pos];
						// "stdout" sends the CSV rows, header included, to the console instead of
						// a file.
						this.outputStream = output.Equals("stdout") ? Console.Out : new StreamWriter(output);
						Console.WriteLine("Using output file: {0}", output);
						++pos;
						break;
					case "-todb":
						this.dbConnection = SisInconsistencyAnalysisUtils.CreateSqlConnection(args[++pos]);
						this.outputStream = null;
						++pos;
						break;
					default:
						done = true;
						break;
				}
			}

			return pos;
		}

		private void TearDown()
		{
			// console?
			if (this.outputStream != null)
			{
				// Flushed so buffered CSV rows reach their target before the process exits.
				this.outputStream.Flush();
			}

			// db?
			if (this.dbConnection != null)
			{
				this.dbConnection.Close();
			}
		}

		public void Accept(string context, string line)
		{
			// A line that fails to convert, for example a CVD number too large for Int64, is
			// reported on the console and skipped, so the rest of the report is still processed.
			try
			{
				var logEvent = this.ParseLine(line);

				if (logEvent != null)
				{
					logEvent.volume = this.currentVolume;
					logEvent.source = "integrity";

					// we want the output entries to be written in order
					lock (this.outputLock)
					{
						this.WriteOutput(logEvent);
					}
				}
			}
			catch (Exception ex)
			{
				this.WriteLine("Failed to parse line \"{0}...\": {1}", line.Length > 25 ? line.Substring(0, 25) : line, ex.Message);
			}
		}

		/// <summary>
		/// Parse a single log line.
		/// </summary>
		/// <param name="line">The raw line</param>
		/// <returns>An event object representing the information contained in the text, or null if no event was detected.</returns>
		private LogEvent ParseLine(string line)
		{
			foreach (var acceptor in this.ParseAcceptors)
			{
				// Each acceptor is built with the "ERROR:" marker and its own pattern.
				// MatchesFilter is checked before the regex is run.
				if (!acceptor.MatchesFilter(line))
				{
					continue;
				}

				var match = acceptor.Match(line);
				if (match.Success)
				{
					return acceptor.Convert(line, match);
				}
			}

			return null;
		}

		private void WriteLine(string format, params object[] args)
		{
			Console.WriteLine(format, args);
		}

		private void WriteHeader()
		{
			if (this.outputStream != null)
			{
				SisInconsistencyAnalysisUtils.WriteCsvHeader(this.outputStream);
			}
		}

		/// <summary>
		/// Output precedence is the CSV stream, then the database, then the raw report line on the
		/// console when neither option was given.
		/// </summary>
		private void WriteOutput(LogEvent logEvent)
		{
			if (this.outputStream != null)
			{
				SisInconsistencyAnalysisUtils.WriteToCsv(this.outputStream, logEvent);
			}
			else if (this.dbConnection != null)
			{
				SisInconsistencyAnalysisUtils.WriteToDb(this.dbConnection, logEvent);
			}
			else
			{
				Console.WriteLine(logEvent.line);
			}
		}

		/// <summary>
		/// Event type: missing target file/folder in SIS. Modes: NTFS, RIM, backup, replica, primary
		/// Entry Type: ERROR
		/// Classification: Missing pointer, Reliability risk
		/// Source: Any
		/// </summary>
		private class FileNotFoundAcceptor : BaseAcceptor
		{
			public FileNotFoundAcceptor() : base(SisIntegrityAnalyzer.Error, SisIntegrityAnalyzer.FileNotFoundPattern)
			{
			}

			public override LogEvent Convert(string line, Match match)
			{
				return new LogEvent(GenericLogAnalyzerEngine.ExtractTimestamp(line), line)
					   {
						   corruptionArea = "CVD",
						   corruptionType = "Missing pointer",
						   cvd = Int64.Parse(match.Groups[1].Value),
						   path = match.Groups[2].Value
					   };
			}
		}

		/// <summary>
		/// Event type: The DiffFile's header is corrupted. Modes: NTFS, RIM, backup, replica, primary
		/// Entry Type: ERROR
		/// Classification: Corrupted diff, Reliability risk
		/// Source: Any
		/// </summary>
		private class DiffFileHeaderCorruptionAcceptor : BaseAcceptor
		{
			public DiffFileHeaderCorruptionAcceptor() : base(SisIntegrityAnalyzer.Error, SisIntegrityAnalyzer.DiffFileHeaderCorruptionPattern)
			{
			}

			public override LogEvent Convert(string line, Match match)
			{
				return new LogEvent(GenericLogAnalyzerEngine.ExtractTimestamp(line), line)
					   {
						   corruptionArea = "CVD",
						   corruptionType = "Corrupted diff",
						   cvd = Int64.Parse(match.Groups[1].Value),
						   path = match.Groups[2].Value
					   };
			}
		}

		/// <summary>
		/// Event type: The File has missing blocks in body,
		/// Entry Type: ERROR
		/// Classification: Corrupted diff, Reliability risk
		/// Source: Any
		///
		/// Corruptions detected in the SIS (signatures), Corrupted diffs: The DiffFile header is corrupted, File has missing blocks in body
		/// </summary>
		private class DiffFileCorruptionAcceptor : BaseAcceptor
		{
			public DiffFileCorruptionAcceptor() : base(SisIntegrityAnalyzer.Error, SisIntegrityAnalyzer.DiffFileCorruptionPattern)
			{
			}

			public override LogEvent Convert(string line, Match match)
			{
				return new LogEvent(GenericLogAnalyzerEngine.ExtractTimestamp(line), line)
					   {
						   corruptionArea = "CVD",
						   corruptionType = "Corrupted diff",
						   cvd = Int64.Parse(match.Groups[1].Value),
						   path = match.Groups[2].Value
					   };
			}
		}

		/// <summary>
		/// Event type: Missing data in SIS.
		/// Entry Type: ERROR
		/// Classification: Missing content, Data loss risk
		/// Source: Any
		/// </summary>
		private class MissingAcceptor : BaseAcceptor
		{
			public MissingAcceptor() : base(SisIntegrityAnalyzer.Error, SisIntegrityAnalyzer.MissingDataPattern)
			{
			}

			/// <summary>
			/// Only this event type is classed under "SIS", and only it carries a data signature,
			/// taken from group 3.
			/// </summary>
			public override LogEvent Convert(string line, Match match)
			{
				return new LogEvent(GenericLogAnalyzerEngine.ExtractTimestamp(line), line)
					   {
						   corruptionArea = "SIS",
						   corruptionType = "Missing data",
						   cvd = Int64.Parse(match.Groups[1].Value),
						   path = match.Groups[2].Value,
						   dataSig = new Signature(match.Groups[3].Value)
					   };
			}
		}
	}
}
