/*
 * Builds an in-memory table from comma-separated lines fed one at a time to AcceptLine. The
 * table's first line is the header. It defines the column map, fixes each converter's column index
 * and is kept as the first row of strings. Later lines must have as many fields as the header.
 * Their cells stay trimmed strings, except converter columns, which hold the converter's result.
 * FieldConverterDefinition pairs a column name with a parse function. LongConverter and
 * DateConverter supply Int64 and invariant-culture date parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Ralsalia.Server.Tools.Analysis
{
    public class FieldConverterDefinition
    {
        public delegate Object ConverterFunc(string value);
        /// <summary>
        /// Example cell: "3/7/2014 2:05:09 PM". Parsing uses the invariant culture, so the result
        /// does not depend on the machine's settings.
        /// </summary>
        public const string DateFormat = "M/d/yyyy h:mm:ss tt";

        public String Name { get; private set; }
        public ConverterFunc Converter { get; private set; }
        /// <summary>
        /// Written by GenericTableParser.AcceptLine when a header is read, so it holds the index
        /// from the most recent header that used this definition.
        /// </summary>
        public int FieldIdx { get; set; }

        public FieldConverterDefinition(string name, ConverterFunc converter)
        {
            Name = name;
            Converter = converter;
        }

        /// <summary>
        /// Int64.Parse throws on empty or non-numeric cells. AcceptLine rethrows that as an
        /// ApplicationException naming the cell.
        /// </summary>
        public static FieldConverterDefinition LongConverter(string name)
        {
            return new FieldConverterDefinition(
                name,
                delegate(string value)
                {
                    return Int64.Parse(value);
                }
            );
        }

        public static FieldConverterDefinition DateConverter(string name)
        {
            return new FieldConverterDefinition(
                name,
                delegate(string value)
                {
                    return DateTime.ParseExact(value, DateFormat, CultureInfo.InvariantCulture);
                }
            );
        }
    }

    
    class GenericTableParser : ITable, ITableParser
    {
        protected FieldConverterDefinition[] fieldConverter = null;
        protected String Name;
        /// <summary>
        /// Stays null until a header line arrives. A data line before any header fails on the Count
        /// check.
        /// </summary>
        protected Dictionary<string, int> columnMap;
        protected List<Object[]> rows;

        public GenericTableParser(String name)
        {
            Name = name;
            fieldConverter = null;
            this.rows = new List<Object[]>();
        }

        public GenericTableParser(String name, FieldConverterDefinition[] fields) : this(name)
        {
            fieldConverter = fields;
        }

        /// <summary>
        /// inTableLine is 1 for the header. Splitting ignores quoting, so a cell containing a comma
        /// becomes two fields and fails the count check. Example: header "Id, Time" gives the map
        /// {Id: 0, Time: 1}.
        /// </summary>
        public virtual void AcceptLine(string line, int inTableLine)
        {
            var fields = line.Split(',');
            fields = Array.ConvertAll(fields, delegate(string cell)
            {
                return cell.Trim();
            });

            if (inTableLine == 1)
            {
                // This is a managed table header
                columnMap = new Dictionary<string, int>();
                for (int i = 0; i < fields.Length; i++)
                {
                    // With duplicate header names, the later index wins.
                    this.GetColumnMap()[fields[i].Trim()] = i;
                }

                if (this.fieldConverter != null)
                {
                    foreach (FieldConverterDefinition f in fieldConverter)
                    {
                        if (!this.GetColumnMap().ContainsKey(f.Name))
                        {
                            // A missing converter column fails at the header, before any data row
                            // is accepted.
                            throw new ApplicationException(String.Format("Expected column: '{0}' at table header", f.Name));
                        }
                        else
                        {
                            f.FieldIdx = this.GetColumnMap()[f.Name];
                        }
                    }
                }

                // The header row is stored too, so the first row from GetRows is the column names.
                rows.Add(fields);
            }
            else
            {
                // Example: after a three-column header, the line "a,b" throws here and no row is
                // added.
                if (fields.Length != this.GetColumnMap().Count)
                {
                    throw new ApplicationException(String.Format("Expected {0} fields in table line, got: {1} fields. \nline: '{2}'\nTable: {3}", this.GetColumnMap().Count, fields.Length, line, this.Name));
                }

                Object[] convertedFields = Array.ConvertAll(fields, delegate(string cell)
                {
                    return (Object)cell;
                });

                if (this.fieldConverter != null)
                {
                    foreach (FieldConverterDefinition f in this.fieldConverter)
                    {
                        try
                        {
                            // Only the converter columns are replaced. If a converter throws, the
                            // whole line is rejected and nothing is added for it.
                            convertedFields[f.FieldIdx] = f.Converter(fields[f.FieldIdx]);
                        }
                        catch (Exception e)
                        {
                            throw new ApplicationException(String.Format("Exception caught while parsing cell: '{0}'\nError: {1}", fields[f.FieldIdx], e.Message));
                        }
                    }
                }

                rows.Add(convertedFields);
            }
        }

        public string GetName()
        {
            return Name;
        }

        public IEnumerable<object[]> GetRows()
        {
            return rows;
        }

        public Dictionary<string, int> GetColumnMap()
        {
            return columnMap;
        }
    }
}
