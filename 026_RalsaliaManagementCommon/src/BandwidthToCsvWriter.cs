using System;
using System.Collections.Generic;
using System.IO;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// Writes bandwidth limit rules to a CSV file that CsvToBandwidthParser reads back: a header
    /// line, then one rule a line. Unset values are written as empty cells.
    /// </summary>
    public class BandwidthToCsvWriter : IDisposable
    {
        public const string Header = "Subnet,Site,DownloadLimitKbps,UploadLimitKbps,StartTime,EndTime,DaysOfWeek";

        private readonly StreamWriter writer;

        public BandwidthToCsvWriter(string path)
        {
            writer = new StreamWriter(path);
        }

        public void WriteRulesToCsv(IEnumerable<SubnetBandwidthLimitInfo> rules)
        {
            writer.WriteLine(Header);
            foreach (var rule in rules)
            {
                writer.WriteLine(string.Join(",", rule.SubnetMaskV4, rule.Site, rule.DownloadLimit, rule.UploadLimit,
                                             rule.StartTime, rule.EndTime, rule.DaysOfWeek));
            }
        }

        public void Dispose()
        {
            writer.Dispose();
        }
    }
}
