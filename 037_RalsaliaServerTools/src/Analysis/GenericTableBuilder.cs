/*
 * Exposes an already-built table as an ITable. The name, rows and column-name-to-index map are
 * returned exactly as the constructor received them, without checks or copies.
 */
using System.Collections.Generic;

namespace Ralsalia.Server.Tools.Analysis
{
    public class GenericTableBuilder : ITable
    {
        private readonly string Name;
        private readonly IEnumerable<object[]> Rows;
        /// <summary>
        /// Maps a column name to its position in each row array.
        /// </summary>
        private readonly Dictionary<string, int> ColumnMap;

        public GenericTableBuilder(string name,
                                   IEnumerable<object[]> rows,
                                   Dictionary<string, int> columnMap)
        {
            Name = name;
            Rows = rows;
            ColumnMap = columnMap;
        }

        public string GetName()
        {
            return Name;
        }

        public IEnumerable<object[]> GetRows()
        {
            return Rows;
        }

        public Dictionary<string, int> GetColumnMap()
        {
            return ColumnMap;
        }
     }
}
