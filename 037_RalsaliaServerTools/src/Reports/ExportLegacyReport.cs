/*
 * Runs a command-line export of legacy reports: Main needs at least three arguments, parses them
 * into the shared static parameters object, validates them, then hands the management server
 * address, output folder, report type and date range to ExportLegacyReportHelper. ParseParameters
 * must run before ValidateParameters because both work on that single static instance, which keeps
 * its defaults (DateTime.MinValue, type 0, null strings) for anything not given. A SyntaxException
 * from parsing or validation prints its message followed by the usage text; any other exception is
 * printed whole, and the closing line is printed in every case.
 */
using System;
using System.Linq;

namespace Ralsalia.Server.Tools.Reports
{
    [PublicTool(
         "Report",
         "Export Legacy Report to Excel")]
    public class ExportLegacyReport
    {
        /// <summary>
        /// Holds the parsed options; a DateTime field that is never set stays at DateTime.MinValue,
        /// which ValidateParameters reads as not given.
        /// </summary>
        private sealed class ExportLegacyReportParameters
        {
            public string outFolder;
            public DateTime from;
            public DateTime to;
            public int reportType;
            public string mgmtAddress;
        }

        /// <summary>
        /// Single static instance shared by parsing, validation and Main.
        /// </summary>
        private static readonly ExportLegacyReportParameters parameters =
            new ExportLegacyReportParameters();
        private const string Output = "-o";
        private const string From = "-from";
        private const string To = "-to";
        private const string ReportType = "-type";

        public static void Main(string[] args)
        {
            // The address plus -o and its folder name make three arguments, the fewest that can
            // pass validation, so anything shorter only prints usage.
            if(args.Length < 3)
            {
                PrintUsage();
                return;
            }

            try
            {
                ParseParameters(args);
                ValidateParameters();

                var exporter = new ExportLegacyReportHelper(parameters.mgmtAddress, parameters.outFolder);

                Console.WriteLine("\nStart Legacy Report Export\n");
                exporter.ExportReport(parameters.reportType, parameters.from, parameters.to);

                // Success and Failure are counters read from the helper after ExportReport
                // returns.
                Console.WriteLine("\nResults of exporting legacy reports: {0} successes, {1} failures.\n",
                                  exporter.Success, exporter.Failure);
            }
            catch(Ralsalia.Server.Tools.Common.SyntaxException ex)
            {
                Console.WriteLine("Invalid program parameter(s): {0}", ex.Message);
                Console.WriteLine();
                PrintUsage();
            }
            catch(Exception ex)
            {
                Console.WriteLine("Unhandled exception: {0}", ex);
            }
            finally
            {
                // Runs after success and after either catch, so this line also appears when
                // parsing or the export failed.
                Console.WriteLine("\nLegacy reports have been exported.");
            }
        }

        private static void PrintUsage()
        {
            Console.WriteLine(
                "Usage: {0} <ManagementServerAddress> -o <foldername> [options]",
                typeof(ExportLegacyReport).Name);
            Console.WriteLine(
                "Options: -from [yyyyMMdd]   Start date of the time frame of when legacy reports were created, example 20150101");
            Console.WriteLine(
                "         -to [yyyyMMdd]     End date of the time frame of when legacy reports were created, example 20150101");
            Console.WriteLine(
                "         -type [type]       The types of the reports that will be exported");
            Console.WriteLine(
                "                            0 - All, 1 - CE Progress Report, 2 - DataProtection Report, 3 - OSMigration Report, 4 - CVDIntegrity Report)");
        }

        /// <summary>The tool parameters parsing logic:</summary>
        private static void ParseParameters(string[] args)
        {
            int i = 0;
            // The first argument is always taken as the management server address, whether or not
            // it starts with a dash.
            parameters.mgmtAddress = args[i++];

            // Options are read only while the current token starts with a dash; the first token
            // that doesn't ends parsing and the rest is ignored. Each option takes the next token
            // as its value through ++i. Example: "srv -o out -type 2" gives address srv, then "-o"
            // at 1 reads "out", "-type" at 3 reads 2, and i reaches 5, the end.
            while(args[i].StartsWith("-"))
            {
                // The token is passed through StringUtils.ToLower before it is matched against the
                // lowercase option constants.
                switch(Ralsalia.Common.StringUtils.ToLower(args[i]))
                {
                    case From:
                        TryParseDate(args[++i], out parameters.from);
                        break;

                    case To:
                        TryParseDate(args[++i], out parameters.to);
                        break;

                    case Output:
                        parameters.outFolder = args[++i];
                        break;

                    case ReportType:
                        TryParseReportType(args[++i], out parameters.reportType);
                        break;

                    default:
                        throw new Common.SyntaxException("Unknown option: " + args[i]);
                }

                // Steps past the value just consumed; leaving at the end of args stops the while
                // test from indexing past the last element.
                ++i;
                if(args.Length <= i)
                    break;
            }
        }

        /// <summary>Performs parameters validation.</summary>
        private static void ValidateParameters()
        {
            // A date still at DateTime.MinValue counts as not given, so the order check applies
            // only when both -from and -to were supplied; equal dates pass.
            if((parameters.from > DateTime.MinValue && parameters.to > DateTime.MinValue) &&
               (parameters.from > parameters.to)
            )
                throw new Common.SyntaxException(
                    string.Format(
                        "from time {0} should be earlier than to time {1}",
                        parameters.from, parameters.to));

            // -o is the only option that must be present.
            if(string.IsNullOrEmpty(parameters.outFolder))
                throw new Common.SyntaxException(
                    string.Format(
                        "Invalid Folder Name {0}", parameters.outFolder));
        }

        /// <summary>
        /// Accepts exactly yyyyMMdd in the invariant culture, so 20150101 becomes 1 January 2015 at
        /// midnight; anything else raises SyntaxException. The raw value is echoed to the console
        /// first.
        /// </summary>
        private static void TryParseDate(string dateString, out DateTime dateTime)
        {
            Console.WriteLine("time {0}", dateString);

            if(DateTime.TryParseExact(
                dateString, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out dateTime))
                return;

            throw new Common.SyntaxException(
                "Time is not valid: " + dateString);
        }

        /// <summary>
        /// Accepts integers 0 through 4, the range listed in PrintUsage; a non-number or an
        /// out-of-range number raises SyntaxException.
        /// </summary>
        private static void TryParseReportType(string typeString, out int type)
        {
            Console.WriteLine("type {0}", typeString);
            if(int.TryParse(typeString, out type))
            {
                if(type > 4 || type < 0)
                    throw new Ralsalia.Server.Tools.Common.SyntaxException(
                        "Report Type is not valid number (0-4): " + type);
            }
            else
                throw new Ralsalia.Server.Tools.Common.SyntaxException(
                        "Report Type is not valid number (0-4): " + typeString);
        }


    }
}
