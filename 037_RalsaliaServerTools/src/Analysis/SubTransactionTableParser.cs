using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common;

namespace Ralsalia.Server.Tools.Analysis
{
	/// <summary>
	/// Reads a dump of the SubTransaction table saved as CSV: the first line holds the column
	/// names, each further line one row, dates as FieldConverterDefinition.DateFormat. Rows that
	/// start before startTime, end after endTime or belong to an excluded CVD are left out.
	/// </summary>
	class SubTransactionTableParser : GenericTableParser
	{
		private SubTransactionTableParser() : base("SubTransaction", new[]
		{
			FieldConverterDefinition.LongConverter("PvdId"),
			FieldConverterDefinition.DateConverter("StartTime"),
			FieldConverterDefinition.DateConverter("EndTime"),
			FieldConverterDefinition.LongConverter("TrnType"),
			FieldConverterDefinition.LongConverter("TrnStatus"),
			FieldConverterDefinition.LongConverter("TotalFileCount"),
			FieldConverterDefinition.LongConverter("TotalDataSize"),
			FieldConverterDefinition.LongConverter("PostDedupDataSize"),
			FieldConverterDefinition.LongConverter("ActualTransferSize")
		})
		{
		}

		public static IList<SubTransaction> ParseFromFile(string fileName, DateTime startTime, DateTime endTime, int[] cvdExcludeList)
		{
			using (var reader = new StreamReader(fileName))
			{
				return ParseStream(reader, startTime, endTime, cvdExcludeList);
			}
		}

		public static IList<SubTransaction> ParseStream(TextReader reader, DateTime startTime, DateTime endTime, int[] cvdExcludeList)
		{
			var parser = new SubTransactionTableParser();
			int inTableLine = 0;
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				if (line.Trim().Length > 0)
				{
					parser.AcceptLine(line, ++inTableLine);
				}
			}

			var subTransactions = new List<SubTransaction>();
			foreach (object[] row in parser.GetRows().Skip(1))
			{
				var subTransaction = new SubTransaction
				{
					PvdId = (long)row[parser.columnMap["PvdId"]],
					PvdName = (string)row[parser.columnMap["PvdName"]],
					StartTime = (DateTime)row[parser.columnMap["StartTime"]],
					EndTime = (DateTime)row[parser.columnMap["EndTime"]],
					Type = (SubTransaction.TransactionType)(long)row[parser.columnMap["TrnType"]],
					Status = new ServerError((ServerError.Code)(long)row[parser.columnMap["TrnStatus"]]),
					NumFiles = (long)row[parser.columnMap["TotalFileCount"]],
					DataSize = (long)row[parser.columnMap["TotalDataSize"]],
					PostDedupDataSize = (long)row[parser.columnMap["PostDedupDataSize"]],
					ActualTransfer = (long)row[parser.columnMap["ActualTransferSize"]]
				};
				if (subTransaction.StartTime < startTime || subTransaction.EndTime > endTime)
					continue;
				if (cvdExcludeList != null && cvdExcludeList.Contains((int)subTransaction.PvdId))
					continue;
				subTransactions.Add(subTransaction);
			}
			return subTransactions;
		}
	}
}
