/*
 * Scans sysreport archives for storage inconsistency log lines and emits one structured record per
 * hit. Execute walks the sysreport directory. For each qualifying zip it clears the local temp
 * area, extracts only the two log folders with 7-Zip, and passes those folders to
 * GenericLogAnalyzerEngine with this tracker as the line acceptor. Accept tries each line against
 * the acceptors in array order, and the first whose filter and regex both match turns it into a
 * LogEvent. That event is stamped with the current source and server and written to CSV, a
 * database or the console.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using System.Diagnostics;
using System.IO;
using Ralsalia.Common.Signatures;


namespace Ralsalia.Server.Tools.Analysis.SisInconsistency
{
    /// <summary>
    /// One parsed log hit. Each Convert fills only the fields its pattern captures, so the rest
    /// keep their defaults: empty strings, zero or null. Ordering compares time alone, so events
    /// with equal timestamps compare as equal.
    /// </summary>
    internal class LogEvent : IComparable<LogEvent>
    {
        public DateTime time;
        public long size;
        public long cvd;
        public Signature dataSig;
        public Signature metaSig;
        public string line;
        public string path = "";

        /// <summary>
        /// Classification fields set by the acceptors. Accept fills in source and server, not
        /// Convert.
        /// </summary>
        public string corruptionType = "";
        public string corruptionArea = "";
        public string source = "";
        public string server = "";
        public string volume = "";

        public LogEvent(DateTime time, string line)
        {
            this.time = time;
            this.line = line;
        }

        public int CompareTo(LogEvent other)
        {
            return this.time.CompareTo(other.time);
        }
    }

    /// <summary>
    /// Pairs a cheap substring pre-check with a regex. ParseLine calls MatchesFilter first, runs
    /// Match only on lines that pass, and calls Convert only on a successful match.
    /// </summary>
    internal abstract class BaseAcceptor
    {
        protected readonly string filter;
        protected readonly Regex pattern;

        public abstract LogEvent Convert(string line, Match match);

        protected BaseAcceptor(string filter, Regex pattern)
        {
            this.filter = filter;
            this.pattern = pattern;
        }

        /// <summary>
        /// This is ordinal, case-sensitive containment. A filter that differs in case from the log
        /// text rejects the line before the regex is tried.
        /// </summary>
        public virtual bool MatchesFilter(string line)
        {
            return line.Contains(this.filter);
        }

        public virtual Match Match(string line)
        {
            return this.pattern.Match(line);
        }
    }

    [DevTool("Analysis", "Tracks and filters SIS inconsistency events")]
    public class SisInconsistencyTracker : ILogEventAcceptor
    {
        /// <summary>
        /// Folder names inside an extracted sysreport. ParseLogs reads ServerLogs and
        /// ManagementServerLogs, and ExtractSysreport pulls only those two entries.
        /// </summary>
        public const string SysreportExt = ".zip";
        public const string ManagementServerLogs = "ManagementServerLogs";
        public const string ServerLogs = "ServerLogs";
        public const string ServerDB = "ServerDB";
        public const string ExportedMirageDb = "ExportedMirageDB.csv";
        public const string SevenZipCmd = @"c:\Program Files\7-Zip\7z.exe";
        /// <summary>
        /// Format slots: {0} is the output directory, {1} the archive path, and {2} the list of
        /// entries to extract.
        /// </summary>
        public const string SevenZipCmdParams = "x -o\"{0}\" \"{1}\" {2}";

        /// <summary>
        /// Substring filters for the acceptors. Four acceptors share the first one, so their
        /// regexes decide among them.
        /// </summary>
        private const string SisInconsistency = "SIS inconsistency";
        private const string FileNotFound = "FileNotFoundException";
        private const string TemporaryBlockingOperations = "Temporarly blocking operations";

        /// <summary>
        /// The three captured path parts after SIS\ are joined into one signature string. For
        /// example, SIS\ab\cd\ef12 gives ab + cd + ef12 = abcdef12.
        /// </summary>
        static readonly Regex PotentialSisInconsistencyPattern = new Regex(@"Potential SIS inconsistency - unable to decrement ref count for signature: SIS\\(\w+)\\(\w+)\\(\w+)");
        static readonly Regex MissingSisEntryPattern = new Regex(@"Internal SIS inconsistency Path is \'SIS\\(\w+)\\(\w+)\\(\w+)\'");
        static readonly Regex BadPointerSisInconsistencyPattern = new Regex(@"Internal SIS inconsistency, cannot get data for existing signature: SIS\\(\w+)\\(\w+)\\(\w+)");
        static readonly Regex VolumeInconsistencyPattern = new Regex(@"Internal SIS inconsistency Volume (.+) might have data inconsistencies");
        /// <summary>
        /// Captures the path, a decimal size and a signature. The size group is digits only, so
        /// long.Parse fails only on values beyond the long range, and Accept reports that
        /// exception.
        /// </summary>
        static readonly Regex MissingPointerPattern = new Regex(@"System.IO.FileNotFoundException: Failed opening file \'(.+)\' with size (\d+) and signature (\w+).");
        static readonly Regex TemporaryBlockingOperationsPattern = new Regex(@"Temporarly blocking operations of file-system '(.+)\' due to error");

        private TextWriter outputStream;
        private SqlConnection dbConnection;
        /// <summary>
        /// Order matters here. ParseLine returns the first acceptor that matches, so a line yields
        /// at most one event.
        /// </summary>
        private BaseAcceptor[] ParseAcceptors
                                = new BaseAcceptor[] {
                                    new BadPointerSisInconsistencyAcceptor(),
                                    new MissingSisEntryAcceptor(),
                                    new PotentialSisInconsistencyAcceptor(),
                                    new VolumeInconsistencyAcceptor(),
                                    new MissingPointerAcceptor(),
                                    new TemporaryBlockingOperationsAcceptor()};

        private object outputLock = new object();

        /// <summary>
        /// Worker count handed to the log engine. The default is 8 here, and -threads overrides it.
        /// </summary>
        private int numThreads = 8;
        private string sysreportArea;
        /// <summary>
        /// MinValue means no time filter, since every timestamp is at or after it.
        /// </summary>
        private DateTime startTime = DateTime.MinValue;
        /// <summary>
        /// The random suffix is 0 to 999 and is chosen once per instance, so separate runs usually
        /// get different temp folders.
        /// </summary>
        private readonly string localTemp = "c:\\temp\\sysreport_analysis." + new Random().Next(1000);
        /// <summary>
        /// Built once from localTemp, so the same folder is removed before each extraction and at
        /// teardown.
        /// </summary>
        private readonly FileProperties localTempProperties;

        /// <summary>
        /// Static file system used to check the input directory, list archives and delete the temp
        /// folder. It is built on the tools thread pool.
        /// </summary>
        private static IFileSystem fs = new NasFileSystem(ToolsEntryPoint.ThreadPool);

        /// <summary>
        /// Per-sysreport context that Accept copies into each event. Execute and ParseLogs set it
        /// before the engine runs.
        /// </summary>
        string currentSource = "";
        string currentServer = "";

        public SisInconsistencyTracker()
        {
            this.localTempProperties = new FileProperties() { path = localTemp };
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                PrintUsage();
            }
            else
            {
                new SisInconsistencyTracker().Execute(args);
            }
        }

        /// <summary>
        /// Options come first, and the next argument is the sysreport directory. Archives are
        /// handled one at a time in three steps: clear temp, extract, parse. TearDown runs after
        /// the loop or from the interrupt handler.
        /// </summary>
        private void Execute(string[] args)
        {
            int idx = ParseOptions(args);
            this.sysreportArea = args[idx++];

            if (!fs.IsDir(this.sysreportArea))
            {
                Console.WriteLine("ERROR: Unable to find '{0}' - please provide correct path", this.sysreportArea);
                return;
            }

            // Registered after the path check, so an interrupt mid-run still flushes output,
            // closes the DB connection and deletes the temp folder.
            Sis.ConsoleSignalHandler.Register(this.OnInterrupt);

            // The header is written once, before any sysreport, and only when -toCsv set a writer.
            WriteHeader();

            foreach (var sysreport in fs.EnumerateDirectoryContents(this.sysreportArea))
            {
                if (ShouldBeProcessed(sysreport))
                {
                    this.currentServer = ExtractServerName(sysreport.Name); 
                    // Each archive gets its own subfolder. For example, srv01.zip extracts under
                    // localTemp\srv01.
                    string targetDir = StringUtils.ConcatPath(localTemp, StripExt(sysreport.Name));
                    Console.WriteLine("Processing sysreport: {0}", sysreport.Name);
                    PrepareForLocalProcessing(sysreport.Name, targetDir);
                    ParseLogs(targetDir);
                    ParseDb(targetDir);
                }
            }

            TearDown();
        }

        /// <summary>
        /// currentSource is set first so every event from these folders is tagged logs. The thread
        /// count and the startTime cutoff are passed on to the engine.
        /// </summary>
        private void ParseLogs(string targetDir)
        {
            this.currentSource = "logs";
            string[] logsDirs = new string[] { StringUtils.ConcatPath(targetDir, ServerLogs), StringUtils.ConcatPath(targetDir, ManagementServerLogs) };
            GenericLogAnalyzerEngine logAnalyzerEngine = new GenericLogAnalyzerEngine(logsDirs, "", this) { NumThreads = this.numThreads, StartTime = startTime };
            logAnalyzerEngine.ParseLogs();
        }

        private void ParseDb(string targetDir)
        {
            this.currentSource = "db";
        }

        /// <summary>
        /// Runs 7-Zip's x command with no window and blocks until it exits, so the folders are
        /// complete before ParseLogs reads them. The archive is read in place from the sysreport
        /// area.
        /// </summary>
        private void ExtractSysreport(string zip, string targetDir)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = SevenZipCmd;
            // With target T and zip Z the arguments become x -o"T" "Z" ServerLogs
            // ManagementServerLogs, which limits extraction to those two entries.
            startInfo.Arguments = string.Format(SevenZipCmdParams, targetDir, zip, string.Format("{0} {1}",ServerLogs, ManagementServerLogs));
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            Process proc = Process.Start(startInfo);
            proc.WaitForExit();
        }

        /// <summary>
        /// Deleting the whole temp root first means only the current sysreport's extract is on
        /// local disk at any time.
        /// </summary>
        private void PrepareForLocalProcessing(string sysreportZip, string targetDir)
        {
            fs.DeleteDir(this.localTempProperties, true);
            ExtractSysreport(StringUtils.ConcatPath(this.sysreportArea, sysreportZip), targetDir);
        }

        /// <summary>
        /// Accepts plain files ending in .zip, in any case, whose creation and modification times
        /// are both at or after startTime.
        /// </summary>
        private bool ShouldBeProcessed(FileEntryInfo dirEntry)
        {
            if (dirEntry.IsDir)
            {
                return false;
            }

            if (!dirEntry.Name.EndsWith(SysreportExt, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return (dirEntry.CreateTime >= startTime) && (dirEntry.ModifyTime >= startTime);
        }

        /// <summary>
        /// Takes the text before the first dot. If that text has a hyphen, it returns the part
        /// between the first and second hyphen. So site-srv01.zip gives srv01, srv01.zip gives
        /// srv01, and a-b-c.zip gives b.
        /// </summary>
        private string ExtractServerName(string sysreportZip)
        {
            string serverName = sysreportZip.Split(new char[] { '.' })[0];
            return serverName.Contains("-") ? serverName.Split(new char[] { '-' })[1] : serverName;
        }

        /// <summary>
        /// Removes only the last extension, so a.b.zip gives a.b. A name with no dot is returned
        /// unchanged.
        /// </summary>
        private string StripExt(string sysreportZip)
        {
            var idx = sysreportZip.LastIndexOf('.');
            if (idx == -1)
            {
                return sysreportZip;
            }
            else
            {
                return sysreportZip.Substring(0, idx);
            }
        }

        #region Program termination
        private static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} [options] <logs>", typeof(SisInconsistencyTracker).Name);
            Console.WriteLine("Options:");
            Console.WriteLine("-toCsv <file or stdout>- produce output to CSV file");
            Console.WriteLine("-toDb <db> - produce output DB");
            Console.WriteLine("-threads - define number of worker threads (default: 4)");
            Console.WriteLine("-startTime - only process events later then specified time (yyyy-MM-dd HH:mm)");
            Console.WriteLine("-v, -verbose  - print debug information to stdout");
        }

        /// <summary>
        /// Consumes known options from the front, each with its value where one is needed. It stops
        /// at the first argument that is not a known option and returns its index, so one such
        /// argument must follow the options. Options match in any case because of ToLower.
        /// </summary>
        private int ParseOptions(string[] args)
        {
            int idx = 0;
            bool done = false;

            while (!done)
            {
                string value;
                switch (args[idx].ToLower())
                {
                    case "-threads":
                        {
                            this.numThreads = int.Parse(args[++idx]);
                            ++idx;
                            break;
                        }
                    case "-tocsv":
                        {
                            value = args[++idx];
                            // The value stdout selects the console writer instead of a file.
                            this.outputStream = 
                                value.Equals("stdout") ? Console.Out : (TextWriter)new StreamWriter(value);
                            Console.WriteLine("Using output file: {0}", value);
                            ++idx;
                            break;
                        }
                    case "-todb":
                        {
                            // The connection is kept for WriteOutput, which uses it only when no
                            // CSV writer is set.
                            dbConnection = SisInconsistencyAnalysisUtils.CreateSqlConnection(args[++idx]);
                            ++idx;
                            break;
                        }
                    case "-starttime":
                        {
                            // The value must match yyyy-MM-dd HH:mm:ss exactly. The null provider
                            // means the current culture is used.
                            startTime = DateTime.ParseExact(args[++idx], "yyyy-MM-dd HH:mm:ss", null);
                            ++idx;
                            break;
                        }
                    case "-v":
                    case "-verbose":
                        {
                            GenericLogAnalyzerEngine.Verbose = true;
                            ++idx;
                            break;
                        }
                    default:
                        done = true;
                        break;
                }
            }

            return idx;
        }


        /// <summary>
        /// Flushes the CSV writer but does not close it, closes the DB connection if there is one,
        /// and removes the temp root.
        /// </summary>
        private void TearDown()
        {
            if (this.outputStream != null)
            {
                this.outputStream.Flush();
            }
            
            if (dbConnection != null)
            {
                dbConnection.Close();
            }

            fs.DeleteDir(this.localTempProperties, true);
        }

        /// <summary>
        /// Cleans up, then ends the process with exit code 1.
        /// </summary>
        private void OnInterrupt()
        {
            TearDown();
            Environment.Exit(1);
        }
        #endregion

        #region Parse logic

        /// <summary>
        /// Called for each log line. Parsing runs outside the lock, and only the write is
        /// serialized on outputLock, so records from concurrent callers do not interleave. Any
        /// exception, such as a size that overflows long, is caught and reported with up to 25
        /// characters of the line, so one bad line does not stop the run.
        /// </summary>
        public void Accept(string context, string line)
        {
            try
            {
                LogEvent logEvent = ParseLine(line);
                if (logEvent != null)
                {
                    logEvent.source = this.currentSource;
                    logEvent.server = this.currentServer;    
                        
                    bool lockTaken = false;
                    try {
                        Monitor.Enter(outputLock, ref lockTaken);
                        WriteOutput(logEvent);
                    }
                    finally
                    {
                        if (lockTaken) Monitor.Exit(outputLock);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLine("Failed to parse line \"{0}...\": {1}", line.Length > 25 ? line.Substring(0, 25) : line, ex.Message);
            }
        }

        /// <summary>
        /// The first acceptor whose filter and regex both match wins. Null means no acceptor wanted
        /// the line.
        /// </summary>
        private LogEvent ParseLine(string line)
        {
            foreach (var acceptor in this.ParseAcceptors)
            {
                if (acceptor.MatchesFilter(line))
                {
                    var match = acceptor.Match(line);
                    if (match.Success)
                    {
                        return acceptor.Convert(line, match);
                    }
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
        /// Exactly one sink is used: CSV if set, otherwise the DB, otherwise the raw line is
        /// printed.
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
        #endregion


        #region Specific parse operations

        private class PotentialSisInconsistencyAcceptor : BaseAcceptor
        {
            public PotentialSisInconsistencyAcceptor() : 
                base(SisInconsistency, PotentialSisInconsistencyPattern) { }

            /// <summary>
            /// The time comes from the timestamp parsed out of the line itself.
            /// </summary>
            public override LogEvent Convert(string line, Match match)
            {
                return new LogEvent(GenericLogAnalyzerEngine.ExtractTimestamp(line), line) { corruptionArea = "SIS", corruptionType = "Missing SIS entry on delete", dataSig = new Signature(match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value) };
            }
        }

        private class MissingSisEntryAcceptor : BaseAcceptor
        {
            public MissingSisEntryAcceptor() : 
                base(SisInconsistency, MissingSisEntryPattern) { }

            public override LogEvent Convert(string line, Match match)
            {
                return new LogEvent(GenericLogAnalyzerEngine.ExtractTimestamp(line), line) { corruptionArea = "SIS", corruptionType = "Missing data", dataSig = new Signature(match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value) };
            }
        }

        private class BadPointerSisInconsistencyAcceptor : BaseAcceptor
        {
            public BadPointerSisInconsistencyAcceptor() : 
                base(SisInconsistency, BadPointerSisInconsistencyPattern) { }

            public override LogEvent Convert(string line, Match match)
            {
                return new LogEvent(GenericLogAnalyzerEngine.ExtractTimestamp(line), line) { corruptionArea = "SIS", corruptionType = "Missing data", dataSig = new Signature(match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value) };
            }
        }

        private class VolumeInconsistencyAcceptor : BaseAcceptor
        {
            public VolumeInconsistencyAcceptor() : 
                base(SisInconsistency, VolumeInconsistencyPattern) { }

            /// <summary>
            /// Only the volume text is captured, so dataSig stays null for this kind of event.
            /// </summary>
            public override LogEvent Convert(string line, Match match)
            {
                return new LogEvent(GenericLogAnalyzerEngine.ExtractTimestamp(line), line) { corruptionArea = "SIS", corruptionType = "General", volume = match.Groups[1].Value };   
            }
        }

        private class MissingPointerAcceptor : BaseAcceptor
        {
            public MissingPointerAcceptor() : 
                base(FileNotFound, MissingPointerPattern) { }

            /// <summary>
            /// The time is DateTime.MinValue rather than a parsed timestamp, so CompareTo orders
            /// these events before any timestamped one.
            /// </summary>
            public override LogEvent Convert(string line, Match match)
            {
                return new LogEvent(DateTime.MinValue, line) { corruptionArea = "CVD", corruptionType = "Missing pointer", path = match.Groups[1].Value, size = long.Parse(match.Groups[2].Value), dataSig = new Signature(match.Groups[3].Value) };
            }
        }

        private class TemporaryBlockingOperationsAcceptor : BaseAcceptor
        {
            public TemporaryBlockingOperationsAcceptor() :
                base(TemporaryBlockingOperations, TemporaryBlockingOperationsPattern) { }

            public override LogEvent Convert(string line, Match match)
            {
                // No corruptionArea is set, so it stays the empty string. The captured file-system
                // name goes into volume.
                return new LogEvent(GenericLogAnalyzerEngine.ExtractTimestamp(line), line) { corruptionType = "Outage", volume = match.Groups[1].Value };
            }
        }

        #endregion
    }
}
