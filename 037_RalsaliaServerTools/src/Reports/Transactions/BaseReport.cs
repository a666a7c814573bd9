/*
 * Shared base for transaction reports that hold an output path and an ExportDb and run through Go.
 * Its static helpers build CSV rows from arrays, reshape arrays and compute week boundaries. The
 * nested TableWriter writes a header when it is constructed, then writes lines either in one
 * AddLine call or gathered column by column through StartLine, AddColsToLine and CompleteLine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Ralsalia.Server.Tools.Analysis;

namespace Ralsalia.Server.Tools.Reports.Transactions
{
    internal abstract class BaseReport
    {
        protected string reportPath;
        protected ExportDb exportDB;

        public BaseReport(string reportPath, ExportDb exportDb)
        {
            this.reportPath = reportPath;
            exportDB = exportDb;
        }

        public abstract void Go();
        

        protected static string ArrayToString(object[] row)
        {
            string res = "";
            foreach (object elem in row)
            {
                // Every element is followed by a comma, so ["a", 1] becomes "a,1,".
                res += elem + ",";
            }
            return res;
        }

        public static T[] ArrayDup<T>(T[] array, int dup)
        {
            T[] res = new T[array.Length*dup];
            for (int i=0; i<res.Length; i++)
            {
                // Repeats the whole array dup times: [a, b] with 2 gives [a, b, a, b]; a zero dup
                // or an empty input yields an empty array.
                res[i] = array[i%array.Length];
            }
            return res;
        }


        protected static object[] AddCol(object[] row, int idx, Func<object> func)
        {
            object[] newRow = new object[row.Length+1];
            Array.Copy(row, 0, newRow, 0, idx + 1);
            Array.Copy(row, idx+1, newRow, idx+2, row.Length - idx - 1);
            // The new value lands just after idx: [a, b, c] with idx 0 becomes [a, x, b, c]; idx
            // may run from -1, which inserts at the front, to row.Length - 1, which appends.
            newRow[idx + 1] = func();
            return newRow;
        }
        
        public static int WeekNumber(DateTime dt)
        {
            CultureInfo ci = CultureInfo.CurrentCulture;
            // Uses the current culture's calendar with weeks starting on Monday and the
            // first-four-day rule.
            return ci.Calendar.GetWeekOfYear(dt, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }

        public static DateTime GetStartOfWeek(DateTime time, DayOfWeek firstDayWeek)
        {
            int diff = time.DayOfWeek - firstDayWeek;
            if (diff < 0)
            {
                // Steps back to the most recent firstDayWeek: a Sunday with Monday as the first
                // day gives -1 + 7 = 6 days back, and the result keeps only the date at midnight.
                diff += 7;
            }
            DateTime newTime = time.Subtract(TimeSpan.FromDays(diff));
            return new DateTime(newTime.Year, newTime.Month, newTime.Day, 0, 0, 0, 0);
        }

        public static T[] CombineArrays<T>(T[] array1, T[] array2)
        {
            var combinedArray = new T[array1.Length + array2.Length];
            array1.CopyTo(combinedArray, 0);
            array2.CopyTo(combinedArray, array1.Length);
            
            return combinedArray;
        }

        public static T[] ArrayAppend<T>(T[] array1, params T[] add)
        {
            T[] array2 = add;
            return CombineArrays<T>(array1, array2);
        }


        public class TableWriter
        {
            private LinkedList<Object> line;
            private TextWriter writer;
            private string[] title;

            public TableWriter(TextWriter writer, params string[] title)
            {
                this.writer = writer;
                this.title = title;
                writer.WriteLine(ArrayToString(title));
            }

            public void AddLine(params object[] cols)
            {
                var sb = new System.Text.StringBuilder();
                // Columns come in pairs of a format string and its value, one pair per title: with
                // two titles, AddLine("{0}", 5, "{0:F2}", 1.5) writes "5, 1.50, ".
                if (cols.Length != title.Length * 2)
                {
                    throw new ApplicationException(string.Format("Line length ({0}) is different than title length({1})", cols.Length, title.Length));
                }
                for (int i = 0; i < cols.Length; i += 2)
                {
                    sb.Append(string.Format(cols[i] + ", ", cols[i + 1]));
                }

                writer.WriteLine(sb);
            }

            public void StartLine()
            {
                line = new LinkedList<object>();
            }

            public void AddColsToLine(params object[] cols)
            {
                if (line == null)
                {
                    StartLine();
                }
                foreach (var c in cols)
                {
                    line.AddLast(c);
                }
            }

            public void CompleteLine()
            {
                // Requires a StartLine or AddColsToLine call since the last completion; clearing
                // line afterwards makes the next AddColsToLine start a fresh row.
                AddLine(line.ToArray());
                line = null;
            }
        }
    }
}
