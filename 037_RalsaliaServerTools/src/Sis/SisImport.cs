/*
 * Imports a tree of files from a source root into a target folder beneath a SIS storage root, one
 * entry at a time. Each directory and file is copied with its metadata, and each file also gets
 * its alternate streams. When a copied file's header marks it as a pointer, the SIS entry named by
 * its signature is brought into storage. If the entry is already there, its ref count is raised;
 * otherwise it is copied with a ref count of 1. State lives in static fields that Main fills
 * before ImportSisToPath runs. Counters in these fields feed the closing summary.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Statistics;
using Ralsalia.Server.Common.Volumes;

namespace Ralsalia.Server.Tools.Sis
{
    internal class SisImport : SisBase
    {
        protected static string sourceRoot;
        protected static string storageRoot;
        protected static string targetRoot;

        /// <summary>
        /// Shared by every copy helper. ImportSisToPath assigns it before any copying starts.
        /// </summary>
        protected static IFileSystem fileSystem;

        /// <summary>
        /// Wraps a mounted view of the file system built with storageRoot, so ref-count updates act
        /// on the storage side.
        /// </summary>
        private static IRefCountUpdater refCountUpdater;

        private static long addedSisEntries = 0;
        /// <summary>
        /// Grows by the size of every copied file, plus the size of each newly added SIS entry.
        /// </summary>
        private static long sisGrowth = 0;
        private static DateTime startTime;

        public static new void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: {0} [-quiet] <source> <sis root> <target>", typeof(SisImport).Name);
                return;
            }
            try
            {
                // CommonParseOptions handles leading options such as -quiet. Its result is used as
                // the index of the first positional argument.
                int argIndex = CommonParseOptions(args);

                sourceRoot = args[argIndex++];
                storageRoot = args[argIndex++];
                // The target is a path relative to the storage root, not an independent location.
                targetRoot = StringUtils.ConcatPath(storageRoot, args[argIndex++]);
                ImportSisToPath();
            }
            catch (Exception ex)
            {
                // Fatal exceptions propagate. Any other exception is printed, and Main returns
                // normally.
                if (ex.IsExceptionFatal()) throw;
                Console.WriteLine(ex);
            }
        }

        protected static void ImportSisToPath()
        {
            fileSystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);

            #region Unneeded initializations (only so we won't get NPEs)

            refCountUpdater = new RefCountUpdater(new Ralsalia.Common.FileSystem.MountedFileSystem(fileSystem, storageRoot), new NonClusteredServerCommonEnvironment(), new NullGen2Cache(), new DummyDedupVolumeStat());

            #endregion

            // numWorkers is an inherited field, set to 1 here before any scanning begins.
            numWorkers = 1;

            Console.WriteLine("Copying files...");
            startTime = DateTime.Now;

            foreach (FileEntryInfo dirent in fileSystem.EnumerateDirectoryContents(sourceRoot))
            {
                if (dirent.IsDir)
                {
                    // Top-level folders for which SpecialSisFolder returns true are not scanned.
                    // Other folders are walked with Visit as the callback.
                    if (!SpecialSisFolder(dirent.Name)) Scan(fileSystem, StringUtils.ConcatPath(sourceRoot, dirent.Name), Visit);
                }
                else
                {
                    Visit(new ScanEntry(sourceRoot, dirent));
                }
            }
            Console.WriteLine("\r");

            PrintSummary();
        }

        /// <summary>
        /// Counts every visited entry, directory or file, in totalFileCount. The first failure
        /// prints the error and ends the process with exit code 1, so the import stops partway.
        /// </summary>
        private static void Visit(ScanEntry scanEntry)
        {
            try
            {
                Interlocked.Increment(ref totalFileCount);

                if (scanEntry.IsDir) CopyDir(scanEntry.Path);
                else CopyFile(scanEntry.Path);
            }
            catch (Exception ex)
            {
                Console.WriteLine("\rERROR: Failed copying '{0}': {1}", scanEntry, ex);
                Environment.Exit(1);
            }

            PrintProcessedFiles();
        }

        /// <summary>
        /// The order of steps is: copy the content, copy the metadata, copy the alternate streams,
        /// and add the size. Only then is the source header read, to decide whether a SIS entry
        /// must be added.
        /// </summary>
        private static void CopyFile(string srcPath)
        {
            var targetPath = GetTargetPath(srcPath);

            FileProperties srcProps = new FileProperties
                                          {
                                              path = srcPath
                                          };
            fileSystem.CopyFile(srcProps, targetPath);
            fileSystem.SetMetadata(new FileProperties { path = targetPath }, fileSystem.GetMetadata(srcProps));

            CopyFileStreams(srcPath, targetPath);

            Interlocked.Add(ref sisGrowth, fileSystem.GetFileSize(srcProps));

            using (IFileStream stream = fileSystem.OpenFileRead(srcProps))
            {
                var header = GetHeader(stream);

                if (header.IsPointer)
                {
                    AddSisEntry(header.DataSig);
                }
            }
        }

        /// <summary>
        /// The source and target paths share the same relative SIS path derived from the signature,
        /// one under sourceRoot and one under storageRoot. Only entries missing from storage are
        /// copied and counted as added.
        /// </summary>
        private static void AddSisEntry(Signature signature)
        {
            var srcPath = StringUtils.ConcatPath(sourceRoot, DedupFileSystem.GetSisPath(signature));
            var targetPath = StringUtils.ConcatPath(storageRoot, DedupFileSystem.GetSisPath(signature));

            if (fileSystem.Exists(new FileProperties { path = targetPath }))
            {
                refCountUpdater.IncrementRefCount(signature, null);
            }
            else
            {
                Interlocked.Increment(ref addedSisEntries);

                Interlocked.Add(ref sisGrowth, fileSystem.GetFileSize(new FileProperties { path = srcPath }));
                fileSystem.CopyFile(new FileProperties { path = srcPath }, targetPath);
                SetRefCount(fileSystem, targetPath, 1);
            }
        }

        /// <summary>
        /// A stream name is joined to the file path with ':'. For example, stream "HashCache" of
        /// "a.txt" becomes "a.txt:HashCache".
        /// </summary>
        private static void CopyFileStreams(string srcPath, string targetPath)
        {
            foreach (string stream in fileSystem.EnumerateStreams(new FileProperties { path = srcPath }))
            {
                var streamSuffix = ":" + stream;
                CopyAlternateStream(srcPath + streamSuffix, targetPath + streamSuffix);
            }
        }

        private static void CopyAlternateStream(string src, string dst)
        {
            // A null read stream is skipped silently, so no empty target stream is created.
            using (var readStream = fileSystem.OpenFileRead(new FileProperties { path = src }))
            {
                if (readStream == null)
                {
                    return;
                }

                using (var writeStream = fileSystem.CreateFile(new FileProperties { path = dst }))
                {
                    DataUtils.CopyContent(readStream, writeStream);
                }
            }
        }

        private static void CopyDir(string srcPath)
        {
            var targetPath = GetTargetPath(srcPath);
            fileSystem.CreateDirectory(new FileProperties { path = targetPath });
            fileSystem.SetMetadata(new FileProperties { path = targetPath }, fileSystem.GetMetadata(new FileProperties { path = srcPath }));
        }

        /// <summary>
        /// Strips the source root by its length, so srcPath must begin with sourceRoot. For
        /// example, sourceRoot "/src" and "/src/a/b" leave "/a/b", which is then joined to
        /// targetRoot.
        /// </summary>
        private static string GetTargetPath(string srcPath)
        {
            var relPath = srcPath.Substring(sourceRoot.Length);
            return StringUtils.ConcatPath(targetRoot, relPath);
        }

        private static void PrintSummary()
        {
            var sb = new StringBuilder();
            sb.Append("SIS export summary:").AppendLine();
            sb.AppendFormat("  Total files copied: {0:N0}", totalFileCount).AppendLine();
            sb.AppendFormat("  Total SIS entries added: {0:N0}", addedSisEntries).AppendLine();
            sb.AppendFormat("  SIS size increase: {0:N0}", sisGrowth).AppendLine();
            // The run time is measured from startTime, which is set just before copying begins.
            var tm = DateTime.Now - startTime;
            sb.AppendFormat("  Total run time: {0}", tm).AppendLine();

            sb.AppendLine();
            Console.WriteLine(sb);
        }
    }
}
