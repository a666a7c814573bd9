/*
 * Reads a dump of server subtransactions and prints workload statistics to the console as
 * comma-separated text. Main first runs ParseOptions, which stores every option in static fields.
 * It then opens the named file or standard input and takes one of three paths: hourly counts and
 * durations grouped by end hour (-stats), a raw dump of the parsed rows (-dumpOnly), or a full
 * analysis through an instance. The full analysis parses the input once into subTransactions and
 * then runs per-type passes, each of which rebuilds currentCumulativeData. The daily pass reads
 * that field, so it must run right after the steady-state pass. Usage prints help and ends the
 * process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Admin;
using TransactionType = Ralsalia.Server.Tools.Analysis.SubTransaction.TransactionType;

namespace Ralsalia.Server.Tools.Analysis
{
    [DevTool("Analysis", "Load and acivity analysis of EvteTo Mirage clients based on server transactions")]
	public class WorkloadAnalysis
	{
	    #region member variables
        /// <summary>
        /// These four type codes are mutable statics because -oldTransactionType swaps three of
        /// them for the older enum values before the analysis reads them; the app-layer code is
        /// never swapped.
        /// </summary>
        public static int TransactionTypeDayZero = (int)TransactionType.Day0;
        public static int TransactionTypeSteadyState = (int)TransactionType.SteadyState;
        public static int TransactionTypeUpdateBaseImage = (int)TransactionType.BitDownload;
        public static int TransactionTypeUpdateAppLayer = (int)TransactionType.AppLayerRefDownload;

        private static bool oldTransactionType        = false;
        private static bool extendedOutput            = false;
        /// <summary>
        /// The defaults span the whole DateTime range and are handed to the parser as the time
        /// bounds.
        /// </summary>
        private static DateTime startTime             = DateTime.MinValue;
        private static DateTime endTime               = DateTime.MaxValue;
        private static bool dumpOnly                  = false;
        private static bool shortStats                = false;
        /// <summary>
        /// Stays null unless -exclude is given, and is passed to the parser unchanged.
        /// </summary>
        private static int[] cvdExcludeList           = null;
        private static TransactionType statsType      = TransactionType.All;
        /// <summary>
        /// Step length in minutes of the time table built by CalcAvgUploadTimeTable.
        /// </summary>
        private static int subtran2timetableTickMin   = 5;
        private IList<SubTransaction> subTransactions;
        /// <summary>
        /// Holds the result of the latest AnalyzeTransactions pass, which DailyAnalysis then reads
        /// for its averages.
        /// </summary>
        private CumulativeData currentCumulativeData;
        private static string inputFile = null;

        /// <summary>
        /// Shared by -startTime/-endTime parsing, the sample in the help text and the hour keys
        /// printed by -stats; for example 3/4/21 14:05:00.
        /// </summary>
        private const string DateFormat = "M/d/yy H:mm:ss";
        /// <summary>
        /// Uploads per day are spread over 8 × 3600 = 28800 seconds to get the per-second rates in
        /// DailyAnalysis.
        /// </summary>
        public const int ProjectedConnectivityTimeHours = 8;
        public const int SecondsInHour = 3600;
	    #endregion
        /// <summary>
        /// One day's aggregate for a transaction type, together with the distinct PvdIds seen that
        /// day, which are the divisor for the per-user columns.
        /// </summary>
        class DailyTotal
        {
            public DailyData dailyTotal;
            public HashSet<long> cvdSet;
            public DailyTotal()
            {
                dailyTotal = new DailyData();
                cvdSet = new HashSet<long>();
            }

        }
        /// <summary>
        /// Per-cvd aggregate: an overall total plus one DailyData per calendar day of StartTime,
        /// kept in date order by the SortedDictionary.
        /// </summary>
        class CvdData
        {
            public string CvdName;
            public DailyData totalStatistics;
            public SortedDictionary<DateTime, DailyData> dailyStatistics;
            public CvdData(string cvdName)
            {
                CvdName = cvdName;
                dailyStatistics = new SortedDictionary<DateTime, DailyData>();
                totalStatistics = new DailyData();
            }
            /// <summary>
            /// Each subtransaction always updates the total; for the daily entry, the first one of
            /// a day creates the DailyData from itself, and later ones on that day are processed
            /// into the existing entry.
            /// </summary>
            public void Process(SubTransaction subTransaction)
            {
                totalStatistics.Process(subTransaction);
                DateTime day = ExtractDayFromDate(subTransaction.StartTime);
                if (dailyStatistics.ContainsKey(day))
                {
                    dailyStatistics[day].Process(subTransaction);   
                }
                else
                {
                    dailyStatistics[day] = new DailyData(subTransaction);   
                }
            }
        }

		/// <summary>
		/// Entry point: parses options, opens the input, then runs one of the three output modes.
		/// </summary>
		public static void Main(string[] args)
		{
		    // Usage ends the process with exit code -1, so none of the code below runs after it.
		    if (args.Length < 1)
		    {
		        Usage();
		    }
            ParseOptions(args);
		    // inputFile is still null when every argument was consumed as an option.
		    if (inputFile == null)
		    {
                Console.WriteLine("Missing <DB dump> parameter, see usage");
                Usage();
		    }
            TextReader inputReader;
            // The literal "--" selects standard input; any other value is opened as a read-only
            // file.
            if (inputFile.Equals("--"))
                inputReader = Console.In;
            else
                inputReader = new StreamReader(new FileStream(inputFile, FileMode.Open, FileAccess.Read));

            // -stats takes precedence over -dumpOnly and over the full analysis, and returns once
            // the table is printed.
            if (shortStats)
            {
                var subtransactions = SubTransactionTableParser.ParseStream(inputReader, startTime, endTime, cvdExcludeList);
                    
                Console.Error.WriteLine("** Note - The statistics are provided per hour. Each line covers the hour starting at the specified time. ");
                Console.Error.WriteLine("     The line contains statistics covering all transactions that ENDED at that hour.\n");
                
                Console.WriteLine("Time, TotalSamples, SuccessfulSamples, Average(min)");
                // Rows are filtered by the -stats type, with All letting every row through, and
                // grouped by end time truncated to the hour; a row ending at 14:37 falls into the
                // 14:00:00 group, and the groups are printed in time order.
                var subtransList = from row in subtransactions 
                                where statsType == TransactionType.All || row.Type == statsType
                                let end = row.EndTime 
                                group row by new DateTime(end.Year, row.EndTime.Month, row.EndTime.Day, row.EndTime.Hour, 0, 0) into gby
                                orderby gby.Key
                                select gby;
                foreach (var subtran in subtransList)
                {
                    // Columns: hour, rows in the group, rows whose Status.IsSuccess is true, and
                    // mean Duration in minutes; each group has at least one row, so Average has
                    // data.
                    Console.WriteLine("{0}, {1}, {2}, {3:F2}",
                                        subtran.Key.ToString(DateFormat),
                                        subtran.Count(),
                                        (from subtran2 in subtran where subtran2.Status.IsSuccess == true select subtran2).Count(),
                                        (from subtran2 in subtran select subtran2.Duration.TotalMinutes).Average()
                                    );
                }
                return;
            }

		    // Dump mode prints the SubTransaction.FieldTitles header and then one parsed row per
		    // line, with no aggregation.
		    if (dumpOnly)
		    {
		        var subtransactions = SubTransactionTableParser.ParseStream(inputReader, startTime, endTime, cvdExcludeList);
		        Console.WriteLine(SubTransaction.FieldTitles);
		        foreach (SubTransaction subtran in subtransactions)
		        {
		            Console.WriteLine(subtran);
		        }
		    }
		    else 
		    {
		        // Only the full analysis is wrapped: any exception is printed with its stack trace
		        // to standard output, and Main then returns normally.
		        try
		        {
		            var analyzer = new WorkloadAnalysis();
                    analyzer.Analyze(inputReader, extendedOutput);
		        }
		        catch (Exception e)
		        {
		            Console.WriteLine("Unhandled error during processing: {0}\n{1}", 
                                        e.Message, 
                                        e.StackTrace);
		        }
		    }
        }

        /// <summary>
        /// Prints, every subtran2timetableTickMin minutes from the first start to the last end, a
        /// running count of active transactions and an average active time; it reads element zero,
        /// so the list must not be empty.
        /// </summary>
        private static void CalcAvgUploadTimeTable(IList<SubTransaction> subTransactions)
        {
            SubTransaction[] startSortedTransactions = new SubTransaction[subTransactions.Count];
            SubTransaction[] endSortedTransactions = new SubTransaction[subTransactions.Count];

            int i = 0;

            foreach (SubTransaction subTransaction in subTransactions)
            {
                startSortedTransactions[i] = subTransaction;
                endSortedTransactions[i] = subTransaction;
                ++i;
            }
            // Both arrays hold the same transactions; the comparer flag false orders one and true
            // orders the other, and the loop reads StartTime from the first and EndTime from the
            // second.
            Array.Sort(startSortedTransactions, new SubTransactionComparer<SubTransaction>(false));
            Array.Sort(endSortedTransactions, new SubTransactionComparer<SubTransaction>(true));

            Console.WriteLine("Time, ActiveTransactionCount, AvgTransactionTime(min)");
            DateTime start = startSortedTransactions[0].StartTime;
            DateTime end = endSortedTransactions[endSortedTransactions.Length - 1].EndTime;

            int activeTransactions = 0;
            int startIdx = 0;
            int endIdx = 0;
            long totalActiveTime = 0;

            // With the default tick, the loop visits start, start+5 min, start+10 min and so on,
            // for as long as the tick is not past the latest end.
            for (DateTime time = start;time <=end; time = time.AddMinutes(subtran2timetableTickMin)) {

                // When the tick has reached the next unread start, or has not yet passed the next
                // unread end, the unread starts and ends strictly before the tick are consumed;
                // otherwise every active transaction ages by one tick.
                if ((startIdx < startSortedTransactions.Length && time >= startSortedTransactions[startIdx].StartTime) || (endIdx < endSortedTransactions.Length && time <= endSortedTransactions[endIdx].EndTime))
                {
                    while (startIdx < startSortedTransactions.Length && time > startSortedTransactions[startIdx].StartTime)
                    {
                        ++activeTransactions;
                        // TimeSpan.Minutes is the minutes component (0 to 59) of the difference,
                        // not its total length in minutes.
                        totalActiveTime += time.Subtract(startSortedTransactions[startIdx].StartTime).Minutes;
                        ++startIdx;    
                    }
                    while (endIdx < endSortedTransactions.Length && time > endSortedTransactions[endIdx].EndTime)
                    {
                        --activeTransactions;
                        // The ending transaction's Duration.Minutes component is taken back out of
                        // the running total.
                        totalActiveTime -= endSortedTransactions[endIdx].Duration.Minutes;
                        ++endIdx;
                    }
                }
                else
                {
                    // For example, 3 active transactions and a 5-minute tick add 15 minutes.
                    totalActiveTime += activeTransactions*subtran2timetableTickMin;
                }

                // Both operands are long, so the average is truncated before F1 formatting: 10 / 4
                // prints as 2.0.
                Console.WriteLine("{0}, {1}, {2:F1}", time, activeTransactions, activeTransactions > 0 ? totalActiveTime / activeTransactions : 0);    
            }
        }
            
        /// <summary>
        /// Sets the static option fields from the leading arguments; the first argument that does
        /// not start with "-", or is "--", ends option parsing.
        /// </summary>
        private static void ParseOptions(string[] args)
        {
            int i;
            //optional params
            for (i = 0; i < args.Length; i++) {
                // "--" stops option parsing here and is then picked up below as the input name,
                // which means standard input.
                if (!args[i].StartsWith("-") || args[i].Equals("--"))
                    break;

                // Options are matched after ToLower, so -dumpOnly and -DUMPONLY are treated the
                // same.
                switch (args[i].ToLower()) {
                    case "-extended":
                        extendedOutput = true;
                        break;
                    // Switches to the older enum values for the three type codes that TypeName
                    // maps in old mode.
                    case "-oldtransactiontype":
                        oldTransactionType = true;
                        TransactionTypeUpdateBaseImage      = (int)TransactionType.BitDownload_old;
                        TransactionTypeSteadyState          = (int)TransactionType.SteadyState_old;
                        TransactionTypeDayZero              = (int)TransactionType.Day0_old;
                        break;
                    case "-starttime":
                        // DateTime.ParseExact with a null provider uses the current culture; the
                        // value is the argument right after the option, which ++i also skips.
                        startTime = DateTime.ParseExact(args[++i], DateFormat, null);
                        break;
                    case "-endtime":
                        endTime = DateTime.ParseExact(args[++i], DateFormat, null);
                        break;
                    case "-dumponly":
                        dumpOnly = true; // if specified we will not analyze data by otherwise print SubTransaction.csv data
                        break;
                    case "-stats":
                        shortStats = true; 
                        // The argument count is checked before reading the type name; Usage exits
                        // if it is missing.
                        if (i+1 >= args.Length)
                        {
                            Console.WriteLine("Missing argument for -stat, see usage");
                            Usage();
                        }
                        // Accepts ss, d0, bd or all in any case; any other value goes to Usage and
                        // exits.
                        switch (args[++i].ToLower())
                        {
                            case "ss": 
                                statsType = TransactionType.SteadyState; 
                                break;
                            case "d0":
                                statsType = TransactionType.Day0;
                                break;
                            case "bd":
                                statsType = TransactionType.BitDownload;
                                break;
                            case "all":
                                statsType = TransactionType.All;
                                break;
                            default:
                                Console.WriteLine("-stat argument must be one of: ss, d0, bd, all");
                                Usage();
                                break;
                        }
                        break;    
                    case "-exclude":
                        if (i + 1 >= args.Length)
                        {
                            Console.WriteLine("Missing exclude list");
                            Usage();
                        }
                        // A list such as "12,15" becomes {12, 15}; each piece goes through
                        // int.Parse.
                        string[] cvdIds = args[++i].Split(',');
                        cvdExcludeList = new int[cvdIds.Length];
                        for (int j = 0; j < cvdIds.Length; j++)
                        {
                            cvdExcludeList[j] = int.Parse(cvdIds[j]);
                        }
                        break;
                    // An unknown option is reported and skipped, and parsing continues with the
                    // next argument.
                    default:
                        Console.WriteLine("Unknown option: {0}", args[i]);
                        break;
                }
            }
            //mandatory parameters
            for (int j = i; j < args.Length; j++) {
                // Every remaining argument overwrites inputFile, so the last one wins: "-extended
                // a.csv b.csv" reads b.csv.
                inputFile = args[j];
            }
        }
        
        /// <summary>
        /// Prints help and always ends the process with exit code -1, so callers can treat it as
        /// not returning.
        /// </summary>
        private static void Usage()
        {
            Console.WriteLine("Usage: {0} [Options] <DB dump> | --", typeof(WorkloadAnalysis).Name);
            Console.WriteLine("If '--' is used instead of filename, use stdin");
            Console.WriteLine("\nOptions:");
            Console.WriteLine("-extended - extended statistics");
            Console.WriteLine("-oldTransactionType - use old (pre rev#13061 TransactionType changes)");
            Console.WriteLine("-startTime <date+time> - Analysis will start from this date/time. Format must be: \"M/d/yy H:mm:ss\". For example: \"" + DateTime.Now.ToString(DateFormat) + "\"");
            Console.WriteLine("-endTime <date+time> - Analysis will end at this date/time. Format must be: \"M/d/yy H:mm:ss\"");
            Console.WriteLine("-dumpOnly - dumps subtransaction log only, no analysis is done");
            Console.WriteLine("-stats ss|d0|bd|all - hourly statistics on duration of the specified transaction type (SteadyState|Day0|BiDownload|All)");
            Console.WriteLine("-exclude <CvdData List> - comma separated list of cvd's to exclude");
            Environment.Exit(-1);
        }
        
        /// <summary>
        /// The parse step reads the static time bounds and exclude list set by ParseOptions; the
        /// passes below all reuse the same subTransactions list.
        /// </summary>
        public void Analyze(TextReader input, bool extendedOutput)
        {
            Console.WriteLine("Parsing Database entries...");
			// Reads the reader opened in Main, which is standard input when "--" is given.
			subTransactions = SubTransactionTableParser.ParseStream(input, startTime, endTime, cvdExcludeList);
            // The summary counts every parsed entry, while the client count leaves out
            // client-loader entries.
            PrintWorksetSummary();
            AnalyzeSteadyState(extendedOutput);
            AnalyzeTransactions(TransactionTypeDayZero);
            AnalyzeTransactions(TransactionTypeUpdateBaseImage);
            AnalyzeTransactions(TransactionTypeUpdateAppLayer);
		}

        private void AnalyzeSteadyState(bool extendedOutput)
        {
            // This pass must come before DailyAnalysis, which reads the currentCumulativeData it
            // leaves behind.
            AnalyzeTransactions(TransactionTypeSteadyState);
            DailyAnalysis(TransactionTypeSteadyState, extendedOutput);
            if (extendedOutput)
                CvdAnalysis(TransactionTypeSteadyState);
        }

        /// <summary>
        /// Resets currentCumulativeData, feeds it every subtransaction of the requested type that
        /// is not a client loader, and prints the averages, minimums, maximums and compression.
        /// </summary>
        private void AnalyzeTransactions(int requiredType)
        {
            ResetStats();

            foreach (SubTransaction subtran in subTransactions)
            {
                // Compares the enum cast to int, so the codes swapped by -oldTransactionType
                // select the older rows.
                if ((int)subtran.Type == requiredType && !subtran.IsClientLoader())
                {
                    currentCumulativeData.Process(subtran);
                }
            }

            WriteLine("");
            WriteLine("Statistics for {0}:", TypeName(requiredType));
            WriteLine("Type, Average, Min, Max");
            WriteLine("  Files per upload, {0}, {1}, {2}", currentCumulativeData.TotalFiles.Avg, currentCumulativeData.TotalFiles.Min, currentCumulativeData.TotalFiles.Max);
            WriteLine("  TotalDataSize per upload, {0}, {1}, {2}", currentCumulativeData.TotalDataSize.Avg, currentCumulativeData.TotalDataSize.Min, currentCumulativeData.TotalDataSize.Max);
            WriteLine("  TotalPostDedupDataSize per upload, {0}, {1}, {2}", currentCumulativeData.PostDedupSize.Avg, currentCumulativeData.PostDedupSize.Min, currentCumulativeData.PostDedupSize.Max);
            WriteLine("  Transfer per upload, {0}, {1}, {2}", currentCumulativeData.ActualTransferSize.Avg, currentCumulativeData.ActualTransferSize.Min, currentCumulativeData.ActualTransferSize.Max);
            double CompressionRatio = AnalysisUtils.SafeDivide((double)currentCumulativeData.ActualTransferSize.Total, (double)currentCumulativeData.TotalDataSize.Total);
            // Compression is 100 minus the transfer share of the total size: 50 MB transferred of
            // 200 MB total gives a ratio of 0.25 and prints 75.00%.
            WriteLine("  Average compression: {0:F2}% ", 100.0-(100.0*CompressionRatio));
        }

        // Extract day from date for grouping samples by day
        private static DateTime ExtractDayFromDate(DateTime date) {
            // Keeps only year, month and day, so the result has midnight as its time and an
            // Unspecified Kind.
            return new DateTime(date.Year, date.Month, date.Day);
        }

        /// <summary>
        /// Buckets the type's rows by start day and derives per-second throughput from the average
        /// daily uploads and the cumulative averages of the previous pass.
        /// </summary>
        private void DailyAnalysis(int requiredType, bool extendedOutput)
        {
            // date -> (cumulative stats, set of cvds)
            IDictionary<DateTime, DailyTotal> dailyStats = new SortedDictionary<DateTime, DailyTotal>();
            foreach (var subtran in subTransactions)
            {
                if ((int)subtran.Type == requiredType && !subtran.IsClientLoader())
                {
                    // A day's DailyTotal is created on its first row, so every stored day has at
                    // least one PvdId in cvdSet.
                    DateTime day = ExtractDayFromDate(subtran.StartTime);
                    if (!dailyStats.ContainsKey(day))
                        dailyStats[day] = new DailyTotal();
                    dailyStats[day].dailyTotal.Process(subtran);
                    dailyStats[day].cvdSet.Add(subtran.PvdId);
                }
            }

            long avgDailyUploadCount = AverageSamples(dailyStats);

            // Integer arithmetic: 1440 uploads a day × 2,000,000 bytes / 28800 s = 100000
            // bytes/sec, truncated.
            long transferRatePerSec = avgDailyUploadCount * currentCumulativeData.ActualTransferSize.Avg / (ProjectedConnectivityTimeHours*SecondsInHour);
            // The double divisor keeps the fraction: 1440 × 100 files / 28800.0 = 5.00 files/sec.
            double totalFilesRatePerSec = avgDailyUploadCount * currentCumulativeData.TotalFiles.Avg / (double) (ProjectedConnectivityTimeHours*SecondsInHour);
            WriteLine("");
            WriteLine("Daily statistics for {0}:", TypeName(requiredType));
            WriteLine("  Total days: {0}", dailyStats.Count);
            WriteLine("  Average user uploads per day: {0}", avgDailyUploadCount);
            WriteLine("  Projected connectivity hours: {0}", ProjectedConnectivityTimeHours);
            WriteLine("  User data throughput: {0} bytes/sec", transferRatePerSec);
            WriteLine("  User file throughput: {0:F2} files/sec", totalFilesRatePerSec);
            if (extendedOutput)
                DumpPerDayStats(requiredType, dailyStats);

        }
        
        /// <summary>
        /// In old mode only the three old codes have names and any other value prints "Unknown";
        /// otherwise the value is cast to the enum and its name is printed.
        /// </summary>
        private string TypeName(int type)
        {
            if (oldTransactionType)
            {
                switch (type)
                {
                    case (int)TransactionType.BitDownload_old:
                        return "BaseImageUpdate";
                    case (int)TransactionType.SteadyState_old:
                        return "SteadyState";
                    case (int)TransactionType.Day0_old:
                        return "Day0";
                    default:
                        return "Unknown";
                }
            }
            else
            {
                return ((TransactionType)type).ToString();
            }
        }

        /// <summary>
        /// sorting a list of objects in order to make sure that the results will be in alphabetical order
        /// </summary>
        ///<remarks>
        /// main reason for this is to be able to compare or to integrate the results with results from other machines
        ///</remarks>
        private static ICollection<T> SortCollection<T>(ICollection<T> collection)  
        {
            // The items are copied into a new list and sorted with the default comparer, so
            // DateTime keys come out in chronological order.
            var list = new List<T>();
            foreach (T item in collection)
            {
                list.Add(item);
            }
            
            list.Sort();
            return list;
        }
        /// <summary>
        /// Prints one CSV row per day, with columns per upload, per distinct client and in total;
        /// sizes are divided by 1000000 to give MB.
        /// </summary>
        private void DumpPerDayStats(int requiredType, IDictionary<DateTime, DailyTotal> dailyStats)
        {
            WriteLine("");
            WriteLine("Per-day statistics for {0}:", TypeName(requiredType));
            Write("Date, Avg files/upload, Avg TotalDataSize(MB)/upload, Avg PostDedupDataSize(MB)/upload, Avg transfer(MB)/upload,");
            Write("Active clients, Avg files/user, Avg TotalDataSize(MB)/user, Avg PostDedupDataSize(MB)/user, Avg transfer(MB)/user, ");
            WriteLine("Total files, Total number of uploads, TotalDataSize(MB), PostDedupDataSize(MS), Total transfer (MB)");
            foreach (DateTime day in SortCollection(dailyStats.Keys))
            {
                string currentDate = day.ToShortDateString();
                DailyTotal currentDailyTotal = dailyStats[day];
                CumulativeData dailyTotal = currentDailyTotal.dailyTotal.CumulativeData;
                // Commas in the short date are replaced with backslashes so that the date cannot
                // split into extra CSV columns.
                Write("{0}, {1}, {2}, {3}, {4}, ", currentDate.Replace(',', '\\'), dailyTotal.TotalFiles.Avg, dailyTotal.TotalDataSize.Avg / 1000000, dailyTotal.PostDedupSize.Avg / 1000000, dailyTotal.ActualTransferSize.Avg / 1000000);
                // The divisor is the number of distinct PvdIds that day, which is at least one
                // because each stored day added one.
                Write("{0}, {1}, {2}, {3}, {4}, ", currentDailyTotal.cvdSet.Count, dailyTotal.TotalFiles.Total/currentDailyTotal.cvdSet.Count, dailyTotal.TotalDataSize.Total / currentDailyTotal.cvdSet.Count / 1000000, dailyTotal.PostDedupSize.Total/currentDailyTotal.cvdSet.Count/1000000, dailyTotal.ActualTransferSize.Total/currentDailyTotal.cvdSet.Count/1000000);
                WriteLine("{0}, {1}, {2}, {3}, {4}", dailyTotal.TotalFiles.Total, dailyTotal.SampleCount, dailyTotal.TotalDataSize.Total / 1000000, dailyTotal.PostDedupSize.Total / 1000000, dailyTotal.ActualTransferSize.Total / 1000000);
            }
        }

        /// <summary>
        /// Builds a CvdData per PvdId in ascending id order, prints one totals row per cvd, and
        /// then a per-day table for each cvd.
        /// </summary>
        private void CvdAnalysis(int requiredType)
        {
            IDictionary<long, CvdData> perCvdMap = new SortedDictionary<long, CvdData>();
            foreach(var subtran in subTransactions) {
                if ((int)subtran.Type == requiredType && !subtran.IsClientLoader())
                {
                    if (perCvdMap.ContainsKey(subtran.PvdId))
                        perCvdMap[subtran.PvdId].Process(subtran);
                    else                     
                    {
                        // The name stored is the PvdName of the first row seen for that id.
                        CvdData cvdData = new CvdData(subtran.PvdName);
                        perCvdMap[subtran.PvdId] = cvdData;
                        perCvdMap[subtran.PvdId].Process(subtran);
                    }
                }
            }
            WriteLine("");
            WriteLine("Total per-cvd statistics for {0}:", TypeName(requiredType));
            Write("CvdId, CvdName, Avg files/upload, Avg TotalDataSize(MB)/upload, Avg PostDedupDataSize(MB)/upload, Avg transfer(MB)/upload, ");
            Write("Total files, Total TotalDataSize(MB), Total PostDedupDataSize(MB), Total transfer (MB), Total Number of uploads, Days count,");
            WriteLine("Avg files/day, Avg TotalDataSize(MB)/day, Avg PostDedupDataSize(MB)/day, Avg Total transfer (MB)/day");
            foreach(var item in perCvdMap) {
                CvdData data = item.Value;
                CumulativeData totals = data.totalStatistics.CumulativeData;
                Write("{0}, {1}, {2}, {3}, {4}, {5}, ", 
                    item.Key, 
                    item.Value.CvdName, 
                    totals.TotalFiles.Avg, 
                    totals.TotalDataSize.Avg/1000000, 
                    totals.PostDedupSize.Avg/1000000, 
                    totals.ActualTransferSize.Avg/1000000);
                Write("{0}, {1}, {2}, {3}, {4}, {5}, ", 
                    totals.TotalFiles.Total, 
                    totals.TotalDataSize.Total / 1000000, 
                    totals.PostDedupSize.Total / 1000000, 
                    totals.ActualTransferSize.Total / 1000000,
                    totals.SampleCount, 
                    data.dailyStatistics.Count);
                // The per-day averages divide totals by the number of distinct start days, which
                // is at least one because Process always records the current day.
                WriteLine("{0}, {1}, {2}, {3}", 
                    totals.TotalFiles.Total/data.dailyStatistics.Count, 
                    totals.TotalDataSize.Total/ data.dailyStatistics.Count/1000000, 
                    totals.PostDedupSize.Total/data.dailyStatistics.Count/1000000, 
                    totals.ActualTransferSize.Total/data.dailyStatistics.Count/1000000);
            }
            // A second pass over the same map prints each cvd's per-day table after all the totals
            // rows.
            foreach (var item in perCvdMap) {
                long cvdId = item.Key;
                CvdData data = item.Value;
                WriteLine("");
                WriteLine("Per-cvd statistics for Cvd: {0} Type: {1}:", cvdId, TypeName(requiredType));
                WriteLine("Date, CvdId, Avg files/upload, Avg TotalDataSize(MB)/upload, Avg PostDedupDataSize(MB)/upload, Avg transfer(MB)/upload, Total files, Total changeset(MB), Total PostDedupDataSize(MB), Total transfer (MB), Number of uploads");
                foreach (var dayItem in SortCollection(data.dailyStatistics.Keys))
                {
                    string currentDate = dayItem.ToShortDateString();
                    DailyData dailyData = data.dailyStatistics[dayItem];
                    CumulativeData totals = dailyData.CumulativeData;
                    WriteLine("{0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}", 
                        currentDate, 
                        cvdId, 
                        totals.TotalFiles.Avg, 
                        totals.TotalDataSize.Avg / 1000000, 
                        totals.PostDedupSize.Avg / 1000000, 
                        totals.ActualTransferSize.Avg / 1000000, 
                        totals.TotalFiles.Total,
                        totals.TotalDataSize.Total / 1000000,
                        totals.PostDedupSize.Total / 1000000,
                        totals.ActualTransferSize.Total / 1000000,
                        totals.SampleCount);
                }
            }
        }

        /// <summary>
        /// Returns the mean of each day's AverageSamples: two days with 100 and 200 give 150 as a
        /// long.
        /// </summary>
        private long AverageSamples(IDictionary<DateTime, DailyTotal> dailyStats)
        {
            long totalSamples = 0;
            foreach(var item in dailyStats.Values) {
                totalSamples += item.dailyTotal.AverageSamples;    
            }
            return AnalysisUtils.SafeDivide(totalSamples, dailyStats.Count);
        }
        
        private void PrintWorksetSummary()
        {
            WriteLine("Parsing complete, {0} entries found", subTransactions.Count);
            WriteLine("Total number of clients: {0}", CountClients());
        }

        /// <summary>
        /// Counts distinct PvdIds across all parsed rows that are not client loaders.
        /// </summary>
        private int CountClients()
        {
            var clients = new HashSet<long>();
            foreach(SubTransaction subtran in subTransactions) {
                if (!subtran.IsClientLoader())
                    clients.Add(subtran.PvdId);
            }
            return clients.Count;
        }
        
        /// <summary>
        /// Each AnalyzeTransactions pass starts from a fresh CumulativeData, so passes do not add
        /// into one another.
        /// </summary>
        private void ResetStats()
        {
            currentCumulativeData = new CumulativeData();
        }

        /// <summary>
        /// Write and WriteLine pass format and args to Console unchanged, so braces in the text are
        /// read as composite format items.
        /// </summary>
        private void Write(string format, params object[] args)
        {
            Console.Write(format, args);
        }
        
        private void WriteLine(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }
    }
}
