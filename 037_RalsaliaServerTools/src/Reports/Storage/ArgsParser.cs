/*
 * Reads the report tool's command-line arguments into settings, checks them, prepares the output
 * directory, and then serves as the shared logger. The constructor sets every default, lets
 * ParseArguments override them, validates them in ParameterSanity, creates the output folder and
 * opens the log file, in that order. Any invalid input goes through PrintUsage, which ends the
 * process, so a constructed instance always holds a storage path that exists and an output
 * directory. Message is the logging method: it writes to the log file once it is open and falls
 * back to the console otherwise.
 */
using System;
using System.IO;

namespace Ralsalia.Server.Tools.Reports.Storage
{
    // parsing arguments of the report
    public class ArgsParser
    {
        /// <summary>
        /// Upper limit applied to the -threadscount value by InitThreadsCount.
        /// </summary>
        public const int MaxNumberOfThreads = 64;
        public bool ShowAdditionalFlags { get; set; }
        public String StoragePath { get; set; }
        public String OutputDir { get; set; }
        public String OutputLogFileName { get; set; }
        public int SamplesNumber { get; set; }
        public bool ShowFileNames { get; set; }
        public bool ScanAllVolumes { get; set; }
        public bool CombineAllVolumes { get; set; }
        public int NumberOfCvdsToProcessPerVolume { get; set; }
        public int ThreadsCount { get; set; }
        public StreamWriter OutputStream { get; set; }

        public ArgsParser(string[] args)
        {
            ShowAdditionalFlags = false;
            StoragePath = null;
            OutputDir = null;
            OutputLogFileName = "StorageReports.log";
            SamplesNumber = 5;
            ShowFileNames = true;
            ScanAllVolumes = true;
            CombineAllVolumes = true;
            ThreadsCount = 20;
            OutputStream = null;
            // -1 is the default and the only negative value ParameterSanity accepts; the usage
            // text describes this default as all cvds.
            NumberOfCvdsToProcessPerVolume = -1;

            // Parsing must precede validation, and validation must precede folder and file
            // creation, so nothing is created on disk for rejected arguments.
            ParseArguments(args);
            ParameterSanity();
            CheckIfOutputFolderExist();
            CreateOutputStream();
        }

        /// <summary>
        /// Each failed check calls PrintUsage, which exits, so only the first failing check in this
        /// order is reported.
        /// </summary>
        private void ParameterSanity()
        {
            if (StoragePath == null)
            {
                PrintUsage("Storage path is missing, please provide a valid path to a valid Mirage volume...");
            }
            else if (!Directory.Exists(StoragePath))
            {
                PrintUsage("storage root not found");
            }
            if (OutputDir == null)
            {
                PrintUsage("Output path is missing, please provide a directory for the reports...");
            }
            if (SamplesNumber < 0)
            {
                PrintUsage("Number of samples must be non-negative number...");
            }
            if (NumberOfCvdsToProcessPerVolume < 0 && NumberOfCvdsToProcessPerVolume != -1)
            {
                PrintUsage("Number of Cvds to process per volume must be non-negative number...");
            }
            if (ThreadsCount < 1)
            {
                PrintUsage("ThreadsCount must be positive int...");
            }
        }

        /// <summary>
        /// Always ends the process with exit code -1, including for the help requests; hidden flags
        /// are listed only when ShowAdditionalFlags was set by -all.
        /// </summary>
        private void PrintUsage(string error)
        {
            Console.WriteLine("This utility creates a report on cvd's included in EvteTo Mirage storage.");
            Console.WriteLine("Usage: {0} [Parameters]", typeof (StorageReports).Name);
            Console.WriteLine("Parameters:");
            Console.WriteLine(" -storagePath <path>              Path to any EvteTo Mirage storage root");
            Console.WriteLine(" -outputDir <path>                Path to output directory where all output files will be created");
            Console.WriteLine("Optional Parameters:");
            Console.WriteLine(" -samplesNumber <number>          Number of sample files, which are sampled by the tool and exported to the outpud table [default - 5 samples]");
            Console.WriteLine(" -hideFileNames                   Report will display '***' instead of full-path samples, otherwise, will display the real full-path [default - show file names]");
            Console.WriteLine(" -thisVolumeOnly                  Report will be collected for the supplied volume only [default - all volumes]");
            Console.WriteLine(" -numberOfCvdsPerVolume <number>  Report will be collected for this number of random cvds on each volume [default - all cvds]");
            if (this.ShowAdditionalFlags)
            {
                Console.WriteLine("Hidden parameters:");
                Console.WriteLine(" -threadsCount <count>   Number of executing threads [default - 20 threads].");
                Console.WriteLine(" -SeparateVolumes        Report will be generated for all the volumes together [default - all volumes in the same report]");
            }
            if (error != null)
            {
                // The colour is reset to gray after the error so later console output is not
                // printed in red.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine();
                Console.WriteLine("Error: " + error + "\n");
                Console.ForegroundColor = ConsoleColor.Gray;
            }
            Console.WriteLine();
            Environment.Exit(-1);
        }

