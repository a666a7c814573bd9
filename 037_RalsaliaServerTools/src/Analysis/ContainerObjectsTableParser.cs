using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralsalia.Server.Tools.Analysis
{
    /// <summary>
    /// Parses a table whose data rows hold a leading value and two embedded XML documents, keeping
    /// the header row as trimmed strings and each data row as three cells that configured field
    /// converters may replace with typed values.
    /// </summary>
    class ContainerObjectsTableParser : GenericTableParser
    {
        public ContainerObjectsTableParser(string name)
            : base(name)
        {
        }
        public ContainerObjectsTableParser(string name, FieldConverterDefinition[] fields)
            : base(name, fields)
        {
        }

        public override void AcceptLine(string line, int inTableLine) {
            // The first table line is the header: it builds the column-name map, and each
            // converter gets its column index from that map.
            if (inTableLine == 1) {
                var cells = line.Split(',');
                var trimmed = Array.ConvertAll(cells, cell => cell.Trim());
                columnMap = new Dictionary<string, int>();
                for (int i = 0; i < trimmed.Length; ++i) {
                    GetColumnMap()[trimmed[i].Trim()] = i;
                }
                if (fieldConverter != null) {
                    foreach (var field in fieldConverter) {
                        if (!GetColumnMap().ContainsKey(field.Name)) {
                            // A converter whose name is not in the header stops parsing here,
                            // before any data row is read.
                            throw new ApplicationException(string.Format("Expected column: '{0}' at table header", field.Name));
                        }
                        field.FieldIdx = GetColumnMap()[field.Name];
                    }
                }
                rows.Add(trimmed);
            }
            else {
                // ParseLine always yields three cells (leading value, driver-info XML,
                // characteristics XML), whatever the header width.
                var comps = ParseLine(line);
                var row = Array.ConvertAll(comps, cell => (object)cell);
                if (fieldConverter != null) {
                    foreach (var fieldInfo in fieldConverter) {
                        try {
                            // The converted value replaces the string cell in place; a failure is
                            // rethrown with the raw cell text and the original message.
                            row[fieldInfo.FieldIdx] = fieldInfo.Converter(comps[fieldInfo.FieldIdx]);
                        } catch (Exception e) {
                            throw new ApplicationException(string.Format("Exception caught while parsing cell: '{0}'\nError: {1}", comps[fieldInfo.FieldIdx], e.Message));
                        }
                    }
                }
                rows.Add(row);
            }
        }

        private static string[] ParseLine(string line) {
            var result = new string[] { "", "", "" };
            try {
                // With no comma, IndexOf returns -1 and Substring throws; the catch below then
                // leaves the cells empty.
                result[0] = (line.Substring(0, line.IndexOf(',')));
                var driverInfoStart = line.IndexOf("<?xml version=\"1.0\" encoding=\"utf-16\"?>  <ContainerDriverInfo");
                var chStart = line.IndexOf("<?xml version=\"1.0\" encoding=\"utf-16\"?>  <ContainerCharacteristics");
                // Driver info is the text between the two declarations, so both must exist. For
                // example, markers at 10 and 50 give a 40-character slice with its trailing comma
                // and spaces trimmed.
                if (driverInfoStart > 0 && chStart > 0) {
                    result[1] = line.Substring(driverInfoStart, chStart - driverInfoStart).TrimEnd(' ', ',');
                }
                if (chStart > 0) {
                    result[2] = line.Substring(chStart).TrimEnd(' ', ',');
                }
            } catch (Exception) {
                // Cells filled before the failure are kept, and only the first 100 characters of
                // the line are printed.
                Console.WriteLine("Error parsing line: {0} [...]", line.Substring(0, Math.Min(100, line.Length)));
            }
            return Array.ConvertAll(result, cell => cell.Trim());
        }
    }
}
