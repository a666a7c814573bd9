using System.IO;
using System.Linq;
using System;
using System.Collections.Generic;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Tools.Reports;

namespace Ralsalia.Server.Tools.NewHomeServerCvdReport.Sis
{
    /// <summary>
    /// This sis is an in-memory sis.
    /// </summary>
    public class MemorySis : ISis
    {
        /// <summary>
        /// Bin maxima run from 1KB to 30GB in 1024-based units; files over 30GB are missing from
        /// the histogram.
        /// </summary>
        protected readonly Histogram sizeHistogram = new Histogram(new long[]{ 1 * 1024, 10 * 1024, 100 * 1024,   // 1KB, 10KB, 100KB
                                                                               1 * 1024 * 1024, 10 * 1024 * 1024, 50 * 1024 * 1024, //1MB, 10MB, 50MB
                                                                               100 * 1024 * 1024, 1 * 1024 * 1024 * 1024L, 5 * 1024 * 1024 * 1024L, 30 * 1024 * 1024 * 1024L });//100MB, 1GB, 5GB, 30GB
        private readonly ILookupTable<string> pathLookupTable = new DictionaryBasedLookupTable<string>();
        private readonly ILookupTable<string> extensionLookupTable = new DictionaryBasedLookupTable<string>();
        /// <summary>
        /// The DB itself
        /// </summary>
        private readonly Dictionary<Signature, ISisEntry> db = new Dictionary<Signature, ISisEntry>();
        /// <summary>
        /// A flag that defines if we count entries again or not
        /// </summary>
        protected bool isStatsObsolete = true;
        /// <summary>
        /// The statistics that were cached
        /// </summary>
        private SisStatistics stats = new SisStatistics();

        public MemorySis()
        {
            // The lookup tables are static on TinySisEntry, so creating a second MemorySis rebinds
            // every existing entry's path and extension ids to the new tables.
            TinySisEntry.RegisterPathLookupTable(this.pathLookupTable);
            TinySisEntry.RegisterExtensionLookupTable(this.extensionLookupTable);
        }

        public virtual SisStatistics GetStatistics()
        {
            if (this.isStatsObsolete)
            {
                this.stats = new SisStatistics();
                // Sums over all instances, for example one file of 10 bytes seen 3 times gives
                // TotalEntries 3 and TotalSize 30.
                this.stats.TotalEntries = this.db.Values.Sum(entry => entry.InstanceCount);
                // FileSize * InstanceCount is long arithmetic and can overflow only past long
                // range.
                this.stats.TotalSize = this.db.Values.Sum(entry => entry.FileSize * entry.InstanceCount);
                this.stats.TotalUniqueEntries = this.db.Count;
                this.stats.TotalUniqueSize = this.db.Values.Sum(entry => entry.FileSize);
                this.stats.SingleCvdFileCount =
                    this.db.Values.Where(entry => entry.CvdCount == 1).Count();
                this.stats.SingleCvdFileSize =
                    this.db.Values.Where(entry => entry.CvdCount == 1).Sum(entry => entry.FileSize);
                this.isStatsObsolete = false;
            }

            return this.stats;
        }

        /// <summary>
        /// This function adds a file entry to the SIS.
        /// The processing is CvD based, so signatures of file from different CvDs accumulate.
        /// </summary>
        /// <param name="cvdId">The cvd id that stores this file</param>
        /// <param name="file">The per-cvd file entry </param>
        public virtual void Add(int cvdId, FileEntry file)
        {
            // Any add invalidates the cached statistics, which are recomputed lazily on the next
            // GetStatistics.
            this.isStatsObsolete = true;
            if (this.db.ContainsKey(file.DataSignature))
            {
                // The stored FileSize comes from the first occurrence; later entries with the same
                // signature are assumed to have the same size.
                this.db[file.DataSignature].AddToList(cvdId, file);
            }
            else
            {
                // The histogram counts unique contents only; duplicates never reach it.
                this.sizeHistogram.Add(file.Size);
                ISisEntry entry = new TinySisEntry() { FileSize = file.Size };
                entry.AddToList(cvdId, file);
                this.db.Add(file.DataSignature, entry);
            }
        }

