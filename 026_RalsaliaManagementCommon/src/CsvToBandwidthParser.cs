using System;
using System.Collections.Generic;
using System.IO;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// Reads bandwidth limit rules from a CSV file written by BandwidthToCsvWriter: a header line,
    /// then one rule a line with the columns subnet, site, download limit, upload limit, start
    /// time, end time and days of week. An empty limit, time or days cell stays unset.
    /// </summary>
    public class CsvToBandwidthParser
    {
        private readonly string path;

        public CsvToBandwidthParser(string path)
        {
            this.path = path;
        }

        public IEnumerable<SubnetBandwidthLimitInfo> ReadCsvRules()
        {
            var rules = new List<SubnetBandwidthLimitInfo>();
            string[] lines = File.ReadAllLines(path);
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Trim().Length == 0)
                {
                    continue;
                }
                string[] cells = lines[i].Split(',');
                if (cells.Length != BandwidthToCsvWriter.Header.Split(',').Length)
                {
                    throw new FormatException("Line " + (i + 1) + " of " + path + " does not hold a bandwidth rule");
                }
                rules.Add(new SubnetBandwidthLimitInfo(cells[0].Trim(), cells[1].Trim(), Limit(cells[2]), Limit(cells[3]),
                                                       Optional(cells[4]), Optional(cells[5]), Optional(cells[6])));
            }
            return rules;
        }

        private static long? Limit(string cell)
        {
            return cell.Trim().Length == 0 ? (long?)null : long.Parse(cell.Trim());
        }

        private static string Optional(string cell)
        {
            return cell.Trim().Length == 0 ? null : cell.Trim();
        }
    }
}
