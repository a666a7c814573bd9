/*
 * Copies stored files to local disk through one shared NasFileSystem. The two Extract overloads
 * open a source stream and hand it to CopyStreamToLocal. One reads a dedup file system and its
 * named streams; the other tries a dedup index before a fallback opener. CopyStreamToLocal writes
 * in 256 KiB chunks while computing a signature over what it wrote. ExtractFromLayerOrCvd walks
 * the manifest read through manifestFileOpener, which a derived class must set before calling it.
 * It matches entries under a remote path, maps them to local targets, creates directories and
 * passes files to a caller-supplied delegate, and falls back to a single CVD object when the
 * manifest yields nothing usable.
 */
using System;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.FileSystem;

namespace Ralsalia.Server.Tools.Sis
{
    public abstract class CommonExtract
    {
        /// <summary>
        /// Static, so every instance and every static helper writes local output through this same
        /// file system.
        /// </summary>
        protected static readonly IFileSystem OutFileSystem = new NasFileSystem(ToolsEntryPoint.ThreadPool);
        protected IFileOpener manifestFileOpener;

        /// <summary>
        /// Copies the main data and then each named stream to "localPath:stream". Returns false
        /// when the main file or any stream cannot be opened. Copies already written are left in
        /// place.
        /// </summary>
        public static bool Extract(DedupFileSystem fileSystem, string remotePath, string localPath, bool verbose = true)
        {
            var folderProperties = new FileProperties {path = remotePath};
            IFileStream sourceStream = fileSystem.OpenFileRead(folderProperties);
            using (sourceStream)
            {
                // The using block is entered even when the stream is null; disposing a null
                // reference is skipped, so the null check inside still works.
                if (sourceStream == null)
                {
                    Console.WriteLine("Unable to find file: {0}", remotePath);
                    return false;
                }

                CopyStreamToLocal(sourceStream, localPath, verbose);
            }

            foreach (string stream in fileSystem.EnumerateStreams(folderProperties))
            {
                // Named streams are addressed with "path:name" on both sides, so each one is
                // written beside the local copy of the main file.
                string sourceRemoteName = remotePath + ":" + stream;
                string sourceLocalName = localPath + ":" + stream;
                IFileStream sourcePropertiesReadFile = fileSystem.OpenFileRead(new FileProperties
                {
                    path = sourceRemoteName,
                    type = FileType.DiskOnlyData
                });
                using (sourcePropertiesReadFile)
                {
                    if (sourcePropertiesReadFile == null)
                        return false;


                    // Named streams are copied with the default verbose output whatever verbose
                    // was passed in.
                    CopyStreamToLocal(sourcePropertiesReadFile, sourceLocalName);
                }
            }

            return true;
        }

        /// <summary>
        /// The dedup index is tried first. Only when it returns null does the opener read the file,
        /// and only that fallback reports a missing file.
        /// </summary>
        public static bool Extract(IFileOpener fileSystem, IDedupIndex dedupIndex, FileProperties properties,
            string localPath)
        {
            using (IFileStream remoteFile = dedupIndex.OpenFileRead(properties, false))
            {
                if (remoteFile != null)
                {
                    CopyStreamToLocal(remoteFile, localPath);
                    return true;
                }
            }

            {
                IFileStream remoteFile = fileSystem.OpenFileRead(properties);
                using (remoteFile)
                {
                    if (remoteFile == null)
                    {
                        Console.WriteLine("Unable to find file: {0}", properties.path);
                        return false;
                    }

                    CopyStreamToLocal(remoteFile, localPath);
                    return true;
                }
            }
        }

        public static void CopyStreamToLocal(IFileStream stream, string localPath, bool verbose = true)
        {
            CopyStreamToLocal(stream, localPath, Console.Out, verbose);
        }


        /// <summary>
        /// The logged signature is calculated from the bytes actually written, not read from the
        /// source's metadata. This lets the output be checked independently of the store.
        /// </summary>
        public static void CopyStreamToLocal(IFileStream stream, string localPath, TextWriter outputLog, bool verbose)
        {
            const int limit = 256*1024;

            long totalExpectedBytes = stream.Length;
            long totalBytes = 0;
            var signatureCalc = new SignatureCalc();
            var buffer = new byte[limit];


            var outStream = OutFileSystem.CreateFile(FileProperties.DiskOnly(localPath));

            using (outStream)
            {
                int bytesRead;
                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] finalBuffer = buffer;
                    // A short read is copied into an array of exactly bytesRead bytes, so Write
                    // and ProcessBlock never see stale tail bytes. For example, a final read of
                    // 1000 bytes becomes a 1000-byte array, while full reads reuse the 262144-byte
                    // buffer.
                    if (bytesRead < buffer.Length)
                    {
                        finalBuffer = new byte[bytesRead];
                        Array.Copy(buffer, 0, finalBuffer, 0, finalBuffer.Length);
                    }

                    FileStreamHelper.Write(outStream, finalBuffer);
                    totalBytes += finalBuffer.Length;

                    signatureCalc.ProcessBlock(finalBuffer, 0, finalBuffer.Length);
                }
            }

