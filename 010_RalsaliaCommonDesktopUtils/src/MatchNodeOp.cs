/*
 * Comparison callbacks that build a matched manifest from two streaming manifests. Entries only on
 * the left are copied with their whole subtree, entries only on the right are dropped, and entries
 * on both sides go through MatchMaker and are written as Add.
 */
#region

using System;
using Ralsalia.Common.Manifest;

#endregion

namespace Ralsalia.Common.DesktopUtils
{
    public class MatchNodeOp : ManifestCompareOperationsBase
    {
        private readonly IStreamingWriteManifest matched;

        public MatchNodeOp(IStreamingWriteManifest matched)
        {
            this.matched = matched;
        }

        protected override void HandleOnlyInLhs(IBfsStreamingEnumerator iterLhs)
        {
            RecursiveNodeCopy(matched, iterLhs);
        }

        protected override void HandleOnlyInRhs(IBfsStreamingEnumerator iterRhs)
        {
        }

        private static void RecursiveNodeCopy(IStreamingWriteManifest manifest, IBfsStreamingEnumerator iterManifest)
        {
            // The parent is inserted before its children with its own operation; directories
            // recurse depth-first and each sub-enumerator is disposed.
            manifest.InsertNode(iterManifest.Current, iterManifest.Current.Operation);
            if (iterManifest.Current.Type != EntryType.File)
            {
                using (var iterDir = iterManifest.SubEntriesEnumerator())
                {
                    while (iterDir.MoveNext())
                    {
                        RecursiveNodeCopy(manifest, iterDir);
                    }
                }
            }
        }

        protected override void HandleMatch(IBfsStreamingEnumerator iterLhs, IBfsStreamingEnumerator iterRhs)
        {
            // sourceNode holds the left entry, which MatchMaker.MatchNode receives as its target
            // parameter.
            var sourceNode = iterLhs.Current;
            var targetNode = iterRhs.Current;
            // Copies signatures from the right entry into the matching left one, which is then
            // inserted, marked as Add.
            MatchMaker.MatchNode(sourceNode, targetNode);
            matched.InsertNode(sourceNode, ManifestOperation.Add);
        }
    }
}
