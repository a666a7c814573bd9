/*
 * Builds new manifests from one or two streamed input manifests: deltas between manifests, sums of
 * a manifest and a delta, filtered or modified copies, and base-image marking. The two-input
 * operations are nested comparison classes. Their HandleOnlyInLhs, HandleOnlyInRhs and HandleMatch
 * overrides decide what to write to an IStreamingWriteManifest for each entry found on one or both
 * sides, and they descend into directories through RecurseMatchingNodes or sub-entry enumerators.
 * The single-input operations walk the manifest through VisitManifest and write each node that a
 * predicate or action allows. Every writer-taking method calls FinalizeManifest once writing ends,
 * and the returning overloads read the writer's Result only after that.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Manifest
{
    /// <summary>
    /// Only SumManifestDelta is declared as an extension on IStreamingWriteManifest; the other
    /// methods take the writer as an ordinary argument.
    /// </summary>
    public static class ManifestOperations
    {
        /// <summary>
        /// Writes the manifest without the entries that the delta marks Delete, and every kept
        /// entry is written with Add. Delta entries absent from the manifest are ignored, and a
        /// delta operation other than Nop or Delete throws ManifestOperationException.
        /// </summary>
        public static void RemoveDeletedManifestDelta(IStreamingWriteManifest result, IStreamingManifest manifest, IStreamingManifest delta)
        {
            RemoveDeletedOp op = new RemoveDeletedOp(result);
            op.Run(manifest, delta);
            // FinalizeManifest follows Run so that it sees every node the operation inserted.
            result.FinalizeManifest();
        }

        /// <exception cref="ManifestOperationException"> thrown when encountering a NOP or SKIP operation in the delta. </exception>
        public static void SumManifestDelta(this IStreamingWriteManifest result, IStreamingManifest manifest, IStreamingManifest delta, IList<string> unDeletedDirs)
        {
            // unDeletedDirs may be null. When it is given, SumOp appends the path of each
            // directory that the delta marked Delete but that is still written because something
            // below it survives.
            SumOp op = new SumOp(result, unDeletedDirs);
            op.Run(manifest, delta);
            result.FinalizeManifest();
        }

        /// <summary>
        /// Writes the current node with rootOp, then every descendant with Add, depth first,
        /// through a fresh sub-entry enumerator per directory. Only the top node gets rootOp,
        /// because nested levels always pass Add.
        /// </summary>
        private static void InsertSumRecursiveNodeCopy(IStreamingWriteManifest manifest, IBfsStreamingEnumerator iterManifest, ManifestOperation rootOp)
        {
            manifest.InsertNode(iterManifest.Current, rootOp);
            if (iterManifest.Current.Type != EntryType.File)
            {
                using (var subEntriesIterator = iterManifest.SubEntriesEnumerator())
                {
                    while (subEntriesIterator.MoveNext())
                    {
                        InsertSumRecursiveNodeCopy(manifest, subEntriesIterator, ManifestOperation.Add);
                    }
                }
            }
        }

        /// <summary>
        ///     this method calculates a minimal list of changes required to transform
        ///     <code>lhs</code> manifest into another manifest, <code>rhs</code>.
        /// </summary>
        /// <param name="lhs"> The original manifest. </param>
        /// <param name="rhs"> The target manifest. </param>
        /// <returns> A manifest containing a minimal list of changes needed to turn <code>lhs</code> into <code>rhs</code> when those changes are applied. </returns>
        public static IManifest DeltaManifest(IStreamingManifest lhs, IStreamingManifest rhs)
        {
            // The returning overloads all follow this shape: a new StreamingWriteManifest is
            // filled and finalized by the writer overload, then its Result is returned.
            var result = new StreamingWriteManifest();
            DeltaManifest(result, lhs, rhs);
            return result.Result;
        }

        /// <summary>
        ///     this method calculates a minimal list of changes required to transform
        ///     <code>lhs</code> manifest into another manifest, <code>rhs</code>.
        /// </summary>
        /// <param name="result"> Where the differences between lhs and rhs are to be inserted. </param>
        /// <param name="lhs"> The original manifest. </param>
        /// <param name="rhs"> The target manifest. </param>
        public static void DeltaManifest(IStreamingWriteManifest result, IStreamingManifest lhs, IStreamingManifest rhs)
        {
            // DeltaOp writes lhs-only subtrees as Add and rhs-only subtrees as Delete. A matched
            // entry that differs is written from the lhs node as Update, carrying only the content
            // flags whose signatures changed.
            var op = new DeltaOp(result);
            op.Run(lhs, rhs);
            result.FinalizeManifest();
        }

        public static IManifest DeltaForDownloadManifest(IStreamingManifest lhs, IStreamingManifest rhs)
        {
            var result = new StreamingWriteManifest();
            DeltaForDownloadManifest(result, lhs, rhs);
            return result.Result;
        }

        /// <summary>
        ///     this method calculates a minimal list of changes required to transform
        ///     <code>lhs</code> manifest into another manifest, <code>rhs</code> for a download process.
        /// </summary>
        /// <param name="result"> Where the differences between lhs and rhs are to be inserted. </param>
        /// <param name="lhs"> The original manifest. </param>
        /// <param name="rhs"> The target manifest. </param>
        public static void DeltaForDownloadManifest(IStreamingWriteManifest result, IStreamingManifest lhs, IStreamingManifest rhs)
        {
            // Works like DeltaManifest, except that a file whose signatures match is still
            // reported when its Encrypted attribute or its EfsInfo differs between the two sides.
            var op = new DeltaForDownloadOp(result);
            op.Run(lhs, rhs);
            result.FinalizeManifest();
        }

        public static IManifest DeltaForUploadManifest(IStreamingManifest lhs, IStreamingManifest rhs)
        {
            var result = new StreamingWriteManifest();
            DeltaForUploadManifest(result, lhs, rhs);
            return result.Result;
        }

        /// <summary>
        ///     this method calculates a minimal list of changes required to transform
        ///     <code>lhs</code> manifest into another manifest, <code>rhs</code> for an upload process.
        /// </summary>
        /// <param name="result"> Where the differences between lhs and rhs are to be inserted. </param>
        /// <param name="lhs"> The original manifest. </param>
        /// <param name="rhs"> The target manifest. </param>
        public static void DeltaForUploadManifest(IStreamingWriteManifest result, IStreamingManifest lhs, IStreamingManifest rhs)
        {
            // Works like DeltaManifest, except that matched entries whose Source differs count as
            // changed. An entry whose InBi flag differs is written as MovedToBi or OutOfBi instead
            // of Update.
            var op = new DeltaForUploadOp(result);
            op.Run(lhs, rhs);
            result.FinalizeManifest();
        }


        /// <summary>
        /// Test applied to one node at a time by the prune, copy and lineage operations; true
        /// selects the node.
        /// </summary>
        public delegate bool NodeTestPredicate(ManifestNode node);

        public static IManifest PruneFromManifest(IStreamingManifest manifest, NodeTestPredicate predicate)
        {
            var result = new StreamingWriteManifest();
            PruneFromManifest(result, manifest, predicate);
            return result.Result;
        }

        /// <summary>
        /// Each node is tested on its own. When a directory is pruned, its descendants are still
        /// tested and written unless they match too; PruneWithLineage drops the whole subtree
        /// instead.
        /// </summary>
        public static void PruneFromManifest(IStreamingWriteManifest writer, IStreamingManifest manifest, NodeTestPredicate predicate)
        {
            VisitManifest(manifest, node =>
            {
                if (!predicate(node))
                {
                    writer.InsertNode(node, node.Operation);
                }
            });
            writer.FinalizeManifest();
        }

        public static IManifest CopyFromManifest(IStreamingManifest manifest, NodeTestPredicate predicate)
        {
            var result = new StreamingWriteManifest();
            CopyFromManifest(result, manifest, predicate);
            return result.Result;
        }

        /// <summary>
        /// Keeps exactly the nodes that PruneFromManifest would drop, in enumeration order and with
        /// their own operations.
        /// </summary>
        public static void CopyFromManifest(IStreamingWriteManifest writer, IStreamingManifest manifest, NodeTestPredicate predicate)
        {
            VisitManifest(manifest, node =>
            {
                if (predicate(node))
                {
                    writer.InsertNode(node, node.Operation);
                }
            });
            writer.FinalizeManifest();
        }

        public static IManifest PruneFromManifestWithContent(IStreamingManifest manifest, NodeTestPredicate predicate, ManifestContent contentToKeep)
        {
            var result = new StreamingWriteManifest();
            PruneFromManifestWithContent(result, manifest, predicate, contentToKeep);
            return result.Result;
        }

        /// <summary>
        /// The content of each kept node is masked with contentToKeep. For example, a node carrying
        /// both Data and Meta is written with Meta only when contentToKeep is Meta.
        /// </summary>
        public static void PruneFromManifestWithContent(IStreamingWriteManifest writer, IStreamingManifest manifest, NodeTestPredicate predicate, ManifestContent contentToKeep)
        {
            VisitManifest(manifest, node =>
            {
                if (!predicate(node))
                {
                    writer.InsertNode(node, node.Operation, node.Content & contentToKeep);
                }
            });
            writer.FinalizeManifest();
        }

        public static IManifest ModifyManifest(IStreamingManifest manifest, Action<ManifestNode> action)
        {
            var result = new StreamingWriteManifest();
            ModifyManifest(result, manifest, action);
            return result.Result;
        }

        /// <summary>
        /// action runs on the node before it is written, and node.Operation is read after it. An
        /// action that changes the operation or other fields therefore changes the output.
        /// </summary>
        public static void ModifyManifest(IStreamingWriteManifest result, IStreamingManifest manifest, Action<ManifestNode> action)
        {
            VisitManifest(manifest, node =>
            {
                action(node);
                result.InsertNode(node, node.Operation);
            });
            result.FinalizeManifest();
        }

        public static void DeleteNode(IManifest manifest, string path, string name)
        {
            // A missing parent path makes this a no-op; otherwise the named child is removed from
            // the node in place.
            ManifestNode node = manifest.GetNode(path);
            if (node == null)
                return;

            node.RemoveEntry(name);
        }

        public static void GraftChildren(DirectoryEntry source, DirectoryEntry target)
        {
            // The target's children are cleared before the null check, so a null source leaves
            // target with no entries rather than unchanged.
            target.ClearEntries();

            if (source == null)
                return;

            foreach (var entry in source.Entries)
            {
                // Each child subtree is copied with its own operation.
                target.AddRecursiveCopy(entry, entry.Operation);
            }
        }

        /// <summary>
        /// Copies into target the node at path, each of its ancestors and each of its descendants,
        /// each copied without its children; other branches are skipped. The whole source is
        /// enumerated, even after the subtree has been passed.
        /// </summary>
        public static void CopyNodeWithLineage(IStreamingManifest source, string path, IManifest target)
        {
            // Lowercased once here so that IsPartOfLineage does not lowercase the target again for
            // every node.
            string lowerPath = StringUtils.ToLower(path);
            foreach (var node in source)
            {
                if (IsPartOfLineage(node, lowerPath))
                {
                    target.InsertDirectNodeCopy(node, node.Operation);
                }
            }
        }

        private static bool IsPartOfLineage(ManifestNode node, string lowerPath)
        {
            var nodeLower = StringUtils.ToLower(node.Path);
            // Three cases for path A\B: node A\B matches exactly, node A is an ancestor because
            // A\B starts with A\, and node A\B\C is a descendant. Appending the backslash stops a
            // sibling such as A\BC from counting as a descendant.
            return StringUtils.EqualsIgnoreCase(nodeLower, lowerPath) ||
                   StringUtils.StartsWithIgnoreCase(lowerPath, nodeLower + "\\") ||
                   StringUtils.StartsWithIgnoreCase(nodeLower, lowerPath + "\\");
        }

        public static IStreamingManifest PruneWithLineage(IStreamingManifest manifest, NodeTestPredicate predicate, bool removeRoot)
        {
            var result = new StreamingWriteManifest();
            PruneWithLineage(result, manifest, predicate, removeRoot);
            return result.Result;
        }

        /// <summary>
        /// Writes every node except the subtrees rooted at nodes that match the predicate. With
        /// removeRoot false, the matching node itself is kept and only its descendants are dropped.
        /// </summary>
        public static void PruneWithLineage(IStreamingWriteManifest result, IStreamingManifest full, NodeTestPredicate predicate, bool removeRoot)
        {
            // Holds the matched node whose subtree is being skipped. One slot is enough, because
            // no further node is tested until that node's post-action clears it.
            ManifestNode skipDirectory = null;
            VisitManifest(full,
                node =>
                {
                    if(skipDirectory != null)
                    {
                        // Descendants of the matched node are skipped here, whatever the predicate
                        // would say about them.
                        return;
                    }

                    if (!predicate(node))
                    {
                        result.InsertNode(node, node.Operation);
                    }
                    else
                    {
                        if (!removeRoot)
                        {
                            result.InsertNode(node, node.Operation);
                        }
                        // Also set for a file. Its post-action follows at once because a file has
                        // no sub-entries, so nothing else is skipped.
                        skipDirectory = node;
                    }
                },
                node =>
                {
                    // Reference comparison: only the post-action of the node that started the skip
                    // ends it, and that runs after all its descendants have been visited.
                    if (node == skipDirectory)
                    {
                        skipDirectory = null;
                    }
                });

            result.FinalizeManifest();
        }

        private static void PruneWithLineage(ManifestNode container, NodeTestPredicate predicate)
        {
            var toRemove = new List<string>();
            foreach (var node in container.Entries)
            {
                if (node.Type != EntryType.File)
                {
                    PruneWithLineage(node, predicate);
                }

                if (predicate(node))
                {
                    toRemove.Add(node.Name);
                }
            }

            foreach (var name in toRemove)
            {
                container.RemoveEntry(name);
            }
        }

        public static IManifest ConditionalCopyNodes(IStreamingManifest manifest, IStreamingManifest copySource, NodeTestPredicate predicate)
        {
            var result = new StreamingWriteManifest();
            ConditionalCopyNodes(result, manifest, copySource, predicate);
            return result.Result;
        }

        public static void ConditionalCopyNodes(IStreamingWriteManifest result, IStreamingManifest manifest, IStreamingManifest copySource, NodeTestPredicate predicate)
        {
            // manifest is the left side and copySource the right. The predicate, tested on
            // right-side nodes, chooses which side supplies each matched entry.
            var op = new ConditionalCopy(result, predicate);
            op.Run(manifest, copySource);
            result.FinalizeManifest();
        }

        /// <summary>
        /// Flat visit in the manifest's own enumeration order, with no post-action.
        /// </summary>
        public static void VisitManifest(IStreamingManifest manifest, Action<ManifestNode> action)
        {
            foreach (var node in manifest)
            {
                action(node);
            }
        }

        public static void VisitManifest(IStreamingManifest manifest, Action<ManifestNode> preAction, Action<ManifestNode> postAction)
        {
            // Both enumerators are disposed when the walk ends or an action throws.
            using(IEnumerator<ManifestNode> manifestIterator = manifest.GetEnumerator())
            using (IBfsStreamingEnumerator bfsIterator = new BfsStreamingEnumerator(manifestIterator))
            {
                VisitManifest(bfsIterator, preAction, postAction);
            }
        }

        /// <summary>
        /// Depth-first walk: preAction runs on a node, then its whole subtree is visited through a
        /// sub-entry enumerator, then postAction runs on it. For directory D holding file F the
        /// order is pre D, pre F, post F, post D.
        /// </summary>
        private static void VisitManifest(IBfsStreamingEnumerator bfsIterator, Action<ManifestNode> preAction, Action<ManifestNode> postAction)
        {
            while (bfsIterator.MoveNext())
            {
                ManifestNode node = bfsIterator.Current;
                preAction(node);
                if (bfsIterator.Current.Type != EntryType.File)
                {
                    using (IBfsStreamingEnumerator subEntriesIterator = bfsIterator.SubEntriesEnumerator())
                    {
                        VisitManifest(subEntriesIterator, preAction, postAction);
                    }
                }
                postAction(node);
            }
        }

        public static IManifest MarkManifestBi(IStreamingManifest machine, IStreamingManifest bi, int biId, bool resetMachineOnlyEntries)
        {
            var result = new StreamingWriteManifest();
            MarkManifestBi(result, machine, bi, biId, resetMachineOnlyEntries);
            return result.Result;
        }

        public static void MarkManifestBi(IStreamingWriteManifest result, IStreamingManifest machine, IStreamingManifest bi, int biId, bool resetMachineOnlyEntries)
        {
            // machine is the left side and bi the right. biId is written as the source of each
            // machine file whose data and meta signatures both equal those of the base-image file.
            var op = new MarkBiOp(result, biId, resetMachineOnlyEntries);
            op.Run(machine, bi);
            result.FinalizeManifest();
        }

        public static void PruneAndCopySignatures(IStreamingWriteManifest result, IStreamingManifest currentManifest, IStreamingManifest updatedManifest)
        {
            // The result keeps only entries present in both manifests. Structure and operations
            // come from currentManifest, and signatures come from updatedManifest.
            var op = new PruneAndCopySignaturesOp(result);
            op.Run(currentManifest, updatedManifest);
            result.FinalizeManifest();
        }

        /// <summary>
        /// The left side is the manifest and the right side the delta. dirNodes holds directories
        /// the delta deletes whose output is deferred. Such a directory is written only when some
        /// entry beneath it survives, so an emptied deleted directory disappears while one with
        /// kept contents stays.
        /// </summary>
        private sealed class RemoveDeletedOp : ManifestCompareOperationsBase
        {
            private readonly IStreamingWriteManifest res;
            private readonly IndexibleStack<ManifestNode> dirNodes = new IndexibleStack<ManifestNode>();

            public RemoveDeletedOp(IStreamingWriteManifest res)
            {
                this.res = res;
            }

            protected override void HandleOnlyInLhs(IBfsStreamingEnumerator iterLhs)
            {
                // Pending deleted ancestors are written first so that this subtree has its parents
                // in the output.
                CommitDirNodes();
                InsertSumRecursiveNodeCopy(res, iterLhs, ManifestOperation.Add);
            }

            protected override void HandleOnlyInRhs(IBfsStreamingEnumerator iterRhs)
            {
                // Do nothing.
            }

            protected override void HandleMatch(IBfsStreamingEnumerator iterLhs, IBfsStreamingEnumerator iterRhs)
            {
                ManifestNode manifestNode = iterLhs.Current;
                ManifestNode deltaNode = iterRhs.Current;

                // Checked before the type comparison, so an invalid operation throws even on a
                // node whose type changed.
                if (IsInvalidOperationForDelta(deltaNode.Operation))
                {
                    throw new ManifestOperationException("Only delete and nop operations are allowed in delta", deltaNode);
                }

                // On a type change the manifest's entry is kept whole, as if the delta did not
                // mention it.
                if (IsChangling(manifestNode, deltaNode))
                {
                    HandleOnlyInLhs(iterLhs);
                    return;
                }

                if (deltaNode.Type == EntryType.File)
                {
                    // A deleted file is dropped, and a Nop file keeps the manifest's copy.
                    if (deltaNode.Operation != ManifestOperation.Delete)
                    {
                        CommitDirNodes();
                        res.InsertNode(manifestNode, ManifestOperation.Add);
                    }
                    return;
                }

                MergeNonFileNode(manifestNode, deltaNode);

                // Children are merged while this directory may still sit on dirNodes, so any
                // surviving child commits it.
                RecurseMatchingNodes(iterLhs, iterRhs);

                // If this directory was pushed and nothing below it committed, it is still on top
                // and this pop drops it. If a commit happened, the stack was cleared and Count is
                // zero. A directory that was not pushed cleared the stack in MergeNonFileNode, and
                // its pushed children pop themselves, so it also finds Count at zero.
                if (dirNodes.Count > 0)
                {
                    dirNodes.Pop();
                }
            }

            private static bool IsInvalidOperationForDelta(ManifestOperation deltaOp)
            {
                return deltaOp != ManifestOperation.Nop && deltaOp != ManifestOperation.Delete;
            }

            private static bool IsChangling(ManifestNode manifestNode, ManifestNode deltaNode)
            {
                return manifestNode.Type != deltaNode.Type;
            }

            private void MergeNonFileNode(ManifestNode manifestNode, ManifestNode deltaNode)
            {
                if (deltaNode.Operation == ManifestOperation.Delete)
                {
                    dirNodes.Push(manifestNode);
                }
                else
                {
                    CommitDirNodes();
                    res.InsertNode(manifestNode, ManifestOperation.Add);
                }
            }

            /// <summary>
            /// Writes every pending directory with Add in index order, then clears the stack. It is
            /// called ahead of each write, so ancestors precede the entry that kept them.
            /// </summary>
            private void CommitDirNodes()
            {
                for (int i = 0; i < dirNodes.Count; ++i)
                {
                    res.InsertNode(dirNodes[i], ManifestOperation.Add);
                }
                dirNodes.Clear();
            }
        }

        /// <summary>
        /// Applies a delta (right) to a manifest (left) and writes every surviving entry with Add.
        /// Directories the delta deletes are deferred on dirNodes as in RemoveDeletedOp. Here,
        /// though, the delta may also add, update or replace entries, and Skip, or Nop on a new
        /// entry, throws.
        /// </summary>
        private sealed class SumOp : ManifestCompareOperationsBase
        {
            private readonly IStreamingWriteManifest sum;
            private readonly IList<string> unDeletedDirs;
            private readonly IndexibleStack<ManifestNode> dirNodes = new IndexibleStack<ManifestNode>();

            public SumOp(IStreamingWriteManifest sum, IList<string> unDeletedDirs)
            {
                this.sum = sum;
                this.unDeletedDirs = unDeletedDirs;
            }

            protected override void HandleOnlyInLhs(IBfsStreamingEnumerator iterLhs)
            {
                CommitDirNodes();
                InsertSumRecursiveNodeCopy(sum, iterLhs, ManifestOperation.Add);
            }

            protected override void HandleOnlyInRhs(IBfsStreamingEnumerator iterRhs)
            {
                // For delta-only entries, Delete has nothing to remove and writes nothing, Skip
                // throws, and other operations go through SumCopyFromDelta.
                ManifestOperation deltaNodeOp = iterRhs.Current.Operation;
                switch (deltaNodeOp)
                {
                    case ManifestOperation.Skip:
                        throw new ManifestOperationException("SKIP is not supported in delta", iterRhs.Current);

                    case ManifestOperation.Delete:
                        break;

                    default:
                        CommitDirNodes();
                        SumCopyFromDelta(iterRhs);
                        break;
                }
            }

            protected override void HandleMatch(IBfsStreamingEnumerator iterLhs, IBfsStreamingEnumerator iterRhs)
            {
                ManifestNode manifestNode = iterLhs.Current;
                ManifestNode deltaNode = iterRhs.Current;

                if (deltaNode.Operation == ManifestOperation.Skip)
                {
                    throw new ManifestOperationException("SKIP is not supported in delta", deltaNode);
                }

                // A changed type needs its ancestors written, so pending directories are committed
                // before the replacement is inserted.
                if (IsChangling(manifestNode, deltaNode))
                {
                    CommitDirNodes();
                    SumNodeChangling(iterRhs);
                    return;
                }

                // A deleted file is left out; any other file operation merges the two file entries
                // according to the content the delta carries.
                if (deltaNode.Type == EntryType.File)
                {
                    if (deltaNode.Operation != ManifestOperation.Delete)
                    {
                        CommitDirNodes();
                        MergeFileNode(manifestNode, deltaNode);
                    }
                    return;
                }

                MergeNonFileNode(manifestNode, deltaNode);

                RecurseMatchingNodes(iterLhs, iterRhs);

                if (dirNodes.Count > 0)
                {
                    dirNodes.Pop();
                }
            }

            private static bool IsChangling(ManifestNode manifestNode, ManifestNode deltaNode)
            {
                return manifestNode.Type != deltaNode.Type;
            }


            /// <summary>
            /// Delete defers the directory, and Nop writes the manifest's copy. Any other operation
            /// writes the delta's node with the union of both sides' content flags.
            /// </summary>
            private void MergeNonFileNode(ManifestNode manifestNode, ManifestNode deltaNode)
            {
                if (deltaNode.Operation == ManifestOperation.Delete)
                {
                    dirNodes.Push(manifestNode);
                }
                else
                {
                    CommitDirNodes();
                    if (deltaNode.Operation == ManifestOperation.Nop)
                    {
                        sum.InsertNode(manifestNode, ManifestOperation.Add);
                    }
                    else
                    {
                        sum.InsertNode(deltaNode, ManifestOperation.Add, manifestNode.Content | deltaNode.Content);
                    }
                }
            }

            private void CommitDirNodes()
            {
                for (int i = 0; i < dirNodes.Count; ++i)
                {
                    sum.InsertNode(dirNodes[i], ManifestOperation.Add);

                    // Each deferred deleted directory that is now written is reported to
                    // unDeletedDirs when that list is given.
                    if (unDeletedDirs != null)
                    {
                        unDeletedDirs.Add(dirNodes[i].Path);
                    }
                }

                dirNodes.Clear();
            }

            /// <summary>
            /// The type differs between the sides. A delta file replaces the entry. A delta
            /// directory must carry an operation other than Nop or Delete, and it replaces the
            /// entry with its whole subtree written as Add.
            /// </summary>
            private void SumNodeChangling(IBfsStreamingEnumerator iterDelta)
            {
                ManifestNode deltaNode = iterDelta.Current;

                if (deltaNode.Type == EntryType.File)
                {
                    sum.InsertNode(deltaNode, ManifestOperation.Add);
                }
                else if (deltaNode.Operation == ManifestOperation.Nop)
                {
                    throw new ManifestOperationException("Directory changling with NOP is not allowed", deltaNode);
                }
                else if (deltaNode.Operation == ManifestOperation.Delete)
                {
                    throw new ManifestOperationException("Directory changling with Delete operation is not allowed", deltaNode);
                }
                else
                {
                    InsertSumRecursiveNodeCopy(sum, iterDelta, ManifestOperation.Add);
                }
            }

            /// <summary>
            /// Only add or update operations create entries. Nop and Skip throw, and any other
            /// operation writes nothing.
            /// </summary>
            private void SumCopyFromDelta(IBfsStreamingEnumerator iterDelta)
            {
                ManifestOperation op = iterDelta.Current.Operation;
                if (ManifestUtils.IsOperationAddOrUpdate(op))
                {
                    InsertSumRecursiveNodeCopy(sum, iterDelta, ManifestOperation.Add);
                }
                else
                {
                    switch (iterDelta.Current.Operation)
                    {
                        case ManifestOperation.Nop:
                            throw new ManifestOperationException("Creating new NOP node is not allowed", iterDelta.Current);
                        case ManifestOperation.Skip:
                            throw new ManifestOperationException("SKIP is not supported in delta", iterDelta.Current);
                    }
                }
            }

            /// <summary>
            /// The delta's Content says which signatures it carries. Both writes the delta entry as
            /// is. Data takes the delta's data with the manifest's meta signature. Meta takes the
            /// delta's meta with the manifest's data signature. None keeps both signatures from the
            /// manifest but takes priority and source from the delta. In the last three cases
            /// content is the union of both sides' flags.
            /// </summary>
            private void MergeFileNode(ManifestNode manifestNode, ManifestNode deltaNode)
            {
                switch(deltaNode.Content)
                {
                    case ManifestContent.Both:
                        sum.InsertNode(deltaNode, ManifestOperation.Add);
                        break;

                    case ManifestContent.Data:
                        sum.InsertNodeMetaOverride(deltaNode, ManifestOperation.Add, manifestNode.Content | deltaNode.Content, manifestNode.MetaSignature);
                        break;

                    case ManifestContent.Meta:
                        // The cast holds because HandleMatch reaches here only when both types
                        // match and the delta entry is a file.
                        var manifestFileNode = (FileEntry)manifestNode;
                        sum.InsertNodeDataOverride(deltaNode, ManifestOperation.Add, manifestNode.Content | deltaNode.Content, manifestFileNode.DataSignature);
                        break;

                    case ManifestContent.None:
                        manifestFileNode = (FileEntry)manifestNode;
                        sum.InsertNode(deltaNode, ManifestOperation.Add, manifestNode.Content | deltaNode.Content, manifestFileNode.DataSignature, manifestNode.MetaSignature, deltaNode.Priority, deltaNode.Source);
                        break;
                }
            }
        }

        /// <summary>
        /// The virtual hooks let DeltaForUploadOp and DeltaForDownloadOp change the operation
        /// chosen for a matched entry, what counts as different, and which file content is
        /// reported.
        /// </summary>
        public class DeltaOp : ManifestCompareOperationsBase
        {
            private readonly IStreamingWriteManifest delta;

            public DeltaOp(IStreamingWriteManifest delta)
            {
                this.delta = delta;
            }

            protected override void HandleOnlyInLhs(IBfsStreamingEnumerator iterLhs)
            {
                // Skip on the left side throws before anything is written for that subtree.
                if (iterLhs.Current.Operation == ManifestOperation.Skip)
                {
                    throw new ManifestOperationException("SKIP is not supported in delta", iterLhs.Current);
                }

                InsertSumRecursiveNodeCopy(delta, iterLhs, ManifestOperation.Add);
            }

            protected override void HandleOnlyInRhs(IBfsStreamingEnumerator iterRhs)
            {
                // A right-only subtree is written with Delete on every node.
                InsertDeleteRecursiveNodeCopy(iterRhs);
            }

            protected override void HandleMatch(IBfsStreamingEnumerator iterLhs, IBfsStreamingEnumerator iterRhs)
            {
                ManifestNode manifestNode = iterLhs.Current;
                ManifestNode deltaNode = iterRhs.Current;

                // Skip is checked only on the left node.
                if (manifestNode.Operation == ManifestOperation.Skip)
                {
                    throw new ManifestOperationException("SKIP is not supported in delta", manifestNode);
                }

                // Computed before the type check, so the top node of a type change also gets the
                // update operation while its descendants are written as Add.
                ManifestOperation op = CalcUpdateOp(manifestNode, deltaNode);

                EntryType leftType = manifestNode.Type;
                EntryType rightType = deltaNode.Type;
                if (leftType != rightType)
                {
                    InsertSumRecursiveNodeCopy(delta, iterLhs, op);
                    return;
                }

                // Identical entries write nothing, but a directory is still recursed so that
                // changes deeper down are found.
                if (AreNodesDifferent(manifestNode, deltaNode))
                {
                    // Starts from the left node's content flags and clears those whose signatures
                    // match. For example, a file with Data and Meta whose data signatures match
                    // ends with Meta only. For a directory only the meta signature is compared.
                    ManifestContent content = manifestNode.Content;

                    if (manifestNode.Type == EntryType.File)
                    {
                        content = CalculateFileDelta(manifestNode, deltaNode, content);
                    }
                    else if (manifestNode.MetaSignature.Equals(deltaNode.MetaSignature))
                    {
                        content &= ~ManifestContent.Meta;
                    }

                    // Written even when every flag was cleared, since AreNodesDifferent has
                    // already judged the entries different.
                    delta.InsertNode(manifestNode, op, content);
                }

                if (leftType != EntryType.File)
                {
                    RecurseMatchingNodes(iterLhs, iterRhs);
                }
            }

            protected virtual ManifestOperation CalcUpdateOp(ManifestNode leftNode, ManifestNode rightNode)
            {
                return ManifestOperation.Update;
            }

            protected virtual bool AreNodesDifferent(ManifestNode leftNode, ManifestNode rightNode)
            {
                return !leftNode.Compare(rightNode);
            }

            /// <summary>
            /// Every node of the subtree, not just its top, is written with Delete, depth first.
            /// </summary>
            private void InsertDeleteRecursiveNodeCopy(IBfsStreamingEnumerator iterManifest)
            {
                delta.InsertNode(iterManifest.Current, ManifestOperation.Delete);
                if (iterManifest.Current.Type != EntryType.File)
                {
                    using (var subEntriesIterator = iterManifest.SubEntriesEnumerator())
                    {
                        while (subEntriesIterator.MoveNext())
                        {
                            InsertDeleteRecursiveNodeCopy(subEntriesIterator);
                        }
                    }
                }
            }

            protected virtual ManifestContent CalculateFileDelta(ManifestNode leftNode, ManifestNode rightNode, ManifestContent content)
            {
                var leftFileNode = (FileEntry)leftNode;
                var rightFileNode = (FileEntry)rightNode;

                Signature leftDataSig = leftFileNode.DataSignature;
                if (leftDataSig.Equals(rightFileNode.DataSignature))
                {
                    content &= ~ManifestContent.Data;
                }

                if (leftNode.MetaSignature.Equals(rightNode.MetaSignature))
                {
                    content &= ~ManifestContent.Meta;
                }

                return content;
            }
        }

        /// <summary>
        /// In upload deltas, moves into or out of the base image become MovedToBi and OutOfBi, and
        /// a change of Source alone makes an entry differ.
        /// </summary>
        private class DeltaForUploadOp : DeltaOp
        {
            public DeltaForUploadOp(IStreamingWriteManifest delta)
                : base(delta)
            {
            }

            /// <summary>
            /// Left InBi true and right false gives MovedToBi, left false and right true gives
            /// OutOfBi, and equal flags give Update.
            /// </summary>
            protected override ManifestOperation CalcUpdateOp(ManifestNode leftNode, ManifestNode rightNode)
            {
                bool leftBi = leftNode.InBi;
                bool rightBi = rightNode.InBi;
                if (leftBi == rightBi)
                {
                    return ManifestOperation.Update;
                }

                if (leftBi)
                {
                    return ManifestOperation.MovedToBi;
                }

                return ManifestOperation.OutOfBi;
            }

            protected override bool AreNodesDifferent(ManifestNode leftNode, ManifestNode rightNode)
            {
                if (leftNode.Source != rightNode.Source)
                {
                    return true;
                }

                return base.AreNodesDifferent(leftNode, rightNode);
            }
        }

        private class DeltaForDownloadOp : DeltaOp
        {
            public DeltaForDownloadOp(IStreamingWriteManifest delta)
                : base(delta)
            {
            }

            /// <summary>
            /// Encryption states are compared only when the signatures report no change. If both
            /// are encrypted, EfsInfo decides: None if equal, Both if not. If neither is encrypted
            /// the result is None. If exactly one is encrypted, control falls through to the final
            /// return and gives Both.
            /// </summary>
            protected override ManifestContent CalculateFileDelta(ManifestNode leftNode, ManifestNode rightNode, ManifestContent content)
            {
                ManifestContent result = base.CalculateFileDelta(leftNode, rightNode, content);
                if (result != ManifestContent.None)
                {
                    return result;
                }

                bool leftEfs = IsEncrypted(leftNode.Attributes);
                bool rightEfs = IsEncrypted(rightNode.Attributes);

                if (leftEfs)
                {
                    if (rightEfs)
                    {
                        return EncryptedFileDeltaContent(leftNode, rightNode);
                    }
                }
                else if (!rightEfs)
                {
                    return ManifestContent.None;
                }

                return ManifestContent.Both;
            }

            private ManifestContent EncryptedFileDeltaContent(ManifestNode leftNode, ManifestNode rightNode)
            {
                return leftNode.EfsInfo.Equals(rightNode.EfsInfo) ? ManifestContent.None : ManifestContent.Both;
            }

            private bool IsEncrypted(System.IO.FileAttributes attributes)
            {
                return (attributes & System.IO.FileAttributes.Encrypted) != 0;
            }
        }

        /// <summary>
        /// Merges two manifests entry by entry, keeping each node's own operation. Left-only
        /// subtrees are copied whole, and right-only nodes are copied one by one where the
        /// predicate holds. On a match, the predicate on the right node picks which side's entry is
        /// written.
        /// </summary>
        private sealed class ConditionalCopy : ManifestCompareOperationsBase
        {
            private readonly IStreamingWriteManifest result;
            private readonly NodeTestPredicate predicate;

            public ConditionalCopy(IStreamingWriteManifest result, NodeTestPredicate predicate)
            {
                this.result = result;
                this.predicate = predicate;
            }

            protected override void HandleOnlyInLhs(IBfsStreamingEnumerator iterLhs)
            {
                RecursiveNodeCopy(result, iterLhs);
            }

            protected override void HandleOnlyInRhs(IBfsStreamingEnumerator iterRhs)
            {
                RecursiveConditionalNodeCopy(result, iterRhs, predicate);
            }

            protected override void HandleMatch(IBfsStreamingEnumerator iterLhs, IBfsStreamingEnumerator iterRhs)
            {
                ManifestNode lhsNode = iterLhs.Current;
                ManifestNode rhsNode = iterRhs.Current;

                EntryType lhsType = lhsNode.Type;
                EntryType rhsType = rhsNode.Type;

                // When the types differ, the predicate on the right node picks a whole side.
                // Choosing the right side still filters its descendants through the predicate.
                if (lhsType != rhsType)
                {
                    if (predicate(rhsNode))
                    {
                        RecursiveConditionalNodeCopy(result, iterRhs, predicate);
                    }
                    else
                    {
                        RecursiveNodeCopy(result, iterLhs);
                    }
                    return;
                }

                if (predicate(rhsNode))
                {
                    result.InsertNode(rhsNode, rhsNode.Operation);
                }
                else
                {
                    result.InsertNode(lhsNode, lhsNode.Operation);
                }

                // Only the top entry is chosen here. Children of a directory are matched again one
                // by one, so a directory from one side can end up with children from the other.
                if (lhsType != EntryType.File)
                {
                    RecurseMatchingNodes(iterLhs, iterRhs);
                }
            }

            private static void RecursiveNodeCopy(IStreamingWriteManifest manifest, IBfsStreamingEnumerator iterManifest)
            {
                manifest.InsertNode(iterManifest.Current, iterManifest.Current.Operation);
                if (iterManifest.Current.Type != EntryType.File)
                {
                    using (var subEntriesIterator = iterManifest.SubEntriesEnumerator())
                    {
                        while (subEntriesIterator.MoveNext())
                        {
                            RecursiveNodeCopy(manifest, subEntriesIterator);
                        }
                    }
                }
            }

            /// <summary>
            /// Children are visited whether or not the node itself was written.
            /// </summary>
            private static void RecursiveConditionalNodeCopy(IStreamingWriteManifest manifest, IBfsStreamingEnumerator iterManifest, NodeTestPredicate predicate)
            {
                ManifestNode node = iterManifest.Current;

                if (predicate(node))
                {
                    manifest.InsertNode(node, node.Operation);
                }

                if (node.Type != EntryType.File)
                {
                    using (var subEntriesIterator = iterManifest.SubEntriesEnumerator())
                    {
                        while (subEntriesIterator.MoveNext())
                        {
                            RecursiveConditionalNodeCopy(manifest, subEntriesIterator, predicate);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the machine manifest (left) and sets each entry's source. Files identical to the
        /// base image (right) get the base image id. Other entries keep their own source, or get 0
        /// when resetMachineOnlyEntries is set. HandleOnlyInRhs writes nothing, so base-image-only
        /// entries are not written by this class.
        /// </summary>
        private sealed class MarkBiOp : ManifestCompareOperationsBase
        {
            private readonly IStreamingWriteManifest result;
            private readonly int baseImageId;
            private readonly bool resetMachineOnlyEntries;

            protected override bool NeedToHandleRhs
            {
                get { return false; }
            }

            public MarkBiOp(IStreamingWriteManifest result, int baseImageId, bool resetMachineOnlyEntries)
            {
                this.result = result;
                this.baseImageId = baseImageId;
                this.resetMachineOnlyEntries = resetMachineOnlyEntries;
            }

            protected override void HandleOnlyInLhs(IBfsStreamingEnumerator iterLhs)
            {
                InsertRecursiveNodeCopy(iterLhs);
            }

            protected override void HandleOnlyInRhs(IBfsStreamingEnumerator iterRhs)
            {
                //Do nothing in this scenario, as this delta should only contain machine-relevant changes.
            }

            protected override void HandleMatch(IBfsStreamingEnumerator iterLhs, IBfsStreamingEnumerator iterRhs)
            {
                ManifestNode manifestNode = iterLhs.Current;
                ManifestNode deltaNode = iterRhs.Current;

                if (manifestNode.Type != deltaNode.Type)
                {
                    InsertRecursiveNodeCopy(iterLhs);
                    return;
                }

                if (manifestNode.Type != EntryType.File)
                {
                    // Directories are written with their own operation and unchanged source, then
                    // their children are matched.
                    result.InsertNode(manifestNode, manifestNode.Operation);
                    RecurseMatchingNodes(iterLhs, iterRhs);
                    return;
                }

                // A deleted machine file is not compared and keeps its own or reset source.
                if (manifestNode.Operation == ManifestOperation.Delete)
                {
                    InsertRecursiveNodeCopy(iterLhs);
                    return;
                }

                bool signaturesMatchBi = MatchesBiSignatures((FileEntry)manifestNode, (FileEntry)deltaNode);
                int source = resetMachineOnlyEntries ? 0 : manifestNode.Source;
                // The integer passed here is the source written for the entry.
                result.InsertNode(manifestNode, signaturesMatchBi ? baseImageId : source);
            }

            private static bool MatchesBiSignatures(FileEntry machineNode, FileEntry biNode)
            {
                return machineNode.MetaSignature == biNode.MetaSignature && machineNode.DataSignature == biNode.DataSignature;
            }

            /// <summary>
            /// Writes the subtree with source 0 on every node when resetting, otherwise with each
            /// node's own source.
            /// </summary>
            private void InsertRecursiveNodeCopy(IBfsStreamingEnumerator iterManifest)
            {
                ManifestNode node = iterManifest.Current;
                result.InsertNode(node, resetMachineOnlyEntries ? 0 : node.Source);
                if (iterManifest.Current.Type != EntryType.File)
                {
                    using (var subEntriesIterator = iterManifest.SubEntriesEnumerator())
                    {
                        while (subEntriesIterator.MoveNext())
                        {
                            InsertRecursiveNodeCopy(subEntriesIterator);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The left side is the current manifest and the right the updated one. Both one-sided
        /// handlers write nothing, so only entries present on both sides survive. Matched entries
        /// keep the current operation and content but take signatures from the updated side.
        /// </summary>
        private sealed class PruneAndCopySignaturesOp : ManifestCompareOperationsBase
        {
            private readonly IStreamingWriteManifest result;

            protected override bool NeedToHandleRhs
            {
                get { return false; }
            }

            public PruneAndCopySignaturesOp(IStreamingWriteManifest result)
            {
                this.result = result;
            }


            protected override void HandleOnlyInLhs(IBfsStreamingEnumerator iterLhs)
            {
                //Do nothing;
            }

            protected override void HandleOnlyInRhs(IBfsStreamingEnumerator iterRhs)
            {
                // Do nothing.
            }

            protected override void HandleMatch(IBfsStreamingEnumerator iterLhs, IBfsStreamingEnumerator iterRhs)
            {
                ManifestNode manifestNode = iterLhs.Current;
                ManifestNode deltaNode = iterRhs.Current;

                // A type mismatch stops the whole operation with NotSupportedException.
                if (manifestNode.Type != deltaNode.Type)
                {
                    throw new NotSupportedException("PruneAndCopySignatures doesn't support changlings");
                }

                if (manifestNode.Type != EntryType.File)
                {
                    // Directories keep everything from the current node except the meta signature,
                    // which comes from the updated node.
                    result.InsertNodeMetaOverride(manifestNode, manifestNode.Operation, manifestNode.Content, deltaNode.MetaSignature);
                    RecurseMatchingNodes(iterLhs, iterRhs);
                    return;
                }

                var fileEntry = (FileEntry)deltaNode;
                // Files take data and meta signatures and source from the updated entry, while
                // operation, content and priority stay from the current one.
                result.InsertNode(manifestNode, manifestNode.Operation, manifestNode.Content, fileEntry.DataSignature, fileEntry.MetaSignature, manifestNode.Priority, fileEntry.Source);
            }
        }
    }
}
