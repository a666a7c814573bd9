/*
 * Dumps the raw Event table from the export database to EventReport.csv and adds two columns that
 * turn the short and long description codes into text. Header names come from the table's column
 * map sorted by column index, so they line up with the values each row lists by position.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Ralsalia.Server.Tools.Analysis;
using System.Collections.Generic;

namespace Ralsalia.Server.Tools.Reports.Transactions
{
    class EventReport : BaseReport
    {
        public EventReport(string reportPath, ExportDb exportDB) : base(reportPath, exportDB)
        {
            
        }

        public override void Go()
        {

            TextWriter tw = new StreamWriter(Path.Combine(reportPath, "EventReport.csv"));

            StringBuilder header = new StringBuilder();
            var table = exportDB.Tables["Event"];

            // The positions of the two description columns are looked up once. A table lacking
            // either column makes the dictionary lookup throw before any line is written.
            int shortDescIdx = table.GetColumnMap()["ShortDescription"];
            int longDescIdx = table.GetColumnMap()["LongDescription"];

            foreach (var column in table.GetColumnMap().OrderBy(pair => pair.Value))
            {
                header.Append(column.Key).Append(", ");
            }
            header.Append("ShortDescriptionString, LongDescriptionString");

            tw.WriteLine("{0}", header.ToString());

            // The first row returned by GetRows is left out of the output.
            foreach (var row in table.GetRows().Skip(1))
            {
                StringBuilder line = new StringBuilder();
                row.ForEach(col => line.Append(col).Append(", "));

                line.Append(GetDescription(row[shortDescIdx].ToString(), exportDB.ShortEventCodes)).Append(", ");

                line.Append(GetDescription(row[longDescIdx].ToString(), exportDB.LongEventCodes)).Append(", ");
                
                
                tw.WriteLine("{0}", line.ToString());
            }

            

            tw.Close();
        }


        /// <summary>
        /// Parses the cell as an integer and looks it up in the given code map. A non-numeric cell
        /// and an unknown code both give ???. For example, "12" returns the text stored under 12 if
        /// that key exists.
        /// </summary>
        private string GetDescription(string col, Dictionary<int, string> descMap)
        {
            try
            {
                int id = int.Parse(col);
                return descMap[id];
            }
            catch (Exception)
            {
                return "???";
            }
        }
    }
}
