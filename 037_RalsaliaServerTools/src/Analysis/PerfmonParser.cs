using System;
using System.Collections.Generic;
using System.IO;

namespace Ralsalia.Server.Tools.Analysis
{
    /// <summary>
    /// Parses a given trace from a file, into a IList of objects.
    /// </summary>
    public class PerfmonParser
    {
        public const char CsvSeparator = ',';

        private PerfmonParser()
        {
        }

        /// <summary>
        /// Enumerates a trace file (CSV)
        /// </summary>
        /// <param name="src">reader ot the source trace CSV</param>
        /// <param name="startTime">Minimal record time</param>
        /// <param name="endTime">Maximal record time</param>
        public static IEnumerable<string[]> Enumerate(TextReader src, DateTime startTime, DateTime endTime)
        {
            var reader = src;
            var itemStartTime = startTime;
            var itemEndTime = endTime;


            var currentLine = 0;
            Func<string> readLine = () =>{
                                        currentLine++;
                                        return reader.ReadLine();
                                    };

            // The header must be a line of quoted titles; a null header from empty input makes
            // ParseLine fail before anything is yielded.
            var fieldNames = ParseLine(reader.ReadLine());
            // The first title is replaced with "Time" whatever the file holds there, so callers
            // can select the timestamp column by that name.
            fieldNames[0] = "Time";

            var itemNames = fieldNames;

            // The header row is always yielded before any data row, so consumers can take the
            // first element as the column titles.
            yield return itemNames;

            var line = readLine();
            
            // Reading stops at end of input or at the first empty line; rows after a blank line
            // are never read.
            while (!string.IsNullOrEmpty(line))
            {
                PerfmonSample currentSample = null;
                try
                {
                    // Each row is parsed against the header's column count.
                    currentSample = PerfmonSample.ParseFromLine(itemNames.Length, line);
                }
                catch (Exception)
                {
                    // Reports the data-row number and text, then rethrows, so enumeration ends at
                    // the first bad row.
                    Console.WriteLine("Unhandled error during parsing of line: {0}, Line - {1}", currentLine, line);
                    throw;
                }


                Debug("Post parsing");

                // Both bounds are inclusive; a row stamped exactly at endTime is kept.
                if (currentSample.Time >= itemStartTime && currentSample.Time <= itemEndTime)
                {

                    yield return currentSample.StringValues;
                }
                line = readLine();
            }
        }

    
        /// <summary>
        /// Column names
        /// </summary>
        public String[] Titles
        {
            get { return fieldNames; }
        }
        /// <summary>
        /// List of all samples found in log
        /// </summary>
        public IList<PerfmonSample> Samples
        {
            get { return samples; }
        }
    
        /// <summary>
        /// Initializes a parser, parsing the given CSV input
        /// </summary>
        /// <param name="src">Trace CSV input</param>
        private void Parse(TextReader src, DateTime startTime, DateTime endTime)
        {
            // This path closes the reader after reading; Enumerate leaves closing to the caller.
            reader = src;

            ParseHeader();
            ParseRows();

            reader.Close();
        }
        /// <remarks>Source of the trace CSV</remarks>
        private TextReader reader;
        
        /// <remarks>For keeping track of debug information only</remarks>
        private int currentLine;
        /// <remarks>
        /// Trace start time.
        /// Default setting is minimum time possible, hence the standard, unfiltered behavior.
        /// Modify to filter out trace rows that refer to times out of range
        /// </remarks>
        private DateTime startTime = DateTime.MinValue;
        /// <remarks>
        /// Trace end time.  
        /// Default setting is maximum time possible, hence the standard, unfiltered behavior.
        /// Modify to filter out trace rows that refer to times out of range
        /// </remarks>
        private DateTime endTime = DateTime.MaxValue;

        /// <summary>
        /// Takes the line as seen and extracts the items enclosed in '"' charachters.
        /// </summary>
        /// <param name="line">Line you wish to parse</param>
        /// <returns>Array of quoted items present in line</returns>
        public static string[] ParseLine(string line)
        {
            // Only text between quote pairs is kept; separators outside quotes are skipped. For
            // example "a","b,c" gives ["a", "b,c"]. Any text after the last quoted item, such as a
            // trailing comma, throws FormatException. An empty line gives an empty array.
            int i = 0;
            List<string> subStrings = new List<string>();
            while (i < line.Length)
            {
                int openingPos = line.IndexOf('"', i);
                if (openingPos == -1)
                {
                    throw new FormatException("Missing '\"' in line: " + line);
                }
                int closingPos = line.IndexOf('"', openingPos + 1);
                if (closingPos == -1)
                {
                    throw new FormatException("Missing matching '\"' in line: " + line);
                }
                subStrings.Add(line.Substring(openingPos + 1, closingPos - openingPos - 1));
                // Resumes after the closing quote, so a quote never opens two items.
                i = closingPos + 1;
            }
            return subStrings.ToArray();
        }

        
        /// <remarks>For collecting sample values</remarks>
        private IList<PerfmonSample> samples = new List<PerfmonSample>();
        /// <remarks>For storing column titles</remarks>
        private String[] fieldNames;

        /// <summary>
        /// Parses the 'header' line of the trace CSV, which indicates its format
        /// </summary>
        private void ParseHeader()
        {
            fieldNames = ParseLine(ReadLine());
            fieldNames[0] = "Time";
        }

        /// <summary>
        /// Parses the rows of the CSV, iteratively. Rows which have time not between 
        /// startTime and endTime are overlooked.
        /// </summary>
        private void ParseRows()
        {
            string line = ReadLine();
            try
            {
                while (!String.IsNullOrEmpty(line))
                {
                    PerfmonSample currentSample = PerfmonSample.ParseFromLine(fieldNames.Length, line);
                    Debug("Post parsing");
                    if (currentSample.Time >= startTime && currentSample.Time <= endTime)
                    {
                        samples.Add(currentSample);
                    }
                    line = ReadLine();
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Unhandled error during parsing of line: {0}, Line - {1}", currentLine, line);
                throw;
            }

        }

        /// <summary>
        /// Reads the next line in the source file, and synchronizes the debugging information
        /// </summary>
        /// <returns>The next line in the source file</returns>
        private string ReadLine()
        {
            // Here the header is counted too, so reported numbers match 1-based file lines.
            currentLine++;
            Debug("Line#" + currentLine);

            string s = reader.ReadLine();
            Debug(" - " + s);

            return s;
        }
        /// <summary>
        /// Hook for debugging messages; does nothing
        /// </summary>
        /// <param name="str">Debugging message</param>
        public static void Debug(string str)
        {
        }

    }
}
