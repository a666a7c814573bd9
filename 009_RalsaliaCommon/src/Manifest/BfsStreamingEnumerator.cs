using System;
using System.Collections;
using System.Collections.Generic;

namespace Ralsalia.Common.Manifest
{
    /// <summary>
    /// Walks a manifest one level at a time over its depth-first node stream, so a manifest that
    /// is read from a file as it goes can be compared level by level. The enumerator given to the
    /// constructor yields the top level (the volumes); SubEntriesEnumerator yields the children of
    /// the current node. Moving on skips whatever of the current node's subtree was not read. All
    /// levels share the one underlying enumerator, which the caller disposes.
    /// </summary>
    public class BfsStreamingEnumerator : IBfsStreamingEnumerator
    {
        /// <summary>
        /// The underlying enumerator and whether its current node is read but not yet taken by
        /// any level.
        /// </summary>
        private sealed class Source
        {
            public IEnumerator<ManifestNode> Nodes;
            public bool HasPending;
        }

        private readonly Source source;
        private readonly int depth;
        private bool finished;

        public BfsStreamingEnumerator(IEnumerator<ManifestNode> nodes)
            : this(new Source { Nodes = nodes }, 1)
        {
        }

        private BfsStreamingEnumerator(Source source, int depth)
        {
            this.source = source;
            this.depth = depth;
        }

        public ManifestNode Current { get; private set; }

        object IEnumerator.Current
        {
            get { return Current; }
        }

        public bool MoveNext()
        {
            while (!finished)
            {
                if (!source.HasPending)
                {
                    if (!source.Nodes.MoveNext())
                    {
                        break;
                    }
                    source.HasPending = true;
                }

                int nodeDepth = Depth(source.Nodes.Current);
                if (nodeDepth < depth)
                {
                    // The node belongs to a level above, which takes it from here.
                    break;
                }

                source.HasPending = false;
                if (nodeDepth == depth)
                {
                    Current = source.Nodes.Current;
                    return true;
                }
            }

            finished = true;
            Current = null;
            return false;
        }

        public IBfsStreamingEnumerator SubEntriesEnumerator()
        {
            return new BfsStreamingEnumerator(source, depth + 1);
        }

        private static int Depth(ManifestNode node)
        {
            int nodeDepth = 0;
            for (ManifestNode parent = node.Parent; parent != null; parent = parent.Parent)
            {
                nodeDepth++;
            }
            return nodeDepth;
        }

        public void Reset()
        {
            throw new NotSupportedException("A streamed manifest is read once.");
        }

        public void Dispose()
        {
        }
    }
}
