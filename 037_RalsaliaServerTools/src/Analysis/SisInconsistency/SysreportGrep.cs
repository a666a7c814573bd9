/*
 * Searches the logs of every sysreport zip in a directory for a literal substring and prints each
 * hit prefixed by the archive and log file names. Execute handles archives one at a time: it
 * clears the local temp folder, copies the zip there, extracts it with 7-Zip, and runs
 * GenericLogAnalyzerEngine over the two log folders with this object as acceptor. Accept tests
 * each line with IndexOf under the chosen comparison and writes matches under a lock. TearDown
 * ends the process.
 */
using System;
using System.Linq.Expressions;
using System.Threading;
using System.Data.SqlClient;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using System.Diagnostics.Eventing;
using System.Diagnostics;

namespace Ralsalia.Server.Tools.Analysis.SisInconsistency
{
    [DevTool("Analysis", "Grep over sysreport")]
    public class SysreportGrep : ILogEventAcceptor
    {
        public const string SysreportExt = ".zip";
        public const string SevenZipCmd = @"c:\Program Files\7-Zip\7z.exe";
        /// <summary>
        /// {0} is the output directory and {1} the archive. There is no entry list, so the whole
        /// archive is extracted.
        /// </summary>
        public const string SevenZipCmdParams = @"x -o""{0}"" ""{1}""";

        public const string ManagementServerLogs = "ManagementServerLogs";
        public const string ServerLogs = "ServerLogs";

        private object outputLock = new object();

        private int numThreads = 8;
        private System.IO.TextWriter outputStream;

        private string basicPattern;
        /// <summary>
        /// Ordinal by default, and -i switches to OrdinalIgnoreCase. The pattern is matched as a
        /// plain substring, not a regex.
        /// </summary>
        private StringComparison comparison = StringComparison.Ordinal;

        private static IFileSystem fs = new NasFileSystem(ToolsEntryPoint.ThreadPool);

        /// <summary>
        /// The random suffix is 0 to 999 and is chosen per instance. The folder is deleted before
        /// each archive and at teardown.
        /// </summary>
        private string localTemp = "c:\\temp\\sysreport_analysis." + new Random().Next(1000);
        private string sysreportArea;

        private DateTime startTime = DateTime.MinValue;