        /// <summary>
        /// Flag names are lowercased before matching, so they are case-insensitive, while values
        /// are read from the original args and keep their case.
        /// </summary>
        private void ParseArguments(string[] args)
        {
            int i = 0;
            // With no arguments, usage is printed and the process exits.
            if (args.Length == 0)
            {
                PrintUsage(null);
                return;
            }

            while (i < args.Length)
            {
                string arg = ToolsEntryPoint.FixScpecialCharacters(args[i].ToLowerInvariant());
                switch (arg)
                {
                    case "-storagepath":
                        {
                            // Each value-taking flag uses two entries: the first increment skips
                            // the flag and args[i++] reads the value and moves past it; for
                            // example {"-storagePath", "D:\\s", "-hideFileNames"} sets StoragePath
                            // from index 1, continues at index 2, and finishes at 3.
                            i++;
                            StoragePath = args[i++];
                            break;
                        }
                    case "-outputdir":
                        {
                            i++;
                            OutputDir = args[i++];
                            break;
                        }
                    case "-samplesnumber":
                        {
                            i++;
                            SamplesNumber = int.Parse(args[i++]);
                            break;
                        }
                    case "-hidefilenames":
                        {
                            // Switch flags take no value, so they advance by one entry only.
                            i++;
                            ShowFileNames = false;
                            break;
                        }
                    case "-thisvolumeonly":
                        {
                            i++;
                            ScanAllVolumes = false;
                            break;
                        }
                    case "-separatevolumes":
                        {
                            i++;
                            CombineAllVolumes = false;
                            break;
                        }
                    case "-numberofcvdspervolume":
                        {
                            i++;
                            NumberOfCvdsToProcessPerVolume = int.Parse(args[i++]);
                            break;
                        }
                    case "-threadscount":
                        {
                            i++;
                            // Values above the cap are clamped here, while zero or negative counts
                            // are passed through and then rejected by ParameterSanity.
                            ThreadsCount = InitThreadsCount(int.Parse(args[i++]));
                            break;
                        }
                    case "-all":
                        {
                            i++;
                            ShowAdditionalFlags = true;
                            PrintUsage(null);
                            break;
                        }
                    case "/?":
                        {
                            i++;
                            ShowAdditionalFlags = false;
                            PrintUsage(null);
                            break;
                        }
                    default:
                        PrintUsage(string.Format("Unexpected parameter: {0}", args[i]));
                        break;
                }
            }
        }


        /// <summary>
        /// Returns the smaller of the request and MaxNumberOfThreads, so 100 becomes 64 and 8 stays
        /// 8.
        /// </summary>
        private static int InitThreadsCount(int numOfThreads)
        {
            return numOfThreads <= MaxNumberOfThreads ? numOfThreads : MaxNumberOfThreads;
        }

        /// <summary>
        /// Runs after ParameterSanity, so OutputDir is non-null; Directory.CreateDirectory also
        /// creates any missing parent directories.
        /// </summary>
        public void CheckIfOutputFolderExist()
        {
            if (!Directory.Exists(OutputDir))
            {
                Directory.CreateDirectory(OutputDir);
            }
        }

        private void CreateOutputStream()
        {
            if (OutputDir != null && OutputLogFileName != null)
            {
                // The log file is OutputDir combined with StorageReports.log, and this
                // StreamWriter constructor overwrites a file that already exists.
                OutputStream = new StreamWriter(Path.Combine(OutputDir, OutputLogFileName));
            } 
        }

        /// <summary>
        /// Formats fmt with args and prefixes the hour, minute and second in brackets.
        /// </summary>
        public void Message(bool isErrorMessage, String fmt, params object[] args)
        {
            // Locking serialises callers on different threads, so lines never interleave and each
            // red colour change is paired with its reset.
            lock (this)
            {
                // before message string fill the time
                var msg = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + string.Format(fmt, args);

                if (OutputStream == null)
                {
                    if (isErrorMessage)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine(msg);
                        Console.ForegroundColor = ConsoleColor.Gray;
                    }
                    else
                    {
                        Console.WriteLine(msg);
                    }
                }
                else
                {
                    // isErrorMessage only affects console colour; in the file, error and normal
                    // lines look the same.
                    OutputStream.WriteLine(msg);
                    // Flushing after every line keeps the file current even if the process ends
                    // without the writer being closed.
                    OutputStream.Flush();
                }
            }
        }
    }
}
