using System;
using System.Collections.Generic;
using System.IO;

namespace Ralsalia.Server.Tools.Analysis
{
	/// <summary>
	/// Reads a database export as ExportDatabase writes it: a "Table='Name', " line opens each
	/// table, its first line is the header and the lines after it are rows, up to the next table.
	/// Each table is kept in Tables under its name, the header as its first row.
	/// </summary>
	public class ExportDbParser
	{
		private const string TablePrefix = "Table=";
		private readonly TextReader src;

		public Dictionary<string, ITable> Tables { get; private set; }

		protected ExportDbParser(TextReader src)
		{
			this.src = src;
			Tables = new Dictionary<string, ITable>();
		}

		protected void ParseInternal()
		{
			ITableParser current = null;
			int inTableLine = 0;
			string line;
			while ((line = src.ReadLine()) != null)
			{
				if (line.StartsWith(TablePrefix))
				{
					string name = line.Split('\'')[1];
					GenericTableParser table = name == "ContainerObjects" ? new ContainerObjectsTableParser(name) : new GenericTableParser(name);
					Tables[name] = table;
					current = table;
					inTableLine = 0;
					continue;
				}
				// Text before the first table and the blank lines that close each table are not rows.
				if (current == null || line.Trim().Length == 0)
				{
					continue;
				}
				current.AcceptLine(line, ++inTableLine);
			}
		}
	}
}
