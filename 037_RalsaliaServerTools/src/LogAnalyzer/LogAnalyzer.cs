/*
 * Scans log files for lines matching a list of regex rules, reports each hit and counts hits by
 * area and by rule. Rules come from a CSV file, or from one default rule when that file is
 * missing. Files matching a wildcard pattern are processed one at a time. Each file is first read
 * until its first matching line, and only files with a match get a second, counting pass that
 * feeds each line to an HtmlWriteWrapper. All state is static, so Init must run before each run.
 * Main and AnalyzeLogs both call it, and the analyzer cannot run twice at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Ralsalia.Common.SerializedObjects;
using StringComparer = System.StringComparer;

namespace Ralsalia.Server.Tools.LogAnalyzer
{
	/// <summary>
	/// EvteTo Mirage (MCM) Log analyzer
	/// 
	/// Scans log files and highlightes lines that match some pre-defined set of patterns,
	/// counting problematic areas.
	/// </summary>
	[DevTool("Analysis", "EvteTo Mirage log parser and error analyzer")]
	public class LogAnalyzer
	{
		/// <summary>
		/// Shared by every ListFiles call to sort file names.
		/// </summary>
		private static readonly FileInfoComparer fileInfoComparer = new FileInfoComparer();

		private static List<LogRule> rules;
		private static Dictionary<string, int> issuesByArea;
		private static Dictionary<LogRule, int> issuesByRule;
		private static DateTime Epoch;
		private static bool verbose;
		private static string rulesFile;
		private static string outputFile;
		/// <summary>
		/// When this is null, LogMessage writes only to the console (and only when verbose), and
		/// LogOutputMessage falls back to the console.
		/// </summary>
		private static TextWriter outputStream;
		/// <summary>
		/// Counts matched lines from non-silent rules; AnalyzeLogs returns it as the run's result.
		/// </summary>
		private static int numIssues;
		/// <summary>
		/// Numbering for the link ids returned by ProcessLine. It keeps running across files and is
		/// reset only by Init.
		/// </summary>
		private static int fragmentCount = 0;
		private static bool isHtmlFormat = false;

		private static void Init()
		{
			LogAnalyzer.rules = new List<LogRule>();
			LogAnalyzer.issuesByArea = new Dictionary<string, int>();
			LogAnalyzer.issuesByRule = new Dictionary<LogRule, int>();
			LogAnalyzer.Epoch = DateTime.MinValue;
			LogAnalyzer.verbose = false;
			isHtmlFormat = false;
			LogAnalyzer.rulesFile = "log_analyzer_rules.csv";
			LogAnalyzer.outputFile = null;
			LogAnalyzer.outputStream = null;
			LogAnalyzer.numIssues = 0;
			fragmentCount = 0;
		}

		public static void Main(string[] args)
		{
			if (args.Length < 1)
			{
				PrintUsage();
				return;
			}

			Init();
			// ParseOptions returns the index of the first argument that is not an option, and that
			// argument is taken as the log file pattern.
			string logPattern = args[ParseOptions(args)];

			Run(LogAnalyzer.rulesFile, logPattern);
			PrintSummary();
		}

		/// <summary>
		/// Entry point for other code. It resets state and reports to the given writer instead of a
		/// file named on a command line, then returns the number of non-silent issues found.
		/// </summary>
		public static int AnalyzeLogs(string rulesFileParam, string logPattern, TextWriter outputStreamParam, bool isVerbose)
		{
			Init();

			verbose = isVerbose;
			outputStream = outputStreamParam;
			Run(rulesFileParam, logPattern);
			return numIssues;
		}

		private static void Run(string rulesFileParam,string logPattern)
		{
			LogMessage("Log pattern {0}", logPattern);

			BuildRules(rulesFileParam);
			ScanFiles(logPattern);

			PrintSummary();
		}


		/// <summary>
		/// Reads leading options until the first argument it does not recognise. For example,
		/// "-verbose -rules r.csv logs\*.log" sets verbose and the rules file and returns 3. The
		/// "-rules" and "-output" options each consume the following argument as their value.
		/// </summary>
		private static int ParseOptions(string[] args)
		{
			var nextIndex = 0;
			bool end = false;

			while (!end)
			{
				switch (args[nextIndex])
				{
					case "-verbose":
						LogAnalyzer.verbose = true;
						nextIndex++;
						break;

					case "-rules":
						LogAnalyzer.rulesFile = args[++nextIndex];
						nextIndex++;
						break;

					case "-output":
						LogAnalyzer.outputFile = args[++nextIndex];
						// Creates or truncates the output file right away, so later log messages
						// and hits go to it.
						LogAnalyzer.outputStream = new StreamWriter(new FileStream(outputFile, FileMode.Create, FileAccess.ReadWrite));
						nextIndex++;
						break;

					default:
						end = true;
						break;
				}
			}

			return nextIndex;
		}

		private static void PrintSummary()
		{
			LogMessage("");
			LogMessage("=== Statistics by area ===");

			foreach (var item in LogAnalyzer.issuesByArea)
			{
				LogMessage("{0}: {1} issues", item.Key, item.Value);
			}

			LogMessage("");
			LogMessage("=== Statistics by rule ===");

			foreach (var item in LogAnalyzer.issuesByRule)
			{
				LogMessage("{0}: {1}", item.Key.Description, item.Value);
			}
		}

		private static void ScanFiles(string pattern)
		{
			if (LogAnalyzer.outputFile != null)
			{
				LogMessage("Analyzing logs, writing output to {0}...", outputFile);
			}
			else
			{
				LogMessage("Analyzing logs...");
			}

			foreach (FileInfo fileInfo in ListFiles(pattern))
			{
				ProcessFile(fileInfo.FullName);
			}
		}

		private static IEnumerable<FileInfo> ListFiles(string pattern)
		{
			// Splits the pattern at its last directory separator. "logs\*.log" searches "logs" for
			// "*.log", and a bare "*.log" searches the current directory. Wildcards are allowed
			// only in the file part.
			int index = pattern.LastIndexOf(Path.DirectorySeparatorChar);

			string dir = index >= 0 ? pattern.Substring(0, index) : ".";
			string file = index >= 0 ? pattern.Substring(index + 1) : pattern;

			var root = new DirectoryInfo(dir);
			var infos = new List<FileInfo>(root.GetFiles(file));

			infos.Sort(fileInfoComparer);
			// Sorted by name with case ignored and then reversed, so files are processed in
			// descending name order.
			infos.Reverse();

			return infos;
		}

		/// <summary>
		/// Runs a cheap pass with stats off that stops at the first line matching a non-drop rule,
		/// so a file with no matches is never written out or counted.
		/// </summary>
		private static bool ContainsWarning(string fullFileName)
		{
			LogMessage("Looking for a 1st warning...");
			var warningFound = false;

			Func<int, string, bool> processCheckWarningLine = (int linkId, string line) =>
			{
				if (linkId != -1)
				{
					LogMessage("1st warning found");
					warningFound = true;
					return false;
				}

				return true;
			};

			ProcessLines(fullFileName, processCheckWarningLine, false);

			return warningFound;
		}

		private static bool SafeCheckContainsWarnings(string fullFileName)
		{
			// Opening some system files like 'msihsx.exe.log' result as 'UnauthorizedAccessException'
			try
			{
				// The first pass opens the file before the counting pass does, so an access
				// failure here skips the file, logs the exception and does not stop the scan.
				return ContainsWarning(fullFileName);
			}
			catch (UnauthorizedAccessException ex)
			{
                LogMessage("UnauthorizedAccessException {0}", ex);
				return false;
			}
		}

		private static void ProcessFile(string fullFileName)
		{
			LogMessage("Processing file -- {0}", fullFileName);
			if (!SafeCheckContainsWarnings(fullFileName))
			{
				return;
			}

			var lastWriteTime = File.GetLastWriteTime(fullFileName);
			var fileName = Path.GetFileName(fullFileName);
			var shortFileName = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(fileName));
			// In HTML mode the output name is built from the machine name, the file name with up
			// to two extensions removed, and the file's last write time. For example,
			// "server.1.log" last written at 14:05:09 becomes "<machine>.server (14_05_09).html".
			// Otherwise the source path is reused.
			var newFileName = isHtmlFormat ? fullFileName.Replace(fileName, string.Format("{0}.{1} ({2}).html", Environment.MachineName, shortFileName, lastWriteTime.ToString("HH_mm_ss"))) : fullFileName;
			// The summary file gets the same name with ".warnings.html" in place of ".html".
			var summaryFileName = newFileName.Replace(".html", ".warnings.html");

			LogMessage("newFileName = {0}, summaryFileName = {1}", newFileName, summaryFileName);

			using (var htmlWriter = new HtmlWriteWrapper(newFileName, summaryFileName, isHtmlFormat))
			{
				// Every line is written to the log output with its link id, which is -1 for lines
				// that were not hit. Only hit lines also get an entry in the summary, so the two
				// outputs share the same id.
				Func<int, string, bool> writeHtmlLineIfNeeded = (int linkId, string line) =>
				{
					htmlWriter.WriteLogLine(line, linkId);

					if (linkId != -1)
					{
						htmlWriter.WriteSummaryLink(linkId, line);
					}

					return true;
				};

				ProcessLines(fullFileName, writeHtmlLineIfNeeded, true);
			}
		}

		/// <param name="continueToNextLine">Called on each line in the log file. Gets as input the linkId that relevant to the given line. must return boolean value which indicates whether to continue the operation. meaning returning false will cause the operation to stop. </param>
		private static void ProcessLines(string fullFileName, Func<int,string,bool> continueToNextLine, bool countStats)
		{
			// FileShare.ReadWrite lets a log still held open for writing by another process be
			// read.
			using (FileStream fileStream = new FileStream(fullFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (TextReader reader = new StreamReader(fileStream))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					var rule = ProcessLine(fullFileName, line,countStats);

					if (!continueToNextLine(rule,line))
					{
						break;
					}
				}
			}
		}

		// Return a positive ID linking between the a summary line and the appropriate log line
		private static int ProcessLine(string fileName, string line, bool countStats)
		{
			foreach (LogRule logRule in LogAnalyzer.rules)
			{
				if (logRule.Pattern.IsMatch(line))
				{
					if (LineIsTooOld(line) || logRule.IsDrop)
					{
						return -1;
					}

					// In the counting pass the id increases once per hit across the whole run, for
					// example 1, 2, 3. In the first pass any hit returns 1, because there only
					// "not -1" matters.
					if (countStats)
					{
						if (!logRule.IsSilent)
						{
							// Silent rules are still printed and counted per rule and per area,
							// but they do not add to the returned issue total.
							numIssues++;
						}
						LogOutputMessage("[{0}, {1}]  {2}", fileName, logRule.Area, line);
						IncreaseHitCount(issuesByRule, logRule);
						IncreaseHitCount(issuesByArea, logRule.Area);
						return ++fragmentCount;
					}
					return 1;
				}
			}

			return -1; // indicate that no rule matches the input line
		}

		private static bool LineIsTooOld(string line)
		{
			// This expects the line to start with a date, a space, and a time such as
			// "14:05:09,123". The date is parsed with the current culture and the two parts are
			// added together.
			try
			{
				string[] fields = line.Split(' ');
				var dateTime = DateTime.ParseExact(fields[1], "HH:mm:ss,fff", null);
				var dateAndTime = DateTime.Parse(fields[0]) + dateTime.TimeOfDay;
				// Lines at or before Epoch count as too old. Epoch is set to DateTime.MinValue in
				// Init.
				return LogAnalyzer.Epoch >= dateAndTime;
			}
			catch (Exception)
			{
                // An unparsable timestamp only logs a message and the line is treated as not too
                // old, so it can still be reported.
                LogMessage("Failed to parse timestamp of line {0}", line);
			}

			return false;
		}

		private static void IncreaseHitCount<T>(IDictionary<T, int> collection, T key)
		{
			if (collection.ContainsKey(key))
			{
				collection[key]++;
			}
			else
			{
				collection[key] = 1;
			}
		}

		private static void LogMessage(string line, params object[] args)
		{
			// The timestamp is inserted first and the result is then used as the format string for
			// args, so placeholders in the line still work.
			string formattedLine = string.Format("{0} {1}", DateTime.Now, line);
			if (verbose)
			{
				Console.WriteLine(formattedLine, args);
			}

			if (outputStream != null)
			{
				outputStream.WriteLine(formattedLine, args);
				// Flushing after each line keeps the output file current even if the run stops
				// early.
				outputStream.Flush();
			}
		}

		private static void LogOutputMessage(string line, params object[] args)
		{
			if (outputStream != null)
			{
				outputStream.WriteLine(line, args);
				outputStream.Flush();
			}
			else
			{
				Console.WriteLine(line, args);
			}
		}

		#region Rules
		/// <summary>
		/// Each CSV row holds pattern, area, description, notes and a silent flag (a value starting
		/// with "-"). An area of "DROP" makes a drop rule from the pattern alone. An empty file
		/// leaves the rule list empty, so nothing is reported.
		/// </summary>
		private static void BuildRules(string filename)
		{
			LogMessage("Reading rules from {0}...", filename);
			if (!File.Exists(filename))
			{
				LogMessage("File {0} was not found, using detault rule set", filename);
				BuildDefaultRules();
				return;
			}

			var reader = new CsvReader(filename);
			var fields = reader.ReadLine(); 
			if (fields == null)
			{
				return;
			}

			do
			{
				// The first row is used without the length check applied to later rows, so it
				// needs at least two columns.
				var pattern = fields[patternIdx];
				var area = fields[areaIdx];

				if (area == dropRule)
				{
					rules.Add(new LogRule(pattern));
				}
				else
				{
					string description = fields.Length > descIdx ? fields[descIdx] : "";
					string notes = fields.Length > notesIdx ? fields[notesIdx] : "";
					bool isSilent = fields.Length > silentIdx ? fields[silentIdx].StartsWith("-") : false;

					rules.Add(new LogRule(pattern, area, description, notes, isSilent));
				}

				// Rows with fewer than three columns are skipped; rows starting with "#" are
				// already dropped by CsvReader.
				do
				{
					fields = reader.ReadLine();
				}
				while (fields != null && fields.Length < requiredFields);
			}
			while (fields != null);
		}

		private static void BuildDefaultRules()
		{
			// some generic rule
			rules.Add(new LogRule(" ERROR ", "General", "General error", "", false));
		}

		#endregion

		private static void PrintUsage()
		{
			Console.WriteLine("Usage: {0} [options] <log_files>", typeof(LogAnalyzer).Name);
			Console.WriteLine("Options:");
			Console.WriteLine("  -rules <rule_file>  -  Add custom rule file (default: log_analyzer_rules.csv)");
			Console.WriteLine("  -output <filename>  -  Print all output to the file");
			Console.WriteLine("  -verbose  -  Add verbose output");
		}

		private const int patternIdx = 0;
		private const int areaIdx = 1;
		private const int descIdx = 2;
		private const int notesIdx = 3;
		private const int silentIdx = 4;
		private const int requiredFields = 3;
		private const string dropRule = "DROP";
	}

    class FileInfoComparer : IComparer<FileInfo>
    {
        /// <summary>
        /// Names are compared through this shared comparer with case ignored.
        /// </summary>
        private readonly StringComparer stringComparer = BasicStringUtils.IgnoreCaseComparer;

        public int Compare(FileInfo x, FileInfo y)
        {
            return stringComparer.Compare(x.Name, y.Name);
        }
    }

	/// <summary>
	/// One matching rule. A drop rule has only a pattern and suppresses matching lines, while the
	/// other constructor sets the reporting area, description and silent flag.
	/// </summary>
	class LogRule
	{
		public Regex Pattern { get; private set; }
		public string Area { get; private set; }
		public string Description { get; private set; }
		private string Notes { get; set; }  // unused
		public bool IsDrop { get; private set; }
		public bool IsSilent { get; private set; }

		public LogRule(string pattern, string area, string description, string notes, bool isSilent)
		{
			Pattern = new Regex(pattern);
			Area = area;
			Description = description;
			Notes = notes;
			IsSilent = isSilent;
		}

		public LogRule(string pattern)
		{
			Pattern = new Regex(pattern);
			IsDrop = true;
		}

		/// <summary>
		/// Equality and the hash code both come from Pattern's own Equals and GetHashCode, and
		/// these decide which rules share a key in issuesByRule.
		/// </summary>
		private bool Equals(LogRule other)
		{
			if (ReferenceEquals(null, other))
			{
				return false;
			}

			if (ReferenceEquals(this, other))
			{
				return true;
			}

			return Equals(other.Pattern, Pattern);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj))
			{
				return false;
			}

			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			if (obj.GetType() != typeof(LogRule))
			{
				return false;
			}

			return Equals((LogRule)obj);
		}

		public override int GetHashCode()
		{
			return Pattern != null ? Pattern.GetHashCode() : 0;
		}
	}

	class CsvReader
	{
		readonly TextReader reader;

		public CsvReader(string filename)
		{
			this.reader = new StreamReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
		}

		public string[] ReadLine()
		{
			string line = this.ReadNextRealLine();
			if (line == null)
			{
				return null;
			}

			// Splits on every comma without quoting, so a rule pattern cannot itself contain a
			// comma.
			return line.Split(separatorChars);
		}

		private string ReadNextRealLine()
		{
			string line = this.reader.ReadLine();
			// Lines starting with "#" are comments and are skipped entirely.
			while (line != null && line.StartsWith("#"))
			{
				line = this.reader.ReadLine();
			}

			return line;
		}

		private static readonly char[] separatorChars = new[] { ',' };
	}
}