        /// <summary>
        /// Check if a signature exists in our SIS or not
        /// </summary>
        /// <param name="sign">The signature to search for</param>
        /// <returns></returns>
        public bool HasEntry(Signature sign)
        {
            return this.db.ContainsKey(sign);
        }

        /// <summary>
        /// Returns true if a signature exists in only one CvD or not
        /// (no results found, or more than one result found)
        /// </summary>
        /// <param name="sign">The signature to search for</param>
        /// <returns></returns>
        public bool IsOnOneCvd(Signature sign)
        {
            return this.db.ContainsKey(sign) && this.db[sign].CvdCount == 1;
        }

        /// <summary>
        /// Search for a signature in our Database
        /// </summary>
        /// <param name="signature">The signature of the file</param>
        /// <returns>if exists - the sis entry with the CvD list, otherwise, null</returns>
        public ISisEntry GetEntryBySignature(Signature signature)
        {
            if (!this.HasEntry(signature))
            {
                return null;
            }

            return this.db[signature];
        }

        /// <summary>
        /// Returns the total number of occurrences of this file
        /// </summary>
        /// <param name="sign">The data signature of the file to search for</param>
        /// <returns></returns>
        public int GetInstanceCount(Signature sign)
        {
            if (this.db.ContainsKey(sign))
            {
                return this.db[sign].InstanceCount;
            }

            return 0;
        }

        /// <summary>
        /// Get the Size histogram of the files in the database
        /// </summary>
        /// <returns></returns>
        public virtual Histogram GetSizeHistogram()
        {
            return this.sizeHistogram;
        }

        /// <summary>
        /// Create a long string that holds all of the information from Getstats and the Size histogram
        /// </summary>
        /// <returns>A string containing the SIS statistics</returns>
        public override string ToString()
        {
            SisStatistics stats = this.GetStatistics();
            string result = string.Format("TotalEntries:, {0}\nTotalSize:, {1}\n",
                stats.TotalEntries,
                stats.TotalSize);

            result += string.Format("TotalUniqueEntries:, {0}\nTotalUniqueSize:, {1}",
                stats.TotalUniqueEntries,
                stats.TotalUniqueSize);

            result += string.Format("\nSingleCvdFileCount (files belonging to single cvd - no data sharing):, {0}\nSingleCvdFileSize (files belonging to single cvd - no data sharing):, {1}",
                stats.SingleCvdFileCount, stats.SingleCvdFileSize);
            result += string.Format("\n\nSize Histogram:\n{0}\n",
                this.GetSizeHistogram());
            return result;
        }

        /// <summary>
        /// Dumps all of the database entries for future debugging
        /// First line contains the values that are written per line
        /// </summary>
        /// <param name="writer"></param>
        public void DumpEntries(TextWriter writer)
        {
            writer.WriteLine("DataSign, EntryCount, DataSize, cvd#, Entry1, Entry2, ...");
            foreach (var key in this.db.Keys)
            {
                var value = this.db[key];

                writer.Write("{0}, {1}, {2}, ",
                    key,
                    value.InstanceCount,
                    value.FileSize);

                // TinySisEntry.CvdList returns one id even when CvdCount is 2, so shared entries
                // print only the first cvd.
                if (value.CvdCount != 0)
                {
                    writer.Write("{0}, ", value.CvdCount);
                    foreach (var cvd in value.CvdList())
                    {
                        writer.Write("{0}, ", cvd);
                    }
                }

                writer.WriteLine();
            }
        }
    }