        /// <summary>
        /// Name of the archive being parsed, used as the output prefix.
        /// </summary>
        string current = "";

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                PrintUsage();
            }
            else
            {
                new SysreportGrep().Execute(args);
            }
        }

        /// <summary>
        /// After the options come two arguments: the pattern, then the sysreport directory.
        /// </summary>
        private void Execute(string[] args)
        {
            int idx = ParseOptions(args);
            basicPattern = args[idx++];
            this.sysreportArea = args[idx++];

            if (!fs.IsDir(this.sysreportArea))
            {
                Console.WriteLine("ERROR: Unable to find '{0}' - please provide correct path", this.sysreportArea);
                return;
            }

            Sis.ConsoleSignalHandler.Register(this.OnInterrupt);

            foreach (var sysreport in fs.EnumerateDirectoryContents(this.sysreportArea))
            {
                if (ShouldBeProcessed(sysreport))
                {
                    string targetDir = StringUtils.ConcatPath(localTemp, StripExt(sysreport.Name));
                    Console.WriteLine("Processing sysreport: {0}", sysreport.Name);
                    PrepareForLocalProcessing(sysreport.Name, targetDir);
                    // Set after extraction and before parsing, so every hit from this archive
                    // carries its name.
                    this.current = sysreport.Name;
                    ParseLogs(targetDir);                    
                }
            }

            TearDown();
        }

        private void ParseLogs(string targetDir)
        {
            string[] logsDirs = new string[] { StringUtils.ConcatPath(targetDir, ServerLogs), StringUtils.ConcatPath(targetDir, ManagementServerLogs) };
            GenericLogAnalyzerEngine logAnalyzerEngine = new GenericLogAnalyzerEngine(logsDirs, "", this) { NumThreads = this.numThreads, StartTime = startTime };
            logAnalyzerEngine.ParseLogs();
        }


        /// <summary>
        /// Wipes the temp root, copies the archive into it, and extracts from the local copy. The
        /// copy sits beside its extract folder, for example localTemp\srv01.zip next to
        /// localTemp\srv01.
        /// </summary>
        private void PrepareForLocalProcessing(string sysreportZip, string targetDir)
        {
            fs.DeleteDir(new FileProperties() { path = localTemp}, true);
            fs.CopyFile(new FileProperties(){ path = StringUtils.ConcatPath(this.sysreportArea, sysreportZip) }, StringUtils.ConcatPath(localTemp, sysreportZip));
            ExtractSysreport(StringUtils.ConcatPath(localTemp, sysreportZip), targetDir);
        }

        private void ExtractSysreport(string zip, string targetDir)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = SevenZipCmd;
            startInfo.Arguments = string.Format(SevenZipCmdParams, targetDir, zip);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            Process proc = Process.Start(startInfo);
            proc.WaitForExit();
        }

        /// <summary>
        /// Accepts plain files ending in .zip, in any case, with both timestamps at or after
        /// startTime. MinValue admits all of them.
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
            Console.WriteLine("Usage: {0} [options] <pattern> <sysreports>", typeof(SysreportGrep).Name);
            Console.WriteLine("Options:");
            Console.WriteLine("-toFile <file>  - produce output to file");
            Console.WriteLine("-threads  - define number of worker threads (default: 4)");
            Console.WriteLine("-i  - ignore case");
            Console.WriteLine("-v  - verbose output");
            Console.WriteLine("-startTime - only process events later then specified time (yyyy-MM-dd HH:mm)");
        }

        /// <summary>
        /// Stops at the first argument that is not a known option and returns its index, which must
        /// be the pattern. Here only -v turns on verbose output.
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
                    case "-tofile":
                        {
                            value = args[++idx];
                            outputStream = new System.IO.StreamWriter(value);
                            Console.WriteLine("Using output file: {0}", value);
                            ++idx;
                            break;
                        }
                    case "-i":
                        {
                            this.comparison = StringComparison.OrdinalIgnoreCase;
                            ++idx;
                            break;
                        }
                    case "-v":
                        {
                            GenericLogAnalyzerEngine.Verbose = true;
                            ++idx;
                            break;
                        }
                    case "-starttime":
                        {
                            // Requires the exact yyyy-MM-dd HH:mm:ss form. A mismatch throws
                            // FormatException out of Execute.
                            startTime = DateTime.ParseExact(args[++idx], "yyyy-MM-dd HH:mm:ss", null);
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
        /// Flushes the output file without closing it and removes the temp root. It then calls
        /// Environment.Exit(1), so the process ends with code 1 whenever TearDown runs.
        /// </summary>
        private void TearDown()
        {
            if (this.outputStream != null)
            {
                this.outputStream.Flush();
            }

            fs.DeleteDir(new FileProperties() { path = localTemp }, true);

            Environment.Exit(1);
        }

        /// <summary>
        /// Registered in Execute as the console signal handler.
        /// </summary>
        private void OnInterrupt()
        {
            TearDown();
            Environment.Exit(1);
        }
        #endregion

        #region Parse logic

        /// <summary>
        /// Takes any line containing basicPattern. The lock keeps each output line whole under
        /// concurrent calls. Failures are reported with the first 25 characters of the line and the
        /// context.
        /// </summary>
        public void Accept(string context, string line)
        {
            try
            {
                if (line.IndexOf(basicPattern, comparison) >= 0)
                {
                    bool lockTaken = false;
                    try {
                        Monitor.Enter(outputLock, ref lockTaken);
                        WriteOutput(StringUtils.GetFileName(context), line);
                    }
                    finally
                    {
                        if (lockTaken) Monitor.Exit(outputLock);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLine("Failed to parse line \"{0}...\" at {1}: {2}", line.Length > 25 ? line.Substring(0, 25) : line, context, ex.Message);
            }
        }

        private void WriteLine(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }

        /// <summary>
        /// Each hit is written as archive:logfile - line, to the -toFile writer if set, otherwise
        /// to the console.
        /// </summary>
        private void WriteOutput(string context, string line)
        {
            if (outputStream != null)
            {
                outputStream.WriteLine("{0}:{1} - {2}", this.current, context, line);
            }
            else
            {
                Console.WriteLine("{0}:{1} - {2}", this.current, context, line);
            }
        }
        #endregion
    }
}
