/*
 * Reads a performance trace already exported to CSV, from a file or standard input, and writes its
 * rows to standard output. Only samples whose time falls within an optional inclusive start/end
 * range are kept. The nested ArgsParser consumes the leading options and the final source
 * argument, and its fields then drive PerfmonParser.Enumerate, which yields the header row first
 * and then each matching sample row. Rows pass through column selection and the parser's Filter
 * before being printed.
 */
using System;
using System.IO;

namespace Ralsalia.Server.Tools.Analysis
{
    /// <summary>
    /// Perform a filtered analysis of a system trace *already collected and processed into CSV form*
    /// </summary>
    /// <remarks>
    /// Filtering can be performed by time or by column. Perform a single call for each filter
    /// detail.
    /// </remarks>
    class PerfmonAnalysis
    {
        /// <summary>
        /// Entry point for analysis. Accepts identification and filtering options via arguments.
        /// </summary>
        /// <param name="args">Filtering/Identification arguments</param>
        public static void Main(string[] args)
        {
            // The constructor also opens the input. Bad arguments either exit the process with -1
            // or, for unparsable times, throw an ApplicationException.
            var myargs = new ArgsParser(args);
            var parser = PerfmonParser.Enumerate(myargs.src, myargs.startTime, myargs.endTime);
            var outStream = Console.Out;
            TableFormatter.ColSelectorByHeader(parser, myargs.IncludeColumn).ForEach(row =>
            {
                row = myargs.Filter(row);
                for (int i = 0; i < row.Length; ++i)
                    outStream.Write("{0},", row[i]);
                outStream.WriteLine();
            });

            outStream.Flush();
        }

        public class ArgsParser : CsvParser.ArgsParser
        {
            /// <summary>
            /// ParseExact gets a null provider, so the current culture's date separator applies. A
            /// value lacking the seconds field fails and is reported as an ApplicationException.
            /// </summary>
            private const string DateFormat = "M/d/yy H:mm:ss";

            /// <summary>
            /// MinValue and MaxValue leave the range unbounded, so omitting either option disables
            /// that side of the filter.
            /// </summary>
            public DateTime startTime = DateTime.MinValue;
            public DateTime endTime = DateTime.MaxValue;

            public ArgsParser(string[] args)
            {
                var idx = 0;
                // Options are consumed until the first argument that does not start with '-' or is
                // exactly "--", which selects standard input as the source.
                while (idx < args.Length && (args[idx].StartsWith("-") && !args[idx].Equals("--")))
                {
                    switch (args[idx].ToLower())
                    {
                        case "-starttime":
                            {
                                try
                                {
                                    // The pre-increment moves to the value argument and the
                                    // following increment steps past it, so each time option
                                    // consumes two entries.
                                    startTime = DateTime.ParseExact(args[++idx], DateFormat, null);
                                    ++idx;
                                }
                                catch (Exception ex)
                                {
                                    throw new ApplicationException("Exception caught while parsing startTime: " + args[idx], ex);
                                }

                                break;
                            }
                        case "-endtime":
                            {
                                try
                                {
                                    endTime = DateTime.ParseExact(args[++idx], DateFormat, null);
                                    ++idx;
                                }
                                catch (Exception ex)
                                {
                                    throw new ApplicationException("Exception caught while parsing endTime: " + args[idx], ex);
                                }
                                break;

                            }
                        default:
                            try
                            {
                                // Any other option goes to the base parser, which returns the
                                // index to resume from.
                                idx = AcceptArg(args, idx);
                            }
                            catch (Exception ex)
                            {
                                Console.Error.WriteLine("Error: {0}", ex.Message);
                                UsageAndExit();
                            }
                            break;

                    }
                }

                // need a file name at the end
                if ((idx + 1) != args.Length)
                {
                    // Exactly one argument must remain after the options. With no arguments idx
                    // stays 0 and 0 + 1 differs from the length 0, and two leftovers fail the
                    // check as well.
                    Console.Error.WriteLine("Unknwon arg");
                    UsageAndExit();
                }

                if (args[idx].Equals("--"))
                {
                    src = Console.In;
                }
                else
                {
                    string inFileName = args[idx];
                    // FileShare.ReadWrite lets the trace be read while another process still has
                    // it open for writing.
                    FileStream fstr = new FileStream(inFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    src = new StreamReader(fstr);
                }
            }

            private static void UsageAndExit()
            {
                Console.WriteLine("Usage: {0} [Options] <perfmon file path>|--", typeof(PerfmonAnalysis).Name);
                Console.WriteLine("\nOptions:");
                Console.WriteLine("-startTime <date+time> - Analysis will start from this date/time. Format must be: \"M/d/yy H:mm:ss\". For example: \"" + DateTime.Now.ToString(DateFormat) +"\"");
                Console.WriteLine("-endTime <date+time> - Analysis will end at this date/time. Format must be: \"M/d/yy H:mm:ss\"");
                Console.WriteLine(GetUsageOptions());
                Environment.Exit(-1);
            }
        }
    }
}