    /// <summary>
    /// This is a specialized version of the SIS
    /// This version stores the small files only as statistics and not with CVD info
    /// All other files are stored in the MemorySis.
    /// </summary>
    public class RalsaliaSis : MemorySis
    {
        /// <summary>
        /// This function adds a file entry to the SIS.
        /// Small files are only counted in the statistics.
        /// </summary>
        /// <param name="cvdId">The cvd id that stores this file</param>
        /// <param name="file">The per-cvd file entry </param>
        public override void Add(int cvdId, FileEntry file)
        {
            // Small files bypass the signature table, so each occurrence counts as unique and
            // single-cvd, even when the contents repeat.
            if (ReportUtils.IsSmallFile(file))
            {
                // The flag makes the base recompute its own totals; small-file totals live only in
                // myStats and are added on read.
                isStatsObsolete = true;
                myStats.TotalEntries += 1;
                myStats.TotalSize += file.Size;
                myStats.TotalUniqueEntries += 1;
                myStats.TotalUniqueSize += file.Size;
                myStats.SingleCvdFileCount += 1;
                myStats.SingleCvdFileSize += file.Size;
                sizeHistogram.Add(file.Size);
                return;
            }

            base.Add(cvdId, file);
        }

        public override SisStatistics GetStatistics()
        {
            // The base returns its cached instance, so the clone keeps the added small-file totals
            // out of that cache.
            SisStatistics res = base.GetStatistics().Clone();

            res.TotalEntries += myStats.TotalEntries;
            res.TotalSize += myStats.TotalSize;
            res.TotalUniqueEntries += myStats.TotalUniqueEntries;
            res.TotalUniqueSize += myStats.TotalUniqueSize;
            res.SingleCvdFileCount += myStats.SingleCvdFileCount;
            res.SingleCvdFileSize += myStats.SingleCvdFileSize;

            return res;
        }

        private readonly SisStatistics myStats = new SisStatistics();
    }

    /// <summary>
    /// Used to save specific file entries
    /// </summary>
    public class TinySisEntry : ISisEntry
    {
        /// <summary>
        /// Helper class to save integers
        /// Bit 31 (MSB) hold the means to identify if 1 or more occurances happened.
        /// </summary>
        private class ProxiedInt31
        {
            private const uint Mask = 1U << 31;
            private uint underlyingValue = 0;

            /// <summary>
            /// Get the current value of the ProxiedInt
            /// </summary>
            public int Value
            {
                get { return (int)this.underlyingValue & 0x7FFFFFFF; }
            }

            /// <summary>
            /// Add the given value to the Proxied Int
            /// if two or more values are being added, set the MSB bit
            /// If a value is being added twice, return false to signify this fact.
            /// </summary>
            /// <param name="value">The value to add</param>
            /// <returns>True if success, false if value already exists</returns>
            public bool Set(int value)
            {
                // A zero value leaves the slot looking empty, so an id of 0 is never recorded.
                if (this.underlyingValue == 0)
                {
                    this.underlyingValue = (uint)value;
                }
                else
                {
                    if ((this.underlyingValue & Mask) != 0)
                    {
                        //already has 2 files
                        return false;
                    }
                    // Compares only with the first stored id; once the flag is set, further ids
                    // are ignored.
                    if ((int)this.underlyingValue == value)
                    {
                        return false;
                    }
                    this.underlyingValue |= Mask;
                }

                return true;
            }

            public int Count
            {
                get
                {
                    // For example, with one id Count is 1, and with the flag set it is 2.
                    uint count = this.underlyingValue >> 31;
                    if ((this.underlyingValue & 0x7FFFFFFF) != 0)
                    {
                        count++;
                    }

                    return (int)count;
                }
            }
        }

        /// <summary>
        /// counts the number of instances this object stores
        /// </summary>
        public int InstanceCount { get; private set; }

        /// <summary>
        /// The size of the file
        /// </summary>
        public long FileSize { get; set; }
        
        /// <summary>
        /// Register a PathLookupTable for all TinySisEntries
        /// </summary>
        /// <param name="pathLookupTable">The look up table for all paths</param>
        public static void RegisterPathLookupTable(ILookupTable<string> pathLookupTable)
        {
            PathLookupTable = pathLookupTable;
        }

        /// <summary>
        /// Register an extensionLookupTable for all TinySisEntries
        /// </summary>
        /// <param name="extensionLookupTable">The look up table for all Extensions</param>
        public static void RegisterExtensionLookupTable(ILookupTable<string> extensionLookupTable)
        {
            ExtensionLookupTable = extensionLookupTable;
        }

