/*
 * Estimates how much storage deduplication saves for one CVD by walking its files under a root
 * directory and summing their sizes. Main mounts the root and the CVD path inside it, then scans
 * each top-level directory with VisitFile as the callback. Pointer files lead to VisitSisFile,
 * which reads each shared SIS header only once per signature through refCountCache. The four
 * totals are updated with Interlocked so callbacks may run concurrently. PrintStorageSavingsReport
 * turns the totals into KB figures and savings percentages.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.FileSystem;

namespace Ralsalia.Server.Tools.Sis
{
    [DevTool("Analysis", "Approximate dedup ratios for specific CVD")]
    class CvdDedupStatistics : SisBase
    {
        #region Members

        /// <summary>
        /// Data length and reference count taken from a SIS header, cached per signature.
        /// </summary>
        private struct SisEntryInfo
        {
            public long Size;
            public long RefCount;

            public SisEntryInfo(long size, long refCount)
            {
                Size = size;
                RefCount = refCount;
            }
        }
        /// <summary>
        /// Both are set in Main before scanning; the visit callbacks read them as static state.
        /// </summary>
        private static MountedFileSystem DirectFileSystem;
        private static IReadOnlyFileSystem CVDFileSystem;
        private static readonly SyncDictionary<Signature, SisEntryInfo> refCountCache = new SyncDictionary<Signature, SisEntryInfo>();

        /// <summary>
        /// Uncompressed totals count each file's full data as if stored per file. Compressed totals
        /// count what is stored, with shared SIS data split among its references.
        /// </summary>
        private static long totalUncompressedSize = 0;
        private static long totalUncompressedSizeOnDisk = 0;
        private static long totalCompressedSize = 0;
        private static long totalCompressedSizeOnDisk = 0;
        #endregion

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: {0} [-quiet] <root> <CVD>", typeof(CvdDedupStatistics).Name);
                return;
            }

            try
            {
                // Leading options such as -quiet are consumed first; the returned index is where
                // root and CVD begin.
                int argsIdx = CommonParseOptions(args);
                string root = args[argsIdx++];
                PvdId cvd = PvdId.Parse(args[argsIdx++]);

                DirectFileSystem = new MountedFileSystem(new NativeFileSystem(ToolsEntryPoint.ThreadPool), root);
                // The CVD path is resolved inside the root mount, so both file systems use the
                // same native backing.
                CVDFileSystem = new MountedFileSystem(DirectFileSystem, StaticUtils.ConstructCvdPath(cvd));

                Console.WriteLine("Gathering report...");
                foreach (string volumeUid in CVDFileSystem.ListDirectories(String.Empty))
                {
                    Scan(CVDFileSystem, volumeUid, VisitFile);
                }
                Console.WriteLine("\r");

                // Output results
                PrintStorageSavingsReport(cvd);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }

                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Count (once) the size of a compressed file (i.e. inside .sis folder)
        /// </summary>
        /// <param name="signature">Signature of the SIS file</param>
        private static void VisitSisFile(Signature signature)
        {
            try
            {
                SisEntryInfo entryInfo;
                // The header is read inside the lock, so two visits to a new signature open the
                // SIS file only once.
                lock (refCountCache)
                {
                    if (!refCountCache.TryGetValue(signature, out entryInfo))
                    {
                        using (IFileStream sisFile = DirectFileSystem.OpenFile(new FileProperties
                                                                                    {
                                                                                        path = DedupFileSystem.GetSisPath(signature)
                                                                                    }, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            SisHeader sisHeader = GetHeader(sisFile);
                            entryInfo = new SisEntryInfo(sisHeader.DataLen, sisHeader.RefCount);
                            refCountCache[signature] = entryInfo;
                        }
                    }
                }

                // Each pointer adds its share. A SIS entry of 8,192 bytes with RefCount 4 adds
                // 2,048 per visit, so four pointers add 8,192 in total, while the uncompressed
                // total grows by 8,192 per pointer. A RefCount of 0 throws DivideByZeroException,
                // which the catch below reports.
                Interlocked.Add(ref totalCompressedSize, entryInfo.Size / entryInfo.RefCount);
                Interlocked.Add(ref totalCompressedSizeOnDisk, GetSizeOnDisk(entryInfo.Size) / entryInfo.RefCount);

                Interlocked.Add(ref totalUncompressedSize, entryInfo.Size);
                Interlocked.Add(ref totalUncompressedSizeOnDisk, GetSizeOnDisk(entryInfo.Size));
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }

                Console.WriteLine("\rERROR: Failed processing '{0}' - {1}", signature, e.Message);
            }

            PrintProcessedFiles();
        }

        /// <summary>
        /// Count (once) the size of a single independent SIS file (i.e. a CVD link file)
        /// </summary>
        /// <param name="scanEntry">Scan entry of a single CVD file</param>
        private static void VisitFile(ScanEntry scanEntry)
        {
            try
            {
                using (IFileStream fileStream = CVDFileSystem.OpenFileRead(new FileProperties
                                                                           {
                                                                                path = scanEntry.Path
                                                                           }))
                {
                    Interlocked.Increment(ref totalFileCount);
                    // Empty files count toward totalFileCount but add no size.
                    if (fileStream.Length != 0)
                    {
                        SisHeader sisHeader = GetHeader(fileStream);
                        // A pointer's data lives in a shared SIS file. Otherwise the header's
                        // DataLen is this file's own logical size.
                        if (sisHeader.IsPointer)
                        {
                            VisitSisFile(sisHeader.DataSig);
                        }
                        else
                        {
                            long dataLen = sisHeader.DataLen;
                            Interlocked.Add(ref totalUncompressedSize, dataLen);
                            Interlocked.Add(ref totalUncompressedSizeOnDisk, GetSizeOnDisk(dataLen));
                        }

                        // Other compressed files (both .sis and .red files will count per instance)
                        Interlocked.Add(ref totalCompressedSize, fileStream.Length);
                        // The file's own length is added in both branches, so a pointer
                        // contributes its header file plus its share of the SIS data.
                        Interlocked.Add(ref totalCompressedSizeOnDisk, GetSizeOnDisk(fileStream.Length));
                    }
                }
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }

                Console.WriteLine("\rERROR: Failed processing '{0}' - {1}", scanEntry, e.Message);
            }

            PrintProcessedFiles();
        }

        private static void PrintStorageSavingsReport(PvdId cvd)
        {
            StringBuilder reportWriter = new StringBuilder();

            reportWriter.Append("Storage usage statistics for [").Append(cvd).Append("]:").AppendLine();
            reportWriter.AppendFormat("  Total files: {0:N0}", totalFileCount).AppendLine();
            // Integer division by 1024 drops any remainder below 1 KB.
            reportWriter.AppendFormat("  Total uncompressed data (KB): {0:N0}", totalUncompressedSize / 1024).AppendLine();
            reportWriter.AppendFormat("  Total uncompressed data on disk (KB): {0:N0}", totalUncompressedSizeOnDisk / 1024).AppendLine();
            reportWriter.AppendFormat("  Total compressed data (KB): {0:N0}", totalCompressedSize / 1024).AppendLine();
            reportWriter.AppendFormat("  Total compressed data on disk (KB): {0:N0}", totalCompressedSizeOnDisk / 1024).AppendLine();
            reportWriter.AppendFormat("  Average file size (KB): {0:F2}", StatManager<CounterNames>.GetRatio(totalUncompressedSize, totalFileCount) / 1024d).AppendLine();
            reportWriter.AppendLine();

            // Savings is 100 minus compressed as a percentage of uncompressed. For example, 25,600
            // compressed over 102,400 uncompressed gives 25 and prints 75.00%.
            double result = StatManager<CounterNames>.GetRoundedPercentage(totalCompressedSize, totalUncompressedSize);
            reportWriter.AppendFormat("  Total savings: {0:F2}%", 100 - result).AppendLine();

            result = StatManager<CounterNames>.GetRoundedPercentage(totalCompressedSizeOnDisk, totalUncompressedSizeOnDisk);
            reportWriter.AppendFormat("  Total savings on disk: {0:F2}%", 100 - result).AppendLine();

            Console.WriteLine(reportWriter.ToString());
        }
    }
}
