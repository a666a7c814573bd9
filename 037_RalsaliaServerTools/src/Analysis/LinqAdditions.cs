/*
 * Extension methods that treat a sequence of arrays as a table whose first row holds column
 * titles. Each column operation maps titles to positions from that first row, then lazily yields
 * every row, title row included, with columns selected, removed, inserted or appended. InsertColAt
 * and AddCol reuse one output buffer per enumeration, so rows that must be kept should go through
 * ToArray, which clones each row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralsalia.Server.Tools.Analysis {
	public static class LinqAdditions {
		public static IEnumerable<object[]> SelectCol(this IEnumerable<object[]> table, string[] colNames) {
			int row_count = 0;
			int[] colIdx = new int[colNames.Length];
			foreach (object[] row in table) {
				row_count += 1;
				// Only the title row builds the map, and later rows reuse the resolved indices. A
				// missing title is reported to standard error and enumeration goes on.
				if (row_count == 1) {
					var titleMap = new Dictionary<string, int>();
					for (int i = 0; i < row.Length; i++)
						titleMap[(string)row[i]] = i;
					for (int i = 0; i < colNames.Length; i++) {
						try {
							colIdx[i] = titleMap[colNames[i]];
						} catch (Exception exc) {
							Console.Error.WriteLine("Exception thrown while selecting column: {0}\nError: {1}", colNames[i], exc.Message);
						}
					}
				}
				yield return SelectCol(row, colIdx);
			}
		}

		private static object[] SelectCol(object[] row, int[] colIdx) {
			object[] selectedRow = new object[colIdx.Length];
			for (int i = 0; i < colIdx.Length; i++) {
				try {
					selectedRow[i] = row[colIdx[i]];
				} catch (Exception exc) {
					Console.Error.WriteLine("Exception thrown while selecting column value\nError: {0}", exc.Message);
				}
			}
			return selectedRow;
		}

		public static IEnumerable<object[]> RemoveCol(this IEnumerable<object[]> table, string[] delColNames) {
			int row_count = 0;
			int[] colIdx = new int[delColNames.Length];
			foreach (object[] row in table) {
				row_count += 1;
				if (row_count == 1) {
					var titleMap = new Dictionary<string, int>();
					for (int i = 0; i < row.Length; i++)
						titleMap[(string)row[i]] = i;
					for (int i = 0; i < delColNames.Length; i++)
						colIdx[i] = titleMap[delColNames[i]];
					// The private overload walks positions in ascending order and sizes its output
					// as the row length minus the index count, so the indices must be sorted and
					// free of duplicates.
					Array.Sort(colIdx);
					colIdx = colIdx.Distinct().ToArray();
				}
				yield return RemoveCol(row, colIdx);
			}
		}

		/// <summary>
		/// Five values with positions {1,3}: values 0 and 2 are copied and 1 and 3 are skipped.
		/// Once the last position is passed, Array.Copy moves the remaining value 4 into slot 2.
		/// </summary>
		private static object[] RemoveCol(object[] row, int[] colIdx) {
			if (colIdx.Length == 0)
				return (object[])row.Clone();
			int idxr = 0;
			int idxw = 0;
			int k = 0; // deleted column index
			object[] prunedRow = new object[row.Length - colIdx.Length];
			while (idxw < prunedRow.Length) {
				if (idxr < colIdx[k]) {
					prunedRow[idxw] = row[idxr];
					idxw++;
					idxr++;
				} else if (idxr == colIdx[k]) {
					idxr++;
					k++;
					if (k >= colIdx.Length) {
						Array.Copy(row, idxr, prunedRow, idxw, prunedRow.Length - idxw);
						return prunedRow;
					}
				}
			}

			return prunedRow;
		}

		/// <summary>
		/// The new column lands just after idx. With idx 1 and four values, values 0–1 stay, 2–3
		/// shift to slots 3–4, and slot 2 gets colName on the title row or func's result on later
		/// rows.
		/// </summary>
		public static IEnumerable<object[]> InsertColAt(this IEnumerable<object[]> table, string colName, int idx, Func<object[], object> func) {
			object[] newRow = null;
			int row_count = 0;
			foreach (object[] row in table) {
				row_count += 1;
				if (row_count == 1) {
					newRow = new object[row.Length + 1];
				}
				Array.Copy(row, 0, newRow, 0, idx + 1);
				Array.Copy(row, idx + 1, newRow, idx + 2, row.Length - idx - 1);
				if (row_count > 1)
					newRow[idx + 1] = func(row);
				else
					newRow[idx + 1] = colName;
				yield return newRow;
			}
		}

		public static IEnumerable<T[]> AddCol<T>(this IEnumerable<T[]> table, T colName, Func<T[], T> func) {
			return AddCol(table, colName, (row, title, GetCol) => func(row));
		}

		public static T[][] ToArray<T>(this IEnumerable<T[]> table) {
			// The source is enumerated once, by the copy loop.
			List<T[]> output = new List<T[]>();
			foreach (T[] row in table)
				output.Add((T[])row.Clone());
			return output.ToArray();
		}

		/// <summary>
		/// Both shorter overloads adapt their callback to the four-argument form and drop the
		/// arguments it doesn't take.
		/// </summary>
		public static IEnumerable<T[]> AddCol<T>(this IEnumerable<T[]> table, T colName, Func<T[], T[], GetColDelegate<T>, T> func) {
			return AddCol(table, colName, (row, title, lineno, GetCol) => func(row, title, GetCol));
		}

		public delegate T GetColDelegate<T>(T colTitle, T defaultVal);

		public static IEnumerable<T[]> AddCol<T>(this IEnumerable<T[]> table, T colName, Func<T[], T[], int, GetColDelegate<T>, T> getColValue) {
			T[] newRow = null, title = null;
			var titleMap = new Dictionary<T, int>();
			int row_count = 0;
			foreach (T[] row in table) {
				T[] r = row;
				// Looks up the current row's value by title and returns defaultVal when that value
				// is null.
				GetColDelegate<T> GetCol = (colTitle, defaultVal) => {
					T x = r[titleMap[colTitle]];
					if (x == null)
						return defaultVal;
					else
						return x;
				};
				row_count += 1;
				if (row_count == 1) {
					newRow = new T[row.Length + 1];
					title = newRow;
				}
				Array.Copy(row, 0, newRow, 0, row.Length);
				// The title row counts as row one, so data rows get line numbers starting at 1.
				if (row_count > 1)
					newRow[row.Length] = getColValue(row, title, row_count - 1, GetCol);
				else {
					newRow[row.Length] = colName;
					// The titles are copied out of the reused buffer so later rows can't overwrite
					// them, and the map includes the new column.
					title = title.ToArray();
					for (int i = 0; i < title.Length; i++)
						titleMap[title[i]] = i;
				}
				yield return newRow;
			}
		}

		/// <summary>
		/// Returns the zero-based position of the first match, or -1 when nothing matches or the
		/// sequence is empty.
		/// </summary>
		public static int IndexOfFirst<T>(this IEnumerable<T> table, Predicate<T> pred) {
			int idx = -1;
			foreach (T t in table) {
				idx++;
				if (pred(t))
					return idx;
			}
			return -1;
		}
	}
}