        public static void RegisterPathDepth(int pathDepth)
        {
            PathDepth = pathDepth;
        }
        /// <summary>
        /// The lookup table for paths
        /// </summary>
        private static ILookupTable<string> PathLookupTable = null;
        /// <summary>
        /// The lookup table for extensions
        /// </summary>
        private static ILookupTable<string> ExtensionLookupTable = null;

        private static int PathDepth = 2;

        private readonly ProxiedInt31 cvdList;
        private readonly ProxiedInt31 pathList;
        private readonly ProxiedInt31 extList;

        /// <summary>
        /// Ctor
        /// </summary>
        public TinySisEntry()
        {
            this.InstanceCount = 0;
            this.FileSize = 0;
            this.cvdList = new ProxiedInt31();
            this.pathList = new ProxiedInt31();
            this.extList = new ProxiedInt31();
        }

        /// <summary>
        /// Add an occurrence of the file in the given cvd
        /// </summary>
        public void AddToList(int cvdId, FileEntry fe)
        {
            this.InstanceCount++;

            this.cvdList.Set(cvdId);
            // Only the last component of the depth-limited root path is stored as the path key.
            IList<string> list = ReportUtils.BuildDFSRootPath(fe.Path, PathDepth);
            // Both tables must be registered before any add, or this call dereferences null.
            this.pathList.Set(PathLookupTable.GetValue(list[list.Count - 1]));
            this.extList.Set(ExtensionLookupTable.GetValue(ReportUtils.GetExtension(fe.Path)));
        }

        /// <summary>
        /// This does not make any sense, but since I want to keep my code generic, I'm forced to write it.
        /// </summary>
        /// <returns>The list of CVDs</returns>
        public IEnumerable<int> CvdList()
        {
            if (this.InstanceCount != 0)
            {
                return new List<int> { this.cvdList.Value };
            }

            return null;
        }

        /// <summary>
        /// This does not make any sense, but since I want to keep my code generic, I'm forced to write it.
        /// </summary>
        /// <returns>The list of Paths as determined by pathDepth</returns>
        public IEnumerable<string> PathList()
        {
            if (this.InstanceCount != 0)
            {
                return new List<string>
                           {
                                PathLookupTable.GetKey(this.pathList.Value) + @"\*" +
                                ExtensionLookupTable.GetKey(this.extList.Value)
                           };
            }

            return null;
        }

        /// <summary>
        /// This returns the number of cvds holding this entry
        /// </summary>
        public int CvdCount
        {
            get
            {
                return this.cvdList.Count;
            }
        }

        /// <summary>
        /// This returns the number of paths holding this entry
        /// </summary>
        public int PathCount
        {
            get
            {
                // Taking the larger count means either a different folder or a different extension
                // marks the entry as appearing at more than one path.
                return Math.Max(this.pathList.Count, this.extList.Count);
            }
        }
    }

    public class SisStatistics
    {
        /// <summary>Number of file entries in the SIS.</summary>
        public long TotalEntries { get; set; }

        /// <summary> Size of file entries in the SIS (in bytes).</summary>
        public long TotalSize { get; set; }

        /// <summary> Number of unique file entries in the SIS.</summary>
        public long TotalUniqueEntries { get; set; }

        /// <summary> Size of unique file entries in the SIS (in bytes).</summary>
        public long TotalUniqueSize { get; set; }

        /// <summary> Number of files that belong to a single virtual desktop.</summary>
        public long SingleCvdFileCount { get; set; }

        /// <summary> Size of files in bytes that belong to a single virtual desktop.</summary>
        public long SingleCvdFileSize { get; set; }

        /// <summary>
        /// A field-by-field copy, so changing the copy leaves the source untouched.
        /// </summary>
        public SisStatistics Clone()
        {
            return new SisStatistics
            {
                TotalEntries = TotalEntries,
                TotalSize = TotalSize,
                TotalUniqueEntries = TotalUniqueEntries,
                TotalUniqueSize = TotalUniqueSize,
                SingleCvdFileCount = SingleCvdFileCount,
                SingleCvdFileSize = SingleCvdFileSize
            };
        }
    }
}
