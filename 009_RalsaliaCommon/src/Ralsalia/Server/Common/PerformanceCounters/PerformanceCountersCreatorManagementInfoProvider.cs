/*
 * Declares the management counter set for performance monitoring. Each member of the private
 * CounterList enum carries a PerfCounterAttribute giving a display name, help text, the
 * CounterNames value it corresponds to, and the counter type. The members serve only as reflection
 * targets and are never used as values. The provider hands out these enum fields through
 * GetCounterFields, together with the Management category and instance type, so adding a counter
 * means adding one attributed member here.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Ralsalia.Common;
using Ralsalia.Common.Stat;

namespace Ralsalia.Server.Common.PerformanceCounters
{
    /// <summary>
    /// Limited to fields, which is what enum members are, so it can sit on each CounterList member;
    /// since AllowMultiple is not set, each field carries at most one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class PerfCounterAttribute : Attribute
    {
        private readonly string name;
        private readonly string desc;
        private readonly CounterNames perfCounterName;
        private readonly System.Diagnostics.PerformanceCounterType perfCounterType;

        /// <summary>
        /// Stores the four values unchanged and checks none of them, so a null name or description
        /// passes through as is; only the getters below expose them.
        /// </summary>
        public PerfCounterAttribute(string name, string desc, CounterNames perfCounterName, System.Diagnostics.PerformanceCounterType perfCounterType)
        {
            this.name = name;
            this.desc = desc;
            this.perfCounterName = perfCounterName;
            this.perfCounterType = perfCounterType;
        }

        public string Name
        {
            get { return this.name; }
        }

        public string Desc
        {
            get { return this.desc; }
        }

        /// <summary>
        /// This value, not the enum member's own name, links the declared counter to a CounterNames
        /// member; e.g. DedupFileSystemRefCountChange maps to
        /// CounterNames.DedupFileSystemRefCountChanges.
        /// </summary>
        public CounterNames PerfCounterName
        {
            get { return this.perfCounterName; }
        }

        /// <summary>
        /// Decides how a sampled value is shown. RateOfCountsPerSecond32 shows the change in the
        /// raw count divided by the elapsed seconds, while NumberOfItems32 and NumberOfItems64 show
        /// the latest raw value.
        /// </summary>
        public System.Diagnostics.PerformanceCounterType PerfCounterType
        {
            get { return this.perfCounterType; }
        }
    }

    /// <summary>
    /// Holds no state, so every call on any instance returns the same declarations, category and
    /// instance type.
    /// </summary>
    class PerformanceCountersCreatorManagementInfoProvider : IPerformanceCounterCreatorInfoProvider
    {
        /// <summary>
        /// Member order and numeric values play no part in the code shown; reflection reaches only
        /// each field's name and attribute.
        /// </summary>
        private enum CounterList
        {
            /// <summary>
            /// A RateOfCountsPerSecond32 counter turns totals into a rate: if its raw count goes
            /// from 100 to 400 between samples three seconds apart, it shows 100 per second.
            /// </summary>
            [PerfCounterAttribute("New File Pointers/sec",
                "The number of new file pointers per sec",
                CounterNames.DedupFileSystemNewFilePointers,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32)]
            DedupFileSystemNewFilePointers,
            [PerfCounterAttribute("New SIS Files/sec",
                "The number of new SIS files per sec",
                CounterNames.DedupFileSystemNewSisFiles,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32)]
            DedupFileSystemNewSisFiles,
            [PerfCounterAttribute("Reference Count Updates/sec",
                "The number reference count changes for SIS entries per sec",
                CounterNames.DedupFileSystemRefCountChanges,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32)]
            DedupFileSystemRefCountChange,
            [PerfCounterAttribute("Virtual Pointers/sec",
                "Number of new references without real file pointer per sec",
                CounterNames.DedupFileSystemVirtualPointers,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32)]
            DedupFileSystemVirtualPointers,
            /// <summary>
            /// The enum member name differs from the CounterNames member here; the attribute
            /// argument is what links them.
            /// </summary>
            [PerfCounterAttribute("Server Dedup Metadata Cache Hits/sec",
                "Number of times metadata was cached on server during external dedup and placed in a single file open per sec",
                CounterNames.MetaDataCacheHits,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32)]
            MetadataMemoryCacheHits,
            [PerfCounterAttribute("Server Data/Metadata Creations In Single Open/sec",
                "Number of times metadata was available when data arrived during upload to server, and set in a single file open per sec",
                CounterNames.MetaDataSetOnDataCreate,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32)]
            SingleMetadataAndDataCreate,
            /// <summary>
            /// The help text leaves out a per-second phrase, but the counter type still makes the
            /// displayed value a rate of block lookups.
            /// </summary>
            [PerfCounterAttribute("Server Chunk Cache Reads/sec",
                "Number of block reads (lookups) in Server Chunk Cache",
                CounterNames.ChunkStoreCacheReads,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32)]
            ChunkCacheRead,
            [PerfCounterAttribute("Server Chunk Cache Writes/sec",
                "Number of block writes (chunk additions) to Server Chunk Cache",
                CounterNames.ChunkStoreCacheWrites,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32)]
            ChunkCacheWrite,
            /// <summary>
            /// Unlike the read and write rates above, hits and misses use NumberOfItems64, so they
            /// show the raw value as is rather than a per-second rate.
            /// </summary>
            [PerfCounterAttribute("Server Chunk Cache Hits",
                "Number of hits in Server Chunk Cache",
                CounterNames.ChuckStoreCacheHits,
                System.Diagnostics.PerformanceCounterType.NumberOfItems64)]
            ChuckStoreCacheHits,
            [PerfCounterAttribute("Server Chunk Cache Misses",
                "Number of misses in Server Chunk Cache",
                CounterNames.ChuckStoreCacheMisses,
                System.Diagnostics.PerformanceCounterType.NumberOfItems64)]
            ChuckStoreCacheMisses,
            /// <summary>
            /// Byte counts use 64-bit counters, which can hold sizes past Int32's limit of
            /// 2,147,483,647 bytes, such as a 3 GB cache footprint.
            /// </summary>
            [PerfCounterAttribute("Server Chunk Cache Memory Footprint",
                "Server chunk cache memory footprint in bytes",
                CounterNames.ChunkStoreCacheMemoryFootprint,
                System.Diagnostics.PerformanceCounterType.NumberOfItems64)]
            ChunkCacheMemoryFootprint,
            [PerfCounterAttribute("Transport Bytes Sent/sec",
                "Number of bytes sent by EvteTo Mirage Transport layer over the WAN",
                CounterNames.TransportCompressedBytesSent,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32)]
            TransportBytesSent,
            [PerfCounterAttribute("Transport Bytes Received/sec",
                "Number of bytes received by EvteTo Mirage Transport layer over the WAN",
                CounterNames.TransportCompressedBytesReceived,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32)]
            TransportBytesReceived,
            /// <summary>
            /// Queue size in bytes is a 64-bit item counter, while the backpressure item counts
            /// below are 32-bit.
            /// </summary>
            [PerfCounterAttribute("Backpressure Bytes In Queue",
                "Total size of the data (in bytes) that is queued in the server without being executed",
                CounterNames.BackpressureUsedMemory,
                System.Diagnostics.PerformanceCounterType.NumberOfItems64)]
            BackpressureUsedMemory,
            /// <summary>
            /// The display name, the CounterNames value and the enum member name each use different
            /// wording; only the CounterNames value ties the counter to its source.
            /// </summary>
            [PerfCounterAttribute("Active Centralize Endpoint Transactions",
                "The number of open Day Zero (without reference CVDs)",
                CounterNames.NumDayZeroUploads,
                System.Diagnostics.PerformanceCounterType.NumberOfItems32)]
            ActiveEndpointCentralizations,
            [PerfCounterAttribute("Concurrent BI Updates",
                "The number of concurrent Base Image (BI) update transactions",
                CounterNames.NumBiDownloads,
                System.Diagnostics.PerformanceCounterType.NumberOfItems32)]
            BiUpdates,
            [PerfCounterAttribute("Active Uploads",
                "The number of active upload transactions",
                CounterNames.NumActiveUploads,
                System.Diagnostics.PerformanceCounterType.NumberOfItems32)]
            ActiveUploads,
            [PerfCounterAttribute("Active Downloads",
                "The number of active download transactions",
                CounterNames.NumActiveDownloads,
                System.Diagnostics.PerformanceCounterType.NumberOfItems32)]
            ActiveDownloads,
            [PerfCounterAttribute("Backpressure Items In Queue",
                "The total number of queued items in backpressure queue",
                CounterNames.BackpressureEntriesInQueue,
                System.Diagnostics.PerformanceCounterType.NumberOfItems32)]
            BackpressureItemsInQueue,
            [PerfCounterAttribute("Backpressure Enqueue Items/sec",
                "Rate of incoming items in backpressure queue",
                CounterNames.BackpressureEnqueues,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32)]
            BackpressureEnqueuePerSec,
            [PerfCounterAttribute("Backpressure Dequeue Items/sec",
                "Rate of outgoing items in backpressure queue",
                CounterNames.BackpressureDequeues,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32)]
            BackpressureDequeuePerSec,
            [PerfCounterAttribute("Backpressure Heavy Items In Queue",
                "The total number of queued heavy items in backpressure queue",
                CounterNames.BackpressureHeavyEntriesInQueue,
                System.Diagnostics.PerformanceCounterType.NumberOfItems32)]
            BackpressureHeavyItemsInQueue,
            [PerfCounterAttribute("Backpressure Pending Enqueue Operations/sec",
                "Rate of pending enqueue operations in backpressure queue",
                CounterNames.BackpressurePendingEnqueueOps,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32)]
            BackpressurePendingEnqueueOps,
            /// <summary>
            /// NumberOfItems32 fits counts such as open connections that rise and fall; the value
            /// shown is whatever was last set, not a rate.
            /// </summary>
            [PerfCounterAttribute("Total Number Of Connections",
                "The total number of opened client connections",
                CounterNames.TotalNumberOfSockets,
                System.Diagnostics.PerformanceCounterType.NumberOfItems32)]
            NumberOfConnections,
            [PerfCounterAttribute("Current Number Of Busy Database Sessions",
                "The current number of busy database sessions",
                CounterNames.DatabaseBusySessions,
                System.Diagnostics.PerformanceCounterType.NumberOfItems32)]
            DatabaseBusySessions,
            [PerfCounterAttribute("Number Of Waits For A Database Session/sec",
                "The number of waits for a database session per second",
                CounterNames.DatabaseWaitsForSession,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32)]
            DatabaseWaitsForSession,
            [PerfCounterAttribute("Database Transactions/sec",
                "Rate of database transactions per second",
                CounterNames.DatabaseTransactions,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32)]
            DatabaseTransactions,
            /// <summary>
            /// Shown as a plain 64-bit item value, so the label carries no per-second suffix,
            /// unlike the SIS transaction rates that follow.
            /// </summary>
            [PerfCounterAttribute("Upload Related Data Bytes",
                "Total size of upload related data in bytes",
                CounterNames.FileConstructorMemorySize,
                System.Diagnostics.PerformanceCounterType.NumberOfItems64)]
            FileConstructorMemorySize,
            [PerfCounterAttribute("SIS Transactions Enqueue/sec",
                "Rate of added SIS transactions",
                CounterNames.SisTransactionEnqueues,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32)]
            SisTransactionEnqueuePerSec,
            [PerfCounterAttribute("SIS Transactions Dequeue/sec",
                "Rate of flushed (outgoing) SIS transactions",
                CounterNames.SisTransactionDequeues,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32)]
            SisTransactionDequeues,
            [PerfCounterAttribute("Flattening Queue Length",
                "Total number of layers that need to be flattened",
                CounterNames.FlatteningQueueLength,
                System.Diagnostics.PerformanceCounterType.NumberOfItems32)]
            FlatteningQueueLength,
            [PerfCounterAttribute("Flattening IOPS",
                "Rate of IO operations performed by Flattenning tasks",
                CounterNames.FlatteningIops,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32)]
            FlatteningIops,
            /// <summary>
            /// These native-resource counters are 64-bit item counts; GcRoots maps to
            /// CounterNames.OverlappedHeldRoots, not to a name matching the member.
            /// </summary>
            [PerfCounterAttribute("Native Objects",
                "Total number of native allocated objects",
                CounterNames.NativeObjects,
                System.Diagnostics.PerformanceCounterType.NumberOfItems64)]
            NativeObjects,
            [PerfCounterAttribute("Pinned Objects",
                "Number of pinned buffers",
                CounterNames.PinnedObjects,
                System.Diagnostics.PerformanceCounterType.NumberOfItems64)]
            PinnedObjects,
            [PerfCounterAttribute("Open Win32 handles",
                "Number of win32 handles open",
                CounterNames.Win32Handles,
                System.Diagnostics.PerformanceCounterType.NumberOfItems64)]
            Win32Handles,
            [PerfCounterAttribute("Open Win32 find file handles",
                "Number of win32 find file handles open",
                CounterNames.FindFileHandles,
                System.Diagnostics.PerformanceCounterType.NumberOfItems64)]
            FindFileHandles,
            [PerfCounterAttribute("Overlapped objects",
                "Number of overlapped objects allocated on native heap",
                CounterNames.OverlappedObjects,
                System.Diagnostics.PerformanceCounterType.NumberOfItems64)]
            OverlappedObjects,
            [PerfCounterAttribute("GC Roots",
                "Number of GC roots specially allocated",
                CounterNames.OverlappedHeldRoots,
                System.Diagnostics.PerformanceCounterType.NumberOfItems64)]
            GcRoots,
            /// <summary>
            /// C# allows the trailing comma after the last member, so a new attributed member can
            /// be appended without touching this line.
            /// </summary>
            [PerfCounterAttribute("File Portal Memory Cache Footprint",
                "File Portal memory cache footprint in bytes",
                CounterNames.FilePortalCacheSize,
                System.Diagnostics.PerformanceCounterType.NumberOfItems64)]
            FilePortalCacheSize,
        }

        #region IPerformanceCounterCreatorInfoProvider Members

        /// <summary>
        /// Type.GetFields with no binding flags returns all public fields of the enum: one static
        /// field per member above, plus the enum's public instance field value__, which carries no
        /// PerfCounterAttribute. No attribute filtering happens here.
        /// </summary>
        public IEnumerable<FieldInfo> GetCounterFields()
        {
            return typeof(CounterList).GetFields();
        }

        /// <summary>
        /// Returns the same Management value on every call, as InstanceType does; the attribute has
        /// no per-counter category, so all fields share this one.
        /// </summary>
        public PerformanceCountersCategoryType CategoryName()
        {
            return PerformanceCountersCategoryType.Management;
        }

        public PerformanceCountersInstanceType InstanceType()
        {
            return PerformanceCountersInstanceType.Management;
        }

        #endregion
    }
}
