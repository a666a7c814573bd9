/*
 * Prints a diagnostic report for one path in a machine's store, layer by layer. It keeps two views
 * of the volume: a raw mount at the machine's folder, used to list layers and to read files as
 * stored, and a flattening file system that supplies the opener for each layer. For every layer it
 * prints the SIS header info, then checks the file's data signature and its cached chunk list. The
 * signature read from the opened stream is compared with one computed from the data, and chunks
 * re-split from the data are compared with the ":HashCache" stream. All results go to the supplied
 * TextWriter, and a failure in one layer is written out without stopping the other layers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Net.Signatures;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Server.Tools.Sis;

namespace Ralsalia.Server.Tools.Integrity
{
    [DevTool("Integrity", "Integrity check for Diff Files")]
    public class DiffFileIntegrity
    {
        private readonly IFlatteningFileSystem ffs;
        private readonly IFileSystem directFs;
        private readonly TextWriter output;

        public static void Main(string[] args)
        {
            // Expects three arguments: the volume root, a numeric id that is parsed with
            // long.Parse, and the path inside the store.
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: {0} <volume-root> <cvdId> <path>", typeof (DiffFileIntegrity).Name);
                return;
            }
            try
            {
                string volumeRoot = args[0];
                long cvdId = long.Parse(args[1]);
                string path = args[2];
                CheckDiffFile(volumeRoot, new PvdId(cvdId), path, Console.Out);
            }
            catch (Exception e)
            {
                // Fatal exceptions are rethrown; anything else, including a bad id, is printed and
                // Main returns normally.
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }
                Console.WriteLine(e);
            }
        }

        public static void CheckDiffFile(string volumeRoot, PvdId cvdId, string inCvdPath, TextWriter output)
        {
            IFileSystem nativeFileSystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
            IFileSystem volumeFileSystem = VolumeMountingUtils.MountVolumeRaw(nativeFileSystem, volumeRoot);
            string machinePath = StaticUtils.ConstructMachinePath(cvdId);
            // Raw view rooted at the machine's folder; its top-level directories are taken as
            // layer names.
            IFileSystem cvdFileSystem = new MountedFileSystem(volumeFileSystem, machinePath);

            IDedupFileSystem preDedupDedupFileSystem = VolumeMountingUtils.MountVolume(nativeFileSystem, volumeRoot);
            IFlatteningFileSystem flatteningFileSystem = 
                CvdAccessor.CreateMachineFileSystem(ToolsEntryPoint.CommonEnvironment, cvdId,
                    preDedupDedupFileSystem, preDedupDedupFileSystem);

            DiffFileIntegrity integrity = new DiffFileIntegrity(flatteningFileSystem, cvdFileSystem, output);
            integrity.Run(inCvdPath);
        }


        private DiffFileIntegrity(IFlatteningFileSystem ffs, IFileSystem directFs, TextWriter output)
        {
            this.ffs = ffs;
            this.directFs = directFs;
            this.output = output;
        }

        public void Run(string inCvdPath)
        {
            // Layers are read from the raw folder listing, not from the flattening file system,
            // and sorted with LayerComparer.
            List<string> layers = directFs.ListDirectories(string.Empty);
            layers.Sort(LayerComparer.Compare);

            // A single SisHeaderInfo over the raw view is shared by every layer.
            SisHeaderInfo sisHeaderInfo = new SisHeaderInfo(directFs, output);
            foreach (string layer in layers)
            {
                output.WriteLine("Info on layer {0}:", layer);
                output.WriteLine();
                ProcessLayer(sisHeaderInfo, layer, inCvdPath);
                output.WriteLine();
                output.WriteLine("---");
                output.WriteLine();
                output.WriteLine();
            }
        }

        private void ProcessLayer(SisHeaderInfo shi, string layer, string inCvdPath)
        {
            // The header info is read from the raw path layer\path, while the integrity checks
            // open the path through the layer's opener.
            string fullPath = StringUtils.ConcatPath(layer, inCvdPath);
            try
            {
                shi.PrintSisHeaderInfo(fullPath);

                ValidateDataIntegrity(layer, inCvdPath);
            }
            catch (FileNotFoundException)
            {
                output.WriteLine("File not found in layer");
            }
            catch (Exception exc)
            {
                output.WriteLine("Error processing file at layer {0}: {1}", layer, exc.Message);
                output.Write(exc.StackTrace);
            }
        }

        private void ValidateDataIntegrity(string layer, string inCvdPath)
        {
            output.WriteLine();
            output.WriteLine("--- Data integrity ---");

            // Get correct FileOpener
            IFileOpener layerFileOpener = GetLayerFileOpener(layer);

            if (PureNegativeFile(layer, inCvdPath))
            {
                output.WriteLine("Pure negative file - no validation needed");
                return;
            }


            // Check signature
            Signature headerSignature = GetHeaderSignature(layerFileOpener, inCvdPath);
            Signature actualSignature = GetDataSignature(layerFileOpener, inCvdPath);
            // Compares the signature reported by the opened stream with one computed by reading
            // the whole stream.
            if (headerSignature != actualSignature)
            {
                output.WriteLine("ERROR: Signature mismatch for file signature - header: {0}, actual: {1}", headerSignature, actualSignature);
            }
            else
            {
                output.WriteLine("Data signature validated");
            }

            // Check cached chunks
            IList<ChunkInfo> dataChunks = GetDataChunks(layerFileOpener, inCvdPath);
            IList<ChunkInfo> cachedChunks = GetCachedChunks(layerFileOpener, inCvdPath);
            AssertAreEqual(cachedChunks, dataChunks);
        }

        /// <summary>
        /// True only when a ":NegativeFile" companion exists and the raw stored file is exactly 40
        /// bytes long. Both checks use the raw view, not the layer opener.
        /// </summary>
        private bool PureNegativeFile(string layer, string inCvdPath)
        {
            string fullPath = StringUtils.ConcatPath(layer, inCvdPath);
            if (!directFs.Exists(new FileProperties {path = fullPath + ":NegativeFile"}))
            {
                return false;
            }
            using (IFileStream stream = directFs.OpenFileRead(new FileProperties {path = fullPath}))
            {
                return (stream.Length == 40);
            }
        }

        private Signature GetHeaderSignature(IFileOpener fileOpener, string inCvdPath)
        {
            using (IFileStream headerStream = fileOpener.OpenFileRead(new FileProperties { path = inCvdPath }))
            {
                return headerStream.Signature;
            }
        }

        private Signature GetDataSignature(IFileOpener fileOpener, string inCvdPath)
        {
            using (SignatureCalc signatureCalc = new SignatureCalc())
            using (IFileStream headerStream = fileOpener.OpenFileRead(new FileProperties {path = inCvdPath}))
            {
                return signatureCalc.CalculateSignature(headerStream);
            }
        }

        private IFileOpener GetLayerFileOpener(string layer)
        {
            // The "tmp" folder is served by the temp file system. Every other name is matched
            // against archive locations; when nothing matches, null is passed, for which the log
            // says the latest is tried.
            if (layer == "tmp")
            {
                return ffs.GetTempFileSystem();
            }

            ArchiveLocationInfo resolvedLayer = ResolveLayer(layer);
            return ffs.GetArchiveOpener(resolvedLayer != null ? resolvedLayer.ArchiveInfo : null);
        }

        private static IList<ChunkInfo> GetCachedChunks(IFileOpener fileOpener, string inCvdPath)
        {
            IList<ChunkInfo> retVal = new List<ChunkInfo>();
            using (IFileStream cacheStream = fileOpener.OpenFileRead(new FileProperties { path = inCvdPath + ":HashCache" }))
            {
                // A null return, for a missing or invalid cache stream, is distinct from an empty
                // list; AssertAreEqual skips validation only for null.
                if ((cacheStream == null) ||
                    (!SignatureCacheHashEnumeratorUtils.ValidateStream(cacheStream)))
                {
                    return null;
                }

                // EnumerateFromCache reads lazily, so its results are copied while the stream is
                // still open inside this using block.
                foreach (ChunkInfo chunk in EnumerateFromCache(cacheStream))
                {
                    retVal.Add(chunk);
                }
            }
            return retVal;
        }

        private static IList<ChunkInfo> GetDataChunks(IFileOpener fileOpener, string inCvdPath)
        {
            IList<ChunkInfo> retVal = new List<ChunkInfo>();
            using (IFileStream headerStream = fileOpener.OpenFileRead(new FileProperties { path = inCvdPath }))
            {
                // The data is re-split with the environment's chunk splitter, so a match requires
                // the cache to have been built with the same splitting.
                IChunkSplitter chunkSplitter = ToolsEntryPoint.CommonEnvironment.NetEnvironment.CreateChunkSplitter();
                foreach (ChunkInfo chunk in chunkSplitter.EnumerateHashes(headerStream))
                {
                    retVal.Add(chunk);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Reports a count mismatch but still compares chunk by chunk up to the shorter list. For
        /// example, with 5 cached and 3 actual chunks, it reports the count error and compares
        /// indices 0 to 2. One success line is printed only if nothing differed.
        /// </summary>
        public void AssertAreEqual(IList<ChunkInfo> cached, IList<ChunkInfo> actual)
        {
            if (cached == null)
            {
                output.WriteLine("No cached chunks found - skipping validation");
                return;
            }

            bool success = true;
            if (cached.Count != actual.Count)
            {
                output.WriteLine("ERROR: Different chunk count, cached: {0}, actual: {1}", cached.Count, actual.Count);
                success = false;
            }

            IEnumerator<ChunkInfo> cachedEnum = cached.GetEnumerator();
            IEnumerator<ChunkInfo> actualEnum = actual.GetEnumerator();

            for (int i = 0; cachedEnum.MoveNext() && actualEnum.MoveNext(); i++)
            {

                ChunkInfo headerChunk = cachedEnum.Current;
                ChunkInfo actualChunk = actualEnum.Current;
                if (!SameChunk(headerChunk, actualChunk))
                {
                    output.WriteLine("ERROR: Signature mismatch at block {0} - cached: {1}, actual: {2}", i,
                        headerChunk, actualChunk);
                    success = false;
                }
            }

            if (success)
            {
                output.WriteLine("Cached chunks validated");
            }
        }

        private static bool SameChunk(ChunkInfo cachedChunk, ChunkInfo actualChunk)
        {
            // Chunks match only if hash, length and offset are all equal.
            return cachedChunk.Hash == actualChunk.Hash && cachedChunk.Length == actualChunk.Length &&
                   cachedChunk.Offset == actualChunk.Offset;
        }

        /// <summary>
        /// Feeds the stream to the decoder in 64 KiB blocks and yields each chunk as soon as the
        /// decoder has one complete. This lets chunk records span block boundaries.
        /// </summary>
        private static IEnumerable<ChunkInfo> EnumerateFromCache(IFileStream stream)
        {
            ChunkInfoDecoder decoder = new ChunkInfoDecoder();
            byte[] block = new byte[64*1024];
            int length;
            while ((length = stream.Read(block, 0, block.Length)) > 0)
            {
                decoder.SupplyBlock(block, 0, length);
                ChunkInfo nextChunkInfo;
                while ((nextChunkInfo = decoder.GetNextChunkInfo()) != null)
                {
                    yield return nextChunkInfo;
                }
            }
        }

        private ArchiveLocationInfo ResolveLayer(string layer)
        {
            // Returns the first archive whose location equals the layer name.
            IList<ArchiveLocationInfo> list = ffs.GetArchivedVersionsWithLocation();
            foreach (ArchiveLocationInfo al in list)
            {
                if (al.Location == layer)
                {
                    output.WriteLine("Resolved layer {0} -> {1}", layer, al);
                    return al;
                }
            }
            output.WriteLine("Unable to resolve layer {0}, trying latest", layer);
            return null;
        }
    }
}
