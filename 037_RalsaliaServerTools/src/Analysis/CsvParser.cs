/*
 * Reads comma-separated text from a file or standard input, keeps a chosen set of columns,
 * rewrites cell values that match patterns, and writes each row back out. ArgsParser turns
 * command-line options into column selectors and regex replacements, and opens the source reader.
 * Main feeds CsvParserBase.Enumerate into TableFormatter.ColSelectorByHeader. That method asks
 * ArgsParser.IncludeColumn for indexes on the first row and projects every row through them, after
 * which Filter rewrites cells before printing. Lines are split on every comma with no handling of
 * quotes, and ColSelectorByHeader hands out one shared array per row, so callers that keep rows
 * must copy them, as TableHelper.ToTable does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using Ralsalia.Server.Tools.Sis;

namespace Ralsalia.Server.Tools.Analysis
{
    /// <summary>
    /// Holds the command-line parser and the entry point for the column-selecting CSV tool.
    /// </summary>
    class CsvParser
    {
        /// <summary>
        /// colItems and replaceStrings stay null until an option creates them; null means keep
        /// every column or change no cell.
        /// </summary>
        public class ArgsParser
        {
            /// <summary>
            /// Writes to standard error so diagnostics never mix with the CSV written to standard
            /// output; args go through WriteLine's composite formatting.
            /// </summary>
            public void Debug(string fmt, params object[] args)
            {
                Console.Error.Write("DEBUG - ");
                Console.Error.WriteLine(fmt, args);
            }

            /// <summary>
            /// A column selector; IncludeColumn passes each one both the zero-based index and the
            /// header text of a column, so a selector can test either.
            /// </summary>
            private abstract class ColItem {
                public abstract bool Match(int colIdx, string header);
            }

            private sealed class RegExCol : ColItem {
                private readonly Regex regex;

                public RegExCol(Regex regex) { this.regex = regex; }

                /// <summary>
                /// IsMatch is unanchored, so pattern 'id' built by AcceptArg (case-insensitive)
                /// matches headers 'cvdId' and 'Identity' alike.
                /// </summary>
                public override bool Match(int colIdx, string header)
                {
                    return regex.IsMatch(header);
                }

                public override string ToString() { return regex.ToString(); }
            }

            private sealed class IntCol : ColItem {
                private readonly int start, end;

                public override string ToString() { return String.Format("[{0}-{1}]", start, end); }
            
                /// <summary>
                /// Accepts 'n' or 'n-m': '5' gives start=end=5, '2-4' gives 2 through 4 inclusive.
                /// More than one dash throws, a non-number makes int.Parse throw, and a reversed
                /// range such as '4-2' matches no column.
                /// </summary>
                public IntCol(string str)
                {
                    string[] ranges = str.Split('-');
                    if (ranges.Length < 1 || ranges.Length > 2) { throw new ApplicationException(string.Format("Failed parsing range: {0}", str)); }
                    if (ranges.Length >= 1) { start = int.Parse(ranges[0]); }
                    if (ranges.Length == 2) { end = int.Parse(ranges[1]); }
                    else { end = start; }
                }

                public override bool Match(int colIdx, string header) { return colIdx >= start && colIdx <= end; }
            }

            /// <summary>
            /// Selects every column; IncludeColumn still adds a column only once, even when earlier
            /// selectors already chose it.
            /// </summary>
            private sealed class AllCol : ColItem {

                public override bool Match(int colIdx, string header) { return true; }
                public override string ToString() { return "*"; }
            }

#region Filters

            /// <summary>
            /// Selectors in the order the -col entries were given, across repeated -col options.
            /// </summary>
            private List<ColItem> colItems;
            /// <summary>
            /// Each key is tested against a whole cell; on a match the entire cell becomes the
            /// value.
            /// </summary>
            private Dictionary<Regex, string> replaceStrings;

#endregion Filters


            /// <summary>
            /// Standard input for '--', otherwise the named file.
            /// </summary>
            public TextReader src;

            /// <summary>
            /// With no -col option it returns every index, e.g. [0,1,2] for a three-column header.
            /// Otherwise each selector is tried on every column and the set drops duplicates, so a
            /// column matched by several selectors appears once. An empty array results when
            /// nothing matches, and the chosen indexes are echoed to standard error.
            /// </summary>
            public int[] IncludeColumn(string[] header) {
                HashSet<int> res = new HashSet<int>();
                if (colItems == null) {
                    int[] colIdx = new int[header.Length];
                    for(int ii = 0; ii < header.Length; ii++) { colIdx[ii] = ii; }
                    return colIdx;
                }
                foreach(ColItem item in colItems) {
                    for(int ii = 0; ii < header.Length; ii++) {
                        if (res.Contains(ii) || !item.Match(ii, header[ii])) { continue; }
                        res.Add(ii);
                    }
                }
                {
                    Console.Error.Write("DEBUG - colIds: ");
                    foreach (int ii in res) { Console.Error.Write("{0}, ", ii); }
                    Console.Error.WriteLine();
                }
                return res.ToArray();
            }

            /// <summary>
            /// Works in place and returns the same array. The first matching entry in the
            /// dictionary's enumeration order wins and the loop stops, so at most one replacement
            /// applies per cell. The whole cell is replaced, not just the matched part: with
            /// '-replace N/A,0', both 'N/A' and 'xN/Ay' become '0'. Null cells are skipped.
            /// </summary>
            public string[] Filter(string[] row) {
                if (replaceStrings == null) { return row; }
                for(int ii = 0;  ii < row.Length; ii++) {
                    string str = row[ii];
                    if (str == null) { continue; }
                    foreach(var item in replaceStrings) {
                        if (item.Key.IsMatch(str)) {
                            row[ii] = item.Value;
                            break;
                        }
                    }
                }
                return row;
            }

            public static string GetUsageOptions() {
                return @"-replace <old reg-exp>,<new string> - replaces all cell occurances of <old reg exp> with <new string>
-replaceEmptyWithZero - replaces all cell occurances of empty string with 0
-groupby <column idx> - group by column
-col <comma-separated list of cols to include>

	Each col, can be be either:
	 - !nn - nn is column number (0 is first column)
	 - #<reg exp> - .net regex expression
	 - <text> - simple text to look for at header
	 - @file - file contains <CR>-separated list of cols
	 - * - when appears, specify that all the rest of the cols appear next";
            }

            /// <summary>
            /// Prints usage to standard output and ends the process with exit code -1, so nothing
            /// after a call runs.
            /// </summary>
            private static void UsageAndExit() {
                Console.WriteLine("Usage: {0} [Options] <src csv file>|--",
                    typeof(CsvParser).Name);
                Console.WriteLine("This utility parse a csv file");
                Console.WriteLine("Options:");
                Console.WriteLine(GetUsageOptions());
                Environment.Exit(-1);
            }

            public ArgsParser() {
            }

            /// <summary>
            /// Leaves a trailing delimiter: {a,b} with ',' gives 'a,b,'. A null element throws on
            /// ToString.
            /// </summary>
            public static string ArrayToString(object[] args, string delimiter)
            {
                string res = "";
                foreach (object arg in args)
                {
                    res += arg.ToString() + delimiter;
                }
                return res;
            }

            /// <summary>
            /// Handles the option at argIdx and returns the index of the next unread argument:
            /// argIdx+1 for a flag, argIdx+2 for an option with a value. Names compare
            /// case-insensitively, and errors are thrown as ApplicationException for the
            /// constructor to report.
            /// </summary>
            public int AcceptArg(string[] args, int argIdx)
            {
                switch (args[argIdx].ToLower()) {
                    case "-replace":
                        if (argIdx + 1 >= args.Length) { throw new ApplicationException("Missing parameter for -replace"); }
                        {
                            argIdx++;
                            // Splitting on every comma means neither the pattern nor the
                            // replacement may hold one; 'a,b,c' gives three parts and is rejected.
                            string[] ss = args[argIdx].Split(',');
                            if (ss.Length != 2) { throw new ApplicationException("-replace parameter must be of the form <old reg-exp>,<new string>"); }
                            if (replaceStrings == null) { replaceStrings = new Dictionary<Regex, string>(); }
                            replaceStrings.Add(new Regex(ss[0], RegexOptions.IgnoreCase), ss[1]);
                        }
                        break;
                    case "-replaceemptywithzero":
                        if (replaceStrings == null) { replaceStrings = new Dictionary<Regex, string>(); }
                        // The first pattern handles a quoted cell that is empty or holds only
                        // whitespace and keeps the quotes in the result; the second handles a
                        // bare cell that is empty or holds whitespace only.
                        replaceStrings.Add(new Regex(@"^""\s*""$", RegexOptions.IgnoreCase), "\"0\"");
                        replaceStrings.Add(new Regex(@"^\s*$", RegexOptions.IgnoreCase), "0");
                        break;
                    case "-col":
                        if (argIdx + 1 >= args.Length) { throw new ApplicationException("Missing parameter for col"); }
                        {
                            argIdx++;
                            // Kept as a list so '@file' entries can be appended and then handled
                            // by this same loop, which rereads param.Count on each pass.
                            List<string> param = new List<string>(args[argIdx].Split(','));

                            if (colItems == null) { colItems = new List<ColItem>(); }
                            for (int ii = 0; ii < param.Count; ii++) {
                                string str = param[ii];
                                Debug("ii = {0}", ii);
                                // The first character picks the selector kind; an empty entry, as
                                // from 'a,,b', has no first character and throws.
                                switch (str[0])
                                {
                                    case '!':
                                        Debug("Handling: !{0}", str.Substring(1));
                                        colItems.Add(new IntCol(str.Substring(1)));
                                        break;
                                    case '#':
                                        Debug("Handling Regexp: #{0}", str.Substring(1));
                                        colItems.Add(new RegExCol(new Regex(str.Substring(1), RegexOptions.IgnoreCase)));
                                        break;
                                    case '@':
                                        try {
                                            // Blank lines are dropped, and every line becomes
                                            // another -col entry with any prefix, including
                                            // another '@file'.
                                            string[] entries = System.IO.File.ReadAllText(str.Substring(1)).Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                                            Debug("Reading from file: {0}\nEntriesAdded:\n{1}", str.Substring(1), ArrayToString(entries, "\n"));
                                            param.AddRange(entries);
                                            Debug("param.Count = {0}", param.Count);
                                        } catch (Exception e) {
                                            throw new ApplicationException(string.Format("Error reading from file: '{0}'\nError: {1}", str.Substring(1), e.Message));
                                        }
                                        break;
                                    case '*':
                                        Debug("Handling: *");
                                        colItems.Add(new AllCol());
                                        break;
                                    default:
                                        Debug("Handling RegExp: '{0}'", Regex.Escape(str));
                                        // Plain text is escaped so it matches literally, yet still
                                        // anywhere inside the header and ignoring case.
                                        colItems.Add(new RegExCol(new Regex(Regex.Escape(str), RegexOptions.IgnoreCase)));
                                        break;
                                }
                            }
                        }
                        break;
                    case "-h":
                    case "-help":
                    case "-?":
                    case "/?":
                        UsageAndExit();
                        break;
                    default:
                        throw new ApplicationException(string.Format("Unknown option: {0}", args[argIdx]));
                }
                argIdx++;
                return argIdx;
            }

            /// <summary>
            /// Consumes options until the first argument that does not start with '-' or is exactly
            /// '--'. Exactly one argument must then remain: the source path, or '--' for standard
            /// input. Any option error prints its message and exits.
            /// </summary>
            public ArgsParser(string[] args) {
                // parse options
                int argIdx = 0;
                for (
                    ;
                    argIdx < args.Length && args[argIdx].StartsWith("-") && !args[argIdx].Equals("--");
                    ) {
                    try {
                        argIdx = AcceptArg(args, argIdx);
                    } catch (Exception e) {
                        Console.Error.WriteLine("Error: {0}", e.Message);
                        UsageAndExit();
                    }
                }

                // For example, ['-col','!0','data.csv'] leaves argIdx at 2 of 3 arguments and
                // passes; a missing or extra trailing argument exits.
                if (argIdx + 1 != args.Length)
                {
                    Console.Error.WriteLine("Unknwon arg");
                    UsageAndExit();
                }

                if (args[argIdx].Equals("--"))
                {
                    src = Console.In;
                }else
                {
                    string fName = args[argIdx];
                    // FileShare.ReadWrite lets the file be read while another process still holds
                    // it open for writing.
                    var fs = new FileStream(fName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    src = new StreamReader(fs);
                }

            }
        }

        /// <summary>
        /// Rows are read, projected, filtered and printed one at a time, so the input is never held
        /// whole in memory. The header row goes through the same projection and filter and is
        /// printed first.
        /// </summary>
        public static void Main(string[] args) {
            ArgsParser myargs = new ArgsParser(args);

            CsvParserBase parser = new CsvParserBase(myargs.src);
            TextWriter outStream = Console.Out;

            MyExtension.ForEach(TableFormatter.ColSelectorByHeader(parser.Enumerate(), myargs.IncludeColumn),
                (row) => {
                    row = myargs.Filter(row);
                    for(int ii = 0; ii < row.Length; ii++) {
                        // Every cell is followed by a comma, the last one included.
                        outStream.Write("{0},", row[ii]);
                    }
                    outStream.WriteLine();
                });

            outStream.Flush();
        }
    }

    /// <summary>
    /// Quoting is not interpreted, so a quoted field holding a comma becomes two cells.
    /// </summary>
    public class CsvParserBase
    {
        private readonly TextReader src;

        public CsvParserBase(TextReader src) { this.src = src; }

        /// <summary>
        /// Each row is a fresh array from Split, so accepted rows can be stored without copying.
        /// </summary>
        public string[][] Parse(Predicate<string[]> acceptLine)
        {
            LinkedList<string[]> res = new LinkedList<string[]>();

            foreach(var row in Enumerate()) {
                if (acceptLine(row)) { res.AddLast(row); }
            }

            return res.ToArray();
        }

        /// <summary>
        /// Returns null at end of input; an empty line yields a one-element array holding an empty
        /// string.
        /// </summary>
        public string[] NextRow() {
            string line = src.ReadLine();
            if (line == null) { return null; }
            return line.Split(',');
        }

        /// <summary>
        /// Lazy and reading from the shared reader, so a second enumeration continues where the
        /// first stopped rather than from the start.
        /// </summary>
        public IEnumerable<string[]> Enumerate() {
            for (string[] row; (row = NextRow()) != null; ) { yield return row; }
        }
    }

    public class TableFormatter
    {
        /// <summary>
        /// Yields the same array for every row, overwritten on each step. An index beyond a row's
        /// length throws IndexOutOfRangeException.
        /// </summary>
        public static IEnumerable<string[]> ColSelector(IEnumerable<string[]> src, int[] colIdx) {
            string[] res = new string[colIdx.Length];
            foreach (string[] row in src) {
                for (int ii = 0; ii < colIdx.Length; ii++) { res[ii] = row[colIdx[ii]]; }
                yield return res;
            }
        }

        public static string ArrayToString(object[] args, string delimiter)
        {
            string res = "";
            foreach (object arg in args)
            {
                res += arg.ToString() + delimiter;
            }
            return res;
        }

        public delegate int[] ColSelectorDelegate(string[] header);
        /// <summary>
        /// The first row is the header: its length fixes the expected width, and colSelector
        /// chooses indexes that are checked against it. Every row, the header included, is then
        /// projected into one shared array, and a row of a different width throws with its 1-based
        /// number. Header 'a,b,c' with indexes [2,0] turns row '1,2,3' into ['3','1'].
        /// </summary>
        public static IEnumerable<string[]> ColSelectorByHeader(IEnumerable<string[]> src, ColSelectorDelegate colSelector)
        {
            int colCount = 0;
            int rowCount = 0;
            // Placeholders until the header arrives; an empty source yields nothing and never
            // calls colSelector.
            int[] colIdx = new int[0];
            string[] res = new string[colIdx.Length];

            foreach (string[] row in src)
            {
                rowCount++;
                if (rowCount == 1)
                {
                    // this must by the header line
                    colCount = row.Length;
                    colIdx = colSelector(row);
                    {
                        foreach (var idx in colIdx) {
                            if (idx < 0 || idx >= row.Length) {
                                throw new ApplicationException(String.Format("ColSelector returned illegal idx: Idx={0}, row.Length={1}", idx, row.Length));
                            }
                        }
                    }
                    res = new string[colIdx.Length];
                }

                if (row.Length != colCount)
                {
                    throw new ApplicationException(string.Format("Table row length is different than header: Row.Length={0}, Header.Length={1}, Row.number={2}",
                        row.Length, colCount, rowCount));
                }
                for (int ii = 0; ii < colIdx.Length; ii++)
                {
                    // Indexes were checked against the header and widths against colCount, so this
                    // only wraps a remaining failure with the values involved.
                    try
                    {
                        res[ii] = row[colIdx[ii]];
                    }catch(Exception e)
                    {
                        throw new ApplicationException(string.Format("Bad assign: ii={0}, colIdx[ii]={1}, row.Length={2}, result.Length={3}\nMessage: {4}",
                            ii, colIdx[ii], row.Length, res.Length, e.Message));
                    }
                }
                yield return res;
            }
        }
    }

    public class TableHelper
    {
        /// <summary>
        /// First throws on an empty sequence, and on a streaming source such as Enumerate it
        /// consumes the header row. CompareTo is case-sensitive, and -1 means no header cell equals
        /// colName.
        /// </summary>
        public static int GetColIdx(IEnumerable<string[]> table, string colName) {
            string[] header = table.First();
            for (int ii = 0; ii < header.Length; ii++) {
                if (header[ii].CompareTo(colName) == 0) { return ii; }
            }
            return -1;
        }

        /// <summary>
        /// The source is enumerated once, by foreach. Each row is cloned,
        /// which is required when the source reuses one array per row, as ColSelectorByHeader does.
        /// </summary>
        public static string[][] ToTable(IEnumerable<string[]> table) {
            var res = new List<string[]>();
            foreach (var row in table) { res.Add((string[])row.Clone()); }
            return res.ToArray();
        }
    }


}
