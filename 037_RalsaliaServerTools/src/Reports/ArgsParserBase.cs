/*
 * Shared command line helpers for report tools. Derived classes supply UsageAndExit, and
 * ParseMultiRange turns text such as "1-3,7" into Range objects with both bounds included,
 * reporting any malformed part through that hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralsalia.Server.Tools.Reports
{
    public abstract class ArgsParserBase
    {
        public class Range
        {
            public Range(long min, long max) { Min = min; Max = max; }
            public long Min { get; private set; }
            public long Max { get; private set; }
        }

        public abstract void UsageAndExit(string error);
        public void UsageAndExit() { UsageAndExit(null); }

        /// <summary>
        /// Any parse failure, including overflow or empty text, goes to UsageAndExit. The 0 is
        /// returned only if a derived class's UsageAndExit returns.
        /// </summary>
        private int StringToInt(string str)
        {
            try
            {
                return int.Parse(str);
            }
            catch (Exception )
            { }
            UsageAndExit("Error while parsing argument: expected number but got: " + str);
            return 0;
        }
        /// <summary>
        /// Splits on ',' and then on '-': "3" gives [3,3], "1-4" gives [1,4], and "1-2-3" is
        /// rejected. A negative bound cannot be written because '-' is the separator. Ranges keep
        /// their input order.
        /// </summary>
        protected Range[] ParseMultiRange(string rangeStr)
        {
            LinkedList<Range> list = new LinkedList<Range>();
            foreach (string single in rangeStr.Split(','))
            {
                string[] range = single.Split('-');
                if (range.Length == 2)
                {
                    int start = StringToInt(range[0]);
                    int end = StringToInt(range[1]);
                    list.AddLast(new Range(start, end));
                }
                else if (range.Length == 1)
                {
                    int id = StringToInt(range[0]);
                    list.AddLast(new Range(id, id));
                }
                else
                    UsageAndExit("Range is not in correct format: expected <num>,<min>-<max>, but got: " + single);
            }
            return list.ToArray();
        }
    }
}
