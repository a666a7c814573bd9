/*
 * Adds an emptiness test for any sequence and a comparer that orders AddRemoveProgram items by
 * DisplayName, ignoring letter case.
 */
using System.Collections.Generic;
using System.Linq;
using Management.Wpf;
using System.Collections;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf
{
    public static partial class ProgramsListControlExtensions
    {
        public static bool IsEmpty<T>(this IEnumerable<T> source)
        {
            // Any stops at the first element, so the whole sequence is not walked.
            return !source.Any();
        }
    }

    public class ProgramFilesSorter : IComparer<AddRemoveProgram>
    {
        public int Compare(AddRemoveProgram x, AddRemoveProgram y)
        {
            return StringUtils.CompareIgnoreCase(x.DisplayName, y.DisplayName);
        }
    }
}