            // The signature is finished only after the loop, once every block has been processed
            // in order.
            Signature fileSig = signatureCalc.FinishCalculation();

            if (verbose)
                outputLog.WriteLine("File signature (calculated from extracted file): {0}", fileSig);

            // The size check and the other messages appear only in verbose mode, so silent callers
            // get no warning on a short copy.
            if (verbose && totalExpectedBytes != totalBytes)
                outputLog.WriteLine("WARNING: Size discrepancy found, bytes expected: {0}, bytes read: {1}",
                    totalExpectedBytes, totalBytes);

            if (verbose)
                outputLog.WriteLine("{0} bytes written to {1}", totalBytes, localPath);
        }

        protected static bool IsMatch(ManifestNode node, string remotePath)
        {
            string cleaned = StringUtils.CleanVolumeFromPath(node.Path);
            // Prefix matching is case-insensitive; the prefix must end the path or be followed by a
            // separator, so siblings such as "dir2" for "dir" do not match.
            if (!cleaned.StartsWith(remotePath, StringComparison.OrdinalIgnoreCase))
                return false;
            // For example, with remotePath "a\b", "a\b\c" matches because the character at index 3
            // is a separator, "a\bc" fails, and "a\b" itself matches on length. An empty
            // remotePath matches every node.
            return remotePath.Length == 0 || cleaned.Length == remotePath.Length ||
                   cleaned[remotePath.Length] == '\\' || cleaned[remotePath.Length] == '/';
        }

        protected string GetTargetName(ManifestNode node, string normalizedRemotePath, string localPath)
        {
            // The +1 drops the separator after the prefix. This assumes node.Path starts with the
            // normalized remote path and has no volume part. A path with nothing after the prefix
            // maps to localPath itself.
            if (node.Path.Length <= normalizedRemotePath.Length + 1)
                return localPath;
            // For example, prefix "dir" and node path "dir\sub\f.txt" give "sub\f.txt", so the
            // target is localPath\sub\f.txt.
            string transformedPath = node.Path.Substring(normalizedRemotePath.Length + 1);
            return StringUtils.ConcatPath(localPath, transformedPath);
        }

        /// <summary>
        /// remotePathIsDir becomes true only after the first directory node has been seen. Files
        /// listed before any directory therefore get the full entry dump, and later files get one
        /// line.
        /// </summary>
        protected static void PrintFileEnty(FileEntry fileEntry, bool remotePathIsDir, string targetName)
        {
            if (!remotePathIsDir)
            {
                Console.WriteLine("Extracting manifest entry:");
                Console.WriteLine(fileEntry);
            }
            else
                Console.WriteLine("Extracting: '{0}' to: '{1}'", fileEntry.Path, targetName);
        }

        protected bool ExtractFromLayerOrCvd(string remotePath, string localPath,
            Func<int, FileProperties, string, bool> extract)
        {
            // The same cleaned, untrimmed-slash form is used for matching, for target mapping and
            // for the CVD fallback.
            string transformedPath =
                StringUtils.TrimTrailingBackSlash(StringUtils.CleanVolumeFromPath(remotePath));

            var manifest = ManifestUtils.GetBinaryStreamingManifest(manifestFileOpener, @"manifest");
            bool ret = true;

            bool found = false;
            bool remotePathIsDir = false;

            foreach (ManifestNode node in manifest)
            {
                if (!IsMatch(node, transformedPath))
                    continue;

                found = true;

                string sourceName = StringUtils.TrimTrailingBackSlash(StringUtils.CleanVolumeFromPath(node.Path));
                string targetName = GetTargetName(node, transformedPath, localPath);

                if (node.Type == EntryType.File)
                {
                    var fileEntry = (FileEntry) node;
                    PrintFileEnty(fileEntry, remotePathIsDir, targetName);

                    // Failures are ANDed into ret and the loop keeps going, so one failed file
                    // does not stop the rest. The first delegate argument is always 0.
                    ret &= extract.Invoke(0, new FileProperties {path = sourceName, signature = fileEntry.DataSignature, size = fileEntry.Size},
                        targetName);
                }
                if (node.Type == EntryType.Directory)
                {
                    // Seeing any directory marks the request as a directory extraction, which also
                    // disables the CVD fallback below.
                    remotePathIsDir = true;
                    OutFileSystem.CreateDirectory(new FileProperties
                    {
                        path = targetName,
                        type = FileType.DiskOnlyData
                    });
                }
            }

            // The manifest result is returned when a directory matched, or when something matched
            // and every file succeeded. In other cases the CVD path is tried. For example, a
            // single matching file whose extract returned false is retried as a CVD object with a
            // null signature.
            if (remotePathIsDir || (ret && found))
                return ret;

            Console.WriteLine("Extracting CVD object: {0}", transformedPath);
            return
                extract.Invoke(0,
                    new FileProperties {signature = Signature.NullSignature, path = transformedPath, type = FileType.DiskOnlyData},
                    localPath);
        }
    }
}
