using System.Collections.Generic;

namespace Ralsalia.Server.Common.Management.Server.Server.ReportExporter
{
    /// <summary>
    /// A block of cells that a plugin gives for a report entry: its rows, written one under the
    /// other from the first column, with the style of the first cell of each row.
    /// </summary>
    public class Frame
    {
        public Frame()
        {
            Rows = new List<object[]>();
        }

        public IList<object[]> Rows { get; private set; }

        public string LabelStyle { get; set; }

        public HorizontalAlign Align { get; set; }
    }
}
