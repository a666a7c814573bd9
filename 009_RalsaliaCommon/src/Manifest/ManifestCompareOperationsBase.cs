using System.Collections.Generic;

namespace Ralsalia.Common.Manifest
{
    /// <summary>
    /// Walks two manifests side by side, level by level, matching the entries of each level by
    /// name (ordinal, ignoring case, the order both manifests keep): an entry found on one side
    /// only goes to HandleOnlyInLhs or HandleOnlyInRhs, a pair of entries with one name to
    /// HandleMatch, which calls RecurseMatchingNodes to go on with their children.
    /// </summary>
    public abstract class ManifestCompareOperationsBase
    {
        protected abstract void HandleOnlyInLhs(IBfsStreamingEnumerator iterLhs);

        protected abstract void HandleOnlyInRhs(IBfsStreamingEnumerator iterRhs);

        protected abstract void HandleMatch(IBfsStreamingEnumerator iterLhs, IBfsStreamingEnumerator iterRhs);

        /// <summary>
        /// When false, the walk of a level ends with the left side's entries, and right entries
        /// after the last left one are not visited.
        /// </summary>
        protected virtual bool NeedToHandleRhs
        {
            get { return true; }
        }

        public void Run(IStreamingManifest lhs, IStreamingManifest rhs)
        {
            using (IEnumerator<ManifestNode> lhsNodes = lhs.GetEnumerator())
            using (IEnumerator<ManifestNode> rhsNodes = rhs.GetEnumerator())
            {
                CompareLevel(new BfsStreamingEnumerator(lhsNodes), new BfsStreamingEnumerator(rhsNodes));
            }
        }

        protected void RecurseMatchingNodes(IBfsStreamingEnumerator iterLhs, IBfsStreamingEnumerator iterRhs)
        {
            using (IBfsStreamingEnumerator lhsChildren = iterLhs.SubEntriesEnumerator())
            using (IBfsStreamingEnumerator rhsChildren = iterRhs.SubEntriesEnumerator())
            {
                CompareLevel(lhsChildren, rhsChildren);
            }
        }

        private void CompareLevel(IBfsStreamingEnumerator lhs, IBfsStreamingEnumerator rhs)
        {
            bool hasLhs = lhs.MoveNext();
            bool hasRhs = rhs.MoveNext();
            while (hasLhs || (hasRhs && NeedToHandleRhs))
            {
                int order = !hasLhs ? 1 : !hasRhs ? -1 : StringUtils.CompareIgnoreCase(lhs.Current.Name, rhs.Current.Name);
                if (order < 0)
                {
                    HandleOnlyInLhs(lhs);
                    hasLhs = lhs.MoveNext();
                }
                else if (order > 0)
                {
                    HandleOnlyInRhs(rhs);
                    hasRhs = rhs.MoveNext();
                }
                else
                {
                    HandleMatch(lhs, rhs);
                    hasLhs = lhs.MoveNext();
                    hasRhs = rhs.MoveNext();
                }
            }
        }
    }
}
