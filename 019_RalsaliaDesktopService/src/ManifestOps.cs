/*
 * Implements manifest operations as thin wrappers over the ManifestOperations and ManifestUtils
 * helpers. Each streaming variant creates a new EphemeralManifest, lets the helper fill its
 * Writer, and returns its Reader, so the caller always receives a newly built manifest. The
 * IManifest variants hand back whatever the helper returns. File output goes through the simple
 * file creator field, and WriteStreamingManifestAtomically writes to a temporary file before
 * moving it over the target. BuildManifestFromFiles builds a new manifest for a list of paths,
 * adding volume and directory nodes as needed and filling in each file's attributes and freshly
 * calculated signatures.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Desktop.Common;


namespace Ralsalia.Desktop.Service
{
    public class ManifestOps : IManifestOps
    {
        readonly IFileCreator fileCreator = T.Self.GetSimpleFileCreator();
        readonly IFileOpener fileOpener = T.Self.GetSimpleFileOpener();

        public IStreamingManifest DeltaManifest(IStreamingManifest newer, IStreamingManifest older)
        {
            // This is the same pattern used by the other streaming variants: the helper writes the
            // result into the ephemeral manifest, and the caller reads it back through the Reader.
            var deltaManifest = new EphemeralManifest();
            ManifestOperations.DeltaManifest(deltaManifest.Writer, newer, older);
            return deltaManifest.Reader;
        }

        public IManifest PruneFromManifest(IStreamingManifest manifest, ManifestOperations.NodeTestPredicate predicate)
        {
            return ManifestOperations.PruneFromManifest(manifest, predicate);
        }

        public IStreamingManifest PruneFromManifestStreaming(IStreamingManifest manifest, ManifestOperations.NodeTestPredicate prunePredicate)
        {
            var prunedManifest = new EphemeralManifest();
            ManifestOperations.PruneFromManifest(prunedManifest.Writer, manifest, prunePredicate);
            return prunedManifest.Reader;
        }

        public void WriteManifest(IManifest manifest, string path)
        {
            ManifestUtils.WriteManifest(manifest, path);
        }

        public void WriteStreamingManifest(IStreamingManifest manifest, String path)
        {
            ManifestUtils.WriteManifest(manifest, fileCreator, path);
        }

		public IManifest SumManifest(IStreamingManifest manifest, IStreamingManifest delta)
		{
		    // Result is read before the using block disposes the writer, because a return
		    // expression is evaluated before Dispose runs.
		    using (var newManifest = new StreamingWriteManifest())
		    {
                ManifestOperations.SumManifestDelta(newManifest, manifest, delta, null);
			    return newManifest.Result;
		    }
        }

        public IStreamingManifest SumManifestStreaming(IStreamingManifest manifest, IStreamingManifest delta)
        {
            var newManifest = new EphemeralManifest();
            ManifestOperations.SumManifestDelta(newManifest.Writer, manifest, delta, null);
            return newManifest.Reader;
        }

        public IStreamingManifest ConditionalCopyNodes(IStreamingManifest manifest, IStreamingManifest copySource, ManifestOperations.NodeTestPredicate predicate)
        {
            var copiedManifest = new EphemeralManifest();
            ManifestOperations.ConditionalCopyNodes(copiedManifest.Writer, manifest, copySource, predicate);
            return copiedManifest.Reader;
        }

        public IManifest ConvertManifest(IStreamingManifest manifest)
        {
            return ManifestUtils.ConvertManifest(manifest);
        }

        public IManifest ReadManifest(string name)
        {
            return ManifestUtils.ReadManifest(name);
        }

        public IStreamingManifest ReadStreamingManifestAndUpgradeIfNeeded(string path)
        {
            var manifest = ManifestUtils.GetBinaryStreamingManifest(fileOpener, path);
            // When the loaded manifest reports InMemory, it is written back to the same path
            // through WriteStreamingManifest before it is returned. Otherwise the file on disk is
            // left untouched.
            if (manifest.InMemory)
            {
                manifest.GetEnumerator().Dispose();
                WriteStreamingManifest(manifest, path);
            }
            return manifest;
        }

        public void VisitManifest(IStreamingManifest manifest, Action<ManifestNode> action)
        {
            ManifestOperations.VisitManifest(manifest, action);
        }

        public IStreamingManifest ModifyManifest(IStreamingManifest manifest, Action<ManifestNode> action)
        {
            var copiedManifest = new EphemeralManifest();
            ManifestOperations.ModifyManifest(copiedManifest.Writer, manifest, action);
            return copiedManifest.Reader;
        }

        public void VisitManifest(IStreamingManifest manifest, Action<ManifestNode> preAction, Action<ManifestNode> postAction)
        {
            ManifestOperations.VisitManifest(manifest, preAction, postAction);
        }

        public IStreamingManifest PruneWithLineage(IStreamingManifest manifest, ManifestOperations.NodeTestPredicate predicate, bool removeRoot)
        {
            var copiedManifest = new EphemeralManifest();
            ManifestOperations.PruneWithLineage(copiedManifest.Writer, manifest, predicate, removeRoot);
            return copiedManifest.Reader;
        }

        public void PruneWithLineage(string resultPath, IStreamingManifest manifest, ManifestOperations.NodeTestPredicate predicate, bool removeRoot)
        {
            // Writes directly to the file at resultPath instead of an ephemeral manifest. The
            // writer is disposed when the block exits, even if pruning throws.
            using (var result = new BinaryStreamingWriteManifest(fileCreator, resultPath))
            {
                ManifestOperations.PruneWithLineage(result, manifest, predicate, removeRoot);
            }
        }

        public IStreamingManifest PruneAndCopySignatures(IStreamingManifest currentManifest, IStreamingManifest updatedManifest)
        {
            var prunedManifest = new EphemeralManifest();
            ManifestOperations.PruneAndCopySignatures(prunedManifest.Writer, currentManifest, updatedManifest);
            return prunedManifest.Reader;
        }

        /// <summary>
        /// For each path: the path is split into nodes, the file's attributes are read through the
        /// path as translated by the VSS file system, and the signatures are then calculated from
        /// that file system. Nodes are shared between paths that have the same prefix.
        /// </summary>
        public IManifest BuildManifestFromFiles(string[] paths, IVssFileSystem vssFileSystem)
        {
            var signatureCache = T.Self.GetAgent().GetSignatureCache();
            var manifest = new Manifest();
            foreach (var path in paths)
            {
                var manifestFileEntry = AddPathToManifest(manifest, path);
                var translatedPath = vssFileSystem.TranslatePath(path);
                var fileInfo = T.Self.GetWin32FileSystem().GetFileInfo(translatedPath);
                FileInformation.CopyAttributes(fileInfo.Value, manifestFileEntry);

                // Both cache entries for this path are cleared before the signatures are
                // calculated, so the two calls below cannot reuse values cached earlier for the
                // same path.
                signatureCache.ClearDataEntry(vssFileSystem.Id, path);
                signatureCache.ClearMetaEntry(vssFileSystem.Id, path);
                manifestFileEntry.DataSignature = T.Self.CalculateDataSignatureAndSize(vssFileSystem, path).DataSignature;
                manifestFileEntry.MetaSignature = T.Self.CalculateMetaSignature(vssFileSystem, path);
            }

            return manifest;
        }

        public void WriteStreamingManifestAtomically(IStreamingManifest manifest, string path)
        {
            // For example, "m.bin" is written first as "m.bin.tmp" in the same directory. It is
            // then moved over the target with replace-existing, so the target path holds either
            // the old manifest or the complete new one.
            var tempPath = path + ".tmp";
            T.Self.WriteStreamingManifest(manifest, tempPath);
            T.Self.GetWin32FileSystem().MoveFileEx(tempPath, path, Win32.MoveFileFlags.ReplaceExisting);
        }

        private FileEntry AddPathToManifest(IManifest manifest, string path)
        {
            // The first component becomes the volume, the last becomes the file name, and each
            // component in between becomes a directory level. For a three-component path A\B\c,
            // the loop runs once, for B.
            var pathComponents = PathUtils.Split(path);
            var volumeName = pathComponents[0];
            var volume = GetOrAddVolume(manifest, volumeName);

            // Every container along the way is marked Update, including containers reused from
            // earlier paths.
            volume.Operation = ManifestOperation.Update;
            // The variable named volume is reused to hold the current container as the loop
            // descends.
            int i;
            for (i = 1; i < pathComponents.Length - 1; i++)
            {
                volume = GetOrAddDirectory(volume, pathComponents[i]);
                volume.Operation = ManifestOperation.Update;
            }

            // With a single-component path the loop is skipped, and that one component serves as
            // both the volume name and the file name.
            var manifestFileEntry = volume.AddFileEntry(pathComponents[pathComponents.Length - 1]);
            manifestFileEntry.Operation = ManifestOperation.Update;
            // Marks both the data and the metadata of the file as carried by this entry, matching
            // the two signatures set by the caller.
            manifestFileEntry.Content = ManifestContent.Data | ManifestContent.Meta;
            return manifestFileEntry;
        }

        private EntryContainer GetOrAddDirectory(EntryContainer parent, string subDirectory)
        {
            var existing = parent.GetEntry(subDirectory);
            if (existing != null)
            {
                // An existing entry is cast to EntryContainer; if a file entry already holds this
                // name, the cast throws InvalidCastException.
                return (EntryContainer) existing;
            }

            // A directory is created only when no entry with this name exists, so repeated
            // prefixes add no duplicate nodes.
            return parent.AddDirectoryEntry(subDirectory);
        }

        private EntryContainer GetOrAddVolume(IManifest manifest, string volume)
        {
            var existing = manifest.GetNode(volume);
            if (existing != null)
            {
                return (EntryContainer)existing;
            }

            return manifest.AddVolume(volume);
        }
    }
}
