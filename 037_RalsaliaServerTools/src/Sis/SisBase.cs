/*
 * Shared helpers for tools that walk a deduplicated store and read its signature files. Scan
 * enumerates a directory tree on the calling thread and feeds entries through a queue of capacity
 * WorkQueueSize to a pool of worker threads that run the visitor; it then closes the queue and
 * waits for the workers. Progress state lives in static fields, so derived tools share one file
 * counter, one last-path value and one verbosity setting. The remaining methods parse the common
 * -quiet option, round sizes to 4096-byte blocks, read or rewrite the 40-byte header at the start
 * of a signature file, and compute signatures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ralsalia.Common.FileSystem;
using System.IO;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Common;
using Ralsalia.Server.Common;

namespace Ralsalia.Server.Tools.Sis
{
    public abstract class SisBase
    {
        private static DateTime lastConsoleUpdate = DateTime.Now;

        private const int ConsoleUpdateInterval = 1000;  // Milliseconds

        private static bool verboseOutput = true;

        private const int WorkerThreads = 8;
        /// <summary>
        /// Number of workers each Scan call starts; being protected, it can be changed by derived
        /// tools before scanning.
        /// </summary>
        protected static long numWorkers = WorkerThreads;
        private const int WorkQueueSize = 1000;
        protected const int BlockSize = 4096;

        protected static long totalFileCount;
        protected static string lastProcessedFile;

        protected static void Scan(IReadOnlyFileSystem fs, string root, Action<ScanEntry> visitor)
        {
            Scan(fs, root, visitor, false);
        }

        /// <summary>
        /// The visitor runs on several worker threads at once, so it must tolerate concurrent
        /// calls, and any shared state it touches needs synchronization. Entries are queued in
        /// enumeration order, with a directory ahead of its contents when visitDirs is true, but
        /// workers may finish them in any order.
        /// </summary>
        protected static void Scan(IReadOnlyFileSystem fs, string root, Action<ScanEntry> visitor, bool visitDirs)
        {
            // Work threads
            BlockingQueue<ScanEntry> workQueue = new BlockingQueue<ScanEntry>(WorkQueueSize);
            // Workers start before enumeration so they consume entries while the tree is still
            // being walked.
            Thread[] workerThreads = new Thread[numWorkers];
            for (int i = 0; i < workerThreads.Length; i++)
            {
                workerThreads[i] = new Thread(() => Processor(workQueue, visitor)) { IsBackground = true };
                workerThreads[i].Start();
            }

            IEnumerable<FileEntryInfo> rootDirContents = fs.EnumerateDirectoryContents(root);
            foreach (FileEntryInfo rootEntry in rootDirContents)
            {
                if (rootEntry.IsDir)
                {
                    if (visitDirs)
                    {
                        Visit(workQueue, new ScanEntry(root, rootEntry));
                    }

                    // Recursion stays on the calling thread; only the visiting is handed to the
                    // workers.
                    InternalScan(fs, StringUtils.ConcatPath(root, rootEntry.Name), visitDirs, workQueue);
                }
                else
                {
                    Visit(workQueue, new ScanEntry(root, rootEntry));
                }
            }

            // Workers exit only when Dequeue returns null, which Processor expects after this
            // Close, so it must come before the Join loop.
            workQueue.Close();

            // Wait for threads to finish
            for (int i = 0; i < workerThreads.Length; i++)
            {
                workerThreads[i].Join();
            }
        }

        private static void InternalScan(IReadOnlyFileSystem fs, string path, bool visitDirs, BlockingQueue<ScanEntry> workQueue)
        {
            IEnumerable<FileEntryInfo> dirContents = fs.EnumerateDirectoryContents(path);
            foreach (FileEntryInfo entry in dirContents)
            {
                if (entry.IsDir)
                {
                    if (visitDirs)
                    {
                        Visit(workQueue, new ScanEntry(path, entry));
                    }
                    InternalScan(fs, StringUtils.ConcatPath(path, entry.Name), visitDirs, workQueue);
                }
                else
                {
                    Visit(workQueue, new ScanEntry(path, entry));
                }
            }
        }

        private static void Visit(BlockingQueue<ScanEntry> workQueue, ScanEntry scanEntry)
        {
            // Recorded at queue time, so the progress line shows the most recently queued path,
            // which may be ahead of what the workers have finished.
            lastProcessedFile = scanEntry.Path;
            workQueue.Enqueue(scanEntry);
        }

        protected static void PrintProcessedFiles()
        {
            if (!verboseOutput)
            {
                return;
            }

            // Writes at most about once per ConsoleUpdateInterval. The carriage return overwrites
            // the previous progress line, and the path is cut to its first 20 characters.
            double consoleSpan = (DateTime.Now - lastConsoleUpdate).TotalMilliseconds;
            if (consoleSpan > ConsoleUpdateInterval)
            {
                lastConsoleUpdate = DateTime.Now;
                string outputPath = (lastProcessedFile != null ? lastProcessedFile.Substring(0, Math.Min(lastProcessedFile.Length, 20)) : "");
                Console.Write("\rFiles processed: {0:N0}  (current: {1}...)", totalFileCount, outputPath);
            }
        }

        protected static void PrintProcessedFiles(string path)
        {
            lastProcessedFile = path;
            PrintProcessedFiles();
        }

        private static void Processor(BlockingQueue<ScanEntry> workQueue, Action<ScanEntry> visitor)
        {
            while (true)
            {
                ScanEntry scanEntry = workQueue.Dequeue();
                if (scanEntry == null)
                {
                    break;
                }

                visitor(scanEntry);
            }
        }

        /// <summary>
        /// Steps past each leading -quiet, which turns off progress output, and returns the index
        /// of the first other argument so the caller can parse the rest.
        /// </summary>
        protected static int CommonParseOptions(String[] args)
        {
            int i = 0;
            bool done = false;
            while (!done)
            {
                switch (args[i])
                {
                    // quiet mode
                    default:
                        if (args[i] != null)
                        {
                            if (args[i].Equals("-quiet"))
                            {
                                verboseOutput = false;
                                i++;
                                break;
                            }
                        }

                        // not our input, break
                        done = true;
                        break;
                }
            }
            return i;
        }

        /// <summary>
        /// Rounds up to a whole number of 4096-byte blocks: 5000 becomes 8192, 8192 stays 8192, and
        /// 0 stays 0.
        /// </summary>
        protected static long GetSizeOnDisk(long size)
        {
            if (size % BlockSize == 0)
            {
                return size;
            }
            else
            {
                // round up to the nearest 4k block
                return ((size / BlockSize) + 1) * BlockSize;
            }
        }

        /// <summary>
        /// Gets the signature header
        /// </summary>
        /// <param name="stream">signature stream</param>
        /// <returns>signature header</returns>
        protected static SisHeader GetHeader(IFileStream stream)
        {
            // Only the first 40 bytes are read, and the word at offset 0 is checked before the
            // rest is parsed.
            byte[] headerBuffer = GetHeaderBytes(stream);
            UInt16 magic = DataUtils.ReadWord(headerBuffer, 0);

            if (magic != 0x4D4D /* MM */)
            {
                throw new SisInvalidDataException("File doesn't have valid SIS header");
            }

            return SisHeader.FromByteArray(headerBuffer);
        }

        protected static byte[] GetHeaderBytes(IFileStream stream)
        {
            byte[] data = new byte[40];
            stream.Read(data, 0, 40);
            return data;
        }

        protected static void SetRefCount(IFileSystem fileSystem, string signaturePath, int refCount)
        {
            // Opened read-write with no sharing, so nothing else can use the file between the
            // header read and the rewrite.
            using (IFileStream signatureStream = fileSystem.OpenFile(new FileProperties { path = signaturePath }, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                SisHeader header = SisHeader.FromByteArray(GetHeaderBytes(signatureStream));
                // Every header field is carried over except the reference count, which takes the
                // new value.
                SisHeader newHeader = new SisHeader(header.Version, header.Flags, refCount, header.CvdHints, header.DataSig, header.DataLen);
                // Rewinds past the 40 bytes just read so the new header is written from the start
                // of the file.
                signatureStream.Seek(0);
                FileStreamHelper.Write(signatureStream, newHeader.ToByteArray());
            }
        }

        /// <summary>
        /// Builds the signature from the path parts that follow the last SIS folder
        /// </summary>
        protected static Signature AssembleSignature(String path)
        {
            // Everything after the last occurrence of SIS forms the signature once backslashes are
            // removed; a path ending in SIS\ab\cd gives abcd.
            String suffix = path.Substring(path.LastIndexOf("SIS") + "SIS".Length);
            return new Signature(suffix.Replace("\\", ""));
        }

        protected static bool SpecialSisFolder(string dir)
        {
            return dir.Equals("SIS", StringComparison.OrdinalIgnoreCase) ||
                   dir.Equals("NonSis", StringComparison.OrdinalIgnoreCase) ||
                   dir.Equals("MetaSIS", StringComparison.OrdinalIgnoreCase);
        }

        protected static Signature CalculateSignature(byte[] data)
        {
            using (SignatureCalc calc = new SignatureCalc())
            {
                return calc.CalculateSignature(data);
            }
        }

        protected static Signature CalculateSignature(MetaData meta)
        {
            return SignatureCalc.CalculateSignature(meta);
        }

    }
}
