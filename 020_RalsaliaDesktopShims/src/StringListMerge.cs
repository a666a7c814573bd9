using System;
using System.Collections.Generic;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Shims
{
	/// <summary>
	/// Does a three-way merge to a list of string.
	/// 
	/// N.B: This change can be considered as a "hack" on the proper way to do it
	/// (see http://en.wikipedia.org/wiki/Merge_(SVN)#Three-way_merge) because
	/// there is a need to merge values from the 'changeset' (the layer we currently
	/// commit). We consider a value from 'changeset' to be relevant ONLY if it does
	/// NOT exist in the 'original'. This technique avoids older incorrect values leaking
	/// from layers upon rebase operations.
	/// </summary>
	public class StringListMerge
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(StringListMerge));

		public static string[] Merge(
			string[] original,
			string[] old,
			string[] patch,
			string[] changeset)
		{
			// The inputs are copied into new lists so the caller's arrays are never changed.
			List<string> mergeOriginal = new List<string>(original);
			List<string> mergeOld = new List<string>(old);
			List<string> mergePatch = new List<string>(patch);
			List<string> mergeChangeset = new List<string>(changeset);

			// First, entries also present in patch are dropped from old. Then the remaining old
			// entries are dropped from original. Entries removed only in the patch therefore stay.
			RemoveMatchingEntries(mergeOld, mergePatch);
			RemoveMatchingEntries(mergeOriginal, mergeOld);

			List<string> merged;
			// The changeset is ignored when every one of its values is already in the reduced
			// original. For example, original [A,B] with changeset [B] gives [A,B]. With changeset
			// [C], the result is [C,A,B], with changeset entries first.
			if (IsSuperset(mergeOriginal, mergeChangeset))
			{
				merged = mergeOriginal;
			}
			else
			{
				RemoveMatchingEntries(mergeOriginal, mergeChangeset);
				merged = new List<string>(mergeChangeset);
				merged.AddRange(mergeOriginal);
			}

			string[] result = merged.ToArray();
			LogMerge(original, old, patch, changeset, result);
			return result;
		}

		private static void LogMerge(
			string[] original,
			string[] old,
			string[] patch,
			string[] changeset,
			string[] merged)
		{
			// The trace is written only when all four inputs are non-empty.
			if (original.Length != 0 && old.Length != 0
				&& patch.Length != 0 && changeset.Length != 0)
			{
				logger.TraceFormat("Original = {0}, Old = {1}, Patch = {2}, Changeset = {3} Merged = {4}",
					AsString(original),
					AsString(old),
					AsString(patch),
					AsString(changeset),
					AsString(merged));
			}
		}

		private static bool IsSuperset(IEnumerable<string> originalList, IEnumerable<string> patchList)
		{
			HashSet<string> mergePatch = new HashSet<string>(patchList, StringComparer.OrdinalIgnoreCase);
			HashSet<string> mergeOriginal = new HashSet<string>(originalList, StringComparer.OrdinalIgnoreCase);
			return mergeOriginal.IsSupersetOf(mergePatch);
		}

		private static string AsString(string[] stringArray)
		{
			return string.Format("[{0}]", string.Join(",", stringArray));
		}

		private static void RemoveMatchingEntries(List<string> target, IEnumerable<string> entriesToRemove)
		{
			foreach (string entry in entriesToRemove)
			{
				RemoveMatchingEntry(target, entry);
			}
		}

		private class MatchPredicate
		{
			private string entry;
			
			public MatchPredicate(string entry)
			{
				this.entry = entry;
			}
			
			public bool IsMatch(string other)
			{
				// Matching ignores case throughout, and RemoveAll removes every duplicate of an
				// entry.
				return entry.Equals(other, StringComparison.OrdinalIgnoreCase);
			}
		}
		
		private static void RemoveMatchingEntry(List<string> target, string entry)
		{
			MatchPredicate predicate = new MatchPredicate(entry);
			target.RemoveAll(predicate.IsMatch);
		}
	}
}
