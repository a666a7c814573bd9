/*
 * Describes the server category of performance counters as data. Each member of a private enum
 * carries a PerfCounter attribute holding a name, a description, a CounterNames key and a
 * PerformanceCounterType. The creator reads these attributes through GetCounterFields, both to
 * build the category's creation data and to subscribe each counter, and uses CategoryName and
 * InstanceType to choose where they are registered. The creator reads only the attributes, not the
 * enum values, so adding a counter means adding an attributed member here with an existing
 * CounterNames key.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Ralsalia.Common;
using Ralsalia.Common.PerformanceCounters;
using Ralsalia.Common.Stat;

namespace Ralsalia.Server.Common.PerformanceCounters
{
    internal class PerformanceCountersCreatorServerInfoProvider : IPerformanceCounterCreatorInfoProvider
    {
        #region CounterList enum
        /// <summary>
        /// Holds 65 counters numbered 0 to 64 in declaration order, grouped by region. The numbers
        /// only keep members distinct; the creator never passes them on.
        /// </summary>
        private enum CounterList
        {
            #region Dedup counters

            /// <summary>
            /// A RateOfCountsPerSecond32 counter is shown as the growth of its raw value between
            /// two samples divided by the seconds between them. For example, a raw value going from
            /// 100 to 160 over 2 seconds shows 30 per second, so updaters only need to increment.
            /// </summary>
            [PerfCounter("New File Pointers/sec", "The number of new file pointers per sec",
                CounterNames.DedupFileSystemNewFilePointers, PerformanceCounterType.RateOfCountsPerSecond32)]
            DedupFileSystemNewFilePointers = 0,

            [PerfCounter("New SIS Files/sec", "The number of new SIS files per sec",
                CounterNames.DedupFileSystemNewSisFiles, PerformanceCounterType.RateOfCountsPerSecond32)]
            DedupFileSystemNewSisFiles = 1,

            [PerfCounter("Reference Count Updates/sec", "The number reference count changes for SIS entries per sec",
                CounterNames.DedupFileSystemRefCountChanges, PerformanceCounterType.RateOfCountsPerSecond32)]
            DedupFileSystemRefCountChange = 2,

            [PerfCounter("Virtual Pointers/sec", "Number of new references without real file pointer per sec",
                CounterNames.DedupFileSystemVirtualPointers, PerformanceCounterType.RateOfCountsPerSecond32)]
            DedupFileSystemVirtualPointers = 3,

            /// <summary>
            /// The key here is MetaDataCacheHits, separate from the MetaDataInMemoryCacheSize key
            /// that the read-only meta-data cache passes to its LRU cache.
            /// </summary>
            [PerfCounter("Server Dedup Metadata Cache Hits/sec",
                "Number of times metadata was cached on server during external dedup and placed in a single file open per sec",
                CounterNames.MetaDataCacheHits, PerformanceCounterType.RateOfCountsPerSecond32)]
            MetadataMemoryCacheHits = 4,

            [PerfCounter("Server Data/Metadata Creations In Single Open/sec",
                "Number of times metadata was available when data arrived during upload to server, and set in a single file open per sec",
                CounterNames.MetaDataSetOnDataCreate, PerformanceCounterType.RateOfCountsPerSecond32)]
            SingleMetadataAndDataCreate = 5,

            /// <summary>
            /// Reads and writes are separate rate counters; comparing them shows how often the
            /// chunk cache is filled relative to how often it is consulted.
            /// </summary>
            [PerfCounter("Server Chunk Cache Reads/sec",
                "Number of block reads (lookups) in Server Chunk Cache",
                CounterNames.ChunkStoreCacheReads, PerformanceCounterType.RateOfCountsPerSecond32)]
            ChunkCacheRead = 6,

            [PerfCounter("Server Chunk Cache Writes/sec",
                "Number of block writes (chunk additions) to Server Chunk Cache",
                CounterNames.ChunkStoreCacheWrites, PerformanceCounterType.RateOfCountsPerSecond32)]
            ChunkCacheWrite = 7,

            /// <summary>
            /// Hits and misses are NumberOfItems64 counters, shown as their current raw value
            /// rather than per second. A hit ratio is hits over hits plus misses, so 300 hits and
            /// 100 misses give 75 percent.
            /// </summary>
            [PerfCounter("Server Chunk Cache Hits",
                "Number of hits in Server Chunk Cache",
                CounterNames.ChuckStoreCacheHits, PerformanceCounterType.NumberOfItems64)]
            ChuckStoreCacheHits = 8,

            /// <summary>
            /// Being 64-bit, this total can hold values beyond the signed 32-bit limit of
            /// 2,147,483,647.
            /// </summary>
            [PerfCounter("Server Chunk Cache Misses",
                "Number of misses in Server Chunk Cache",
                CounterNames.ChuckStoreCacheMisses, PerformanceCounterType.NumberOfItems64)]
            ChuckStoreCacheMisses = 9,

            /// <summary>
            /// A byte count held in 64 bits, so footprints above the 2 GB ceiling of a signed
            /// 32-bit value can still be reported.
            /// </summary>
            [PerfCounter("Server Chunk Cache Memory Footprint",
                "Server chunk cache memory footprint in bytes",
                CounterNames.ChunkStoreCacheMemoryFootprint, PerformanceCounterType.NumberOfItems64)]
            ChunkCacheMemoryFootprint = 10,

            #endregion Dedup counters

            #region Transport counters

            /// <summary>
            /// The displayed rate comes from whatever code increments the
            /// TransportCompressedBytesSent key, so the bytes counted are the ones that code adds.
            /// </summary>
            [PerfCounter("Transport Bytes Sent/sec",
                "Number of bytes sent by EvteTo Mirage Transport layer over the WAN", 
                CounterNames.TransportCompressedBytesSent, PerformanceCounterType.RateOfCountsPerSecond32)]
            TransportBytesSent = 11,

            [PerfCounter("Transport Bytes Received/sec",
                "Number of bytes received by EvteTo Mirage Transport layer over the WAN",
                CounterNames.TransportCompressedBytesReceived, PerformanceCounterType.RateOfCountsPerSecond32)]
            TransportBytesReceived = 12,

            #endregion Transport counters

            /// <summary>
            /// Sits between the transport and server-info regions with value 13, which keeps the
            /// numbering continuous. Unlike the rate counters, it shows the current queued total in
            /// bytes.
            /// </summary>
            [PerfCounter("Backpressure Bytes In Queue",
                "Total size of the data (in bytes) that is queued in the server without being executed",
                CounterNames.BackpressureUsedMemory, PerformanceCounterType.NumberOfItems64)]
            BackpressureUsedMemory = 13,

            #region Server info counters

            /// <summary>
            /// The key NumDayZeroUploads, not the displayed text, links this counter to the code
            /// that updates it. A NumberOfItems32 value is shown as is, so it can fall as well as
            /// rise.
            /// </summary>
            [PerfCounter("Active Centralize Endpoint Transactions",
                "The number of open Day Zero (without reference CVDs)",
                CounterNames.NumDayZeroUploads, PerformanceCounterType.NumberOfItems32)]
            ActiveEndpointCentralizations = 14,

            /// <summary>
            /// Shown as the raw 32-bit value at sampling time, so it reads as a level rather than a
            /// rate.
            /// </summary>
            [PerfCounter("Concurrent BI Updates",
                "The number of concurrent Base Image (BI) update transactions",
                CounterNames.NumBiDownloads, PerformanceCounterType.NumberOfItems32)]
            BiUpdates = 15,

            [PerfCounter("Active Uploads",
                "The number of active upload transactions",
                CounterNames.NumActiveUploads, PerformanceCounterType.NumberOfItems32)]
            ActiveUploads = 16,

            [PerfCounter("Active Downloads",
                "The number of active download transactions",
                CounterNames.NumActiveDownloads, PerformanceCounterType.NumberOfItems32)]
            ActiveDownloads = 17,
            #endregion Server info counters

            #region Backpressure counters

            /// <summary>
            /// A level counter giving the number of entries in the backpressure queue at sampling
            /// time, next to the byte total under BackpressureUsedMemory.
            /// </summary>
            [PerfCounter("Backpressure Items In Queue",
                "The total number of queued items in backpressure queue",
                CounterNames.BackpressureEntriesInQueue, PerformanceCounterType.NumberOfItems32)]
            BackpressureItemsInQueue = 18,

            /// <summary>
            /// Read the enqueue and dequeue rates together. If the queue changes only through these
            /// paths, 50 enqueues and 40 dequeues per second mean the items-in-queue level grows by
            /// about 10 each second.
            /// </summary>
            [PerfCounter("Backpressure Enqueue Items/sec",
                "Rate of incoming items in backpressure queue",
                CounterNames.BackpressureEnqueues, PerformanceCounterType.RateOfCountsPerSecond32)]
            BackpressureEnqueuePerSec = 19,

            [PerfCounter("Backpressure Dequeue Items/sec",
                "Rate of outgoing items in backpressure queue",
                CounterNames.BackpressureDequeues, PerformanceCounterType.RateOfCountsPerSecond32)]
            BackpressureDequeuePerSec = 20,

            /// <summary>
            /// Tracked under its own key, BackpressureHeavyEntriesInQueue, so heavy items can be
            /// watched apart from the overall item level.
            /// </summary>
            [PerfCounter("Backpressure Heavy Items In Queue",
                "The total number of queued heavy items in backpressure queue",
                CounterNames.BackpressureHeavyEntriesInQueue, PerformanceCounterType.NumberOfItems32)]
            BackpressureHeavyItemsInQueue = 21,

            [PerfCounter("Backpressure Pending Enqueue Operations/sec",
                "Rate of pending enqueue operations in backpressure queue",
                CounterNames.BackpressurePendingEnqueueOps, PerformanceCounterType.RateOfCountsPerSecond32)]
            BackpressurePendingEnqueueOps = 22,

            #endregion Backpressure counters

            #region Database counters
            /// <summary>
            /// Although grouped in the database region, this counter reads the TotalNumberOfSockets
            /// key.
            /// </summary>
            [PerfCounter("Total Number Of Connections",
                "The total number of opened client connections",
                CounterNames.TotalNumberOfSockets, PerformanceCounterType.NumberOfItems32)]
            NumberOfConnections = 23,
            
            [PerfCounter("Current Number Of Busy Database Sessions",
                "The current number of busy database sessions",
                CounterNames.DatabaseBusySessions, PerformanceCounterType.NumberOfItems32)]
            DatabaseBusySessions = 24,
            
            /// <summary>
            /// Counts waits per second, while the counter above is a level, so the two use
            /// different counter types even though both concern sessions.
            /// </summary>
            [PerfCounter("Number Of Waits For A Database Session/sec",
                "The number of waits for a database session per second",
                CounterNames.DatabaseWaitsForSession, PerformanceCounterType.RateOfCountsPerSecond32)]
            DatabaseWaitsForSession = 25,

            [PerfCounter("Database Transactions/sec",
                "Rate of database transactions per second",
                CounterNames.DatabaseTransactions, PerformanceCounterType.RateOfCountsPerSecond32)]
            DatabaseTransactions = 26,
            #endregion

            #region Memory counters
            /// <summary>
            /// The only member of the memory region: a 64-bit byte total read from
            /// FileConstructorMemorySize.
            /// </summary>
            [PerfCounter("Upload Related Data Bytes",
                "Total size of upload related data in bytes",
                CounterNames.FileConstructorMemorySize, PerformanceCounterType.NumberOfItems64)]
            FileConstructorMemorySize = 27,
            #endregion

            #region Sis Transaction Manager counters

            /// <summary>
            /// The enqueue and dequeue rates of SIS transactions are kept as a pair, like the
            /// backpressure queue counters.
            /// </summary>
            [PerfCounter("SIS Transactions Enqueue/sec",
                "Rate of added SIS transactions",
                CounterNames.SisTransactionEnqueues, PerformanceCounterType.RateOfCountsPerSecond32)]
            SisTransactionEnqueuePerSec = 28,

            [PerfCounter("SIS Transactions Dequeue/sec",
                "Rate of flushed (outgoing) SIS transactions",
                CounterNames.SisTransactionDequeues, PerformanceCounterType.RateOfCountsPerSecond32)]
            SisTransactionDequeues = 29,

            #endregion

            #region Win32 counters

            /// <summary>
            /// The Win32 region, values 30 to 39, mixes a 32-bit queue length and a rate with
            /// 64-bit level counters for native resources.
            /// </summary>
            [PerfCounter("Flattening Queue Length",
                "Total number of layers that need to be flattened",
                CounterNames.FlatteningQueueLength, PerformanceCounterType.NumberOfItems32)]
            FlatteningQueueLength = 30,

            [PerfCounter("Flattening IOPS",
                "Rate of IO operations performed by Flattenning tasks",
                CounterNames.FlatteningIops, PerformanceCounterType.RateOfCountsPerSecond32)]
            FlatteningIops = 31,

            /// <summary>
            /// Native objects, pinned buffers, handles, overlapped objects and GC roots use 64-bit
            /// levels, shown as the current raw count.
            /// </summary>
            [PerfCounter("Native Objects",
                "Total number of native allocated objects",
                CounterNames.NativeObjects, PerformanceCounterType.NumberOfItems64)]
            NativeObjects = 32,

            [PerfCounter("Pinned Objects",
                "Number of pinned buffers",
                CounterNames.PinnedObjects, PerformanceCounterType.NumberOfItems64)]
            PinnedObjects = 33,

            [PerfCounter("Open Win32 handles",
                "Number of win32 handles open",
                CounterNames.Win32Handles, PerformanceCounterType.NumberOfItems64)]
            Win32Handles = 34,

            [PerfCounter("Open Win32 find file handles",
                "Number of win32 find file handles open",
                CounterNames.FindFileHandles, PerformanceCounterType.NumberOfItems64)]
            FindFileHandles = 35,

            [PerfCounter("Overlapped objects",
                "Number of overlapped objects allocated on native heap",
                CounterNames.OverlappedObjects, PerformanceCounterType.NumberOfItems64)]
            OverlappedObjects = 36,

            /// <summary>
            /// The displayed text says GC roots, but the value shown comes from the
            /// OverlappedHeldRoots key.
            /// </summary>
            [PerfCounter("GC Roots",
                "Number of GC roots specially allocated",
                CounterNames.OverlappedHeldRoots, PerformanceCounterType.NumberOfItems64)]
            GcRoots = 37,

            /// <summary>
            /// Used bytes and allocation count come from separate keys, so bytes per allocation can
            /// be derived: 1,048,576 bytes over 256 allocations is 4,096 bytes each.
            /// </summary>
            [PerfCounter("Memory counter used bytes",
                "The number of bytes allocated by the memory counter",
                CounterNames.MemoryCounterUsedBytes, PerformanceCounterType.NumberOfItems64)]
            MemoryCounterUsedBytes = 38,

            [PerfCounter("Memory counter number of allocations",
                "The number of allocations currently alive in the memory counter",
                CounterNames.MemoryCounterAllocationCount, PerformanceCounterType.NumberOfItems64)]
            MemoryCounterAllocationCount = 39,

            #endregion

            #region Execution Engine counters

            /// <summary>
            /// The execution engine counters, values 40 to 63, cover close, data and open tasks,
            /// each split into heavy and non-heavy. Duration counters are RateOfCountsPerSecond64,
            /// so the shown value is the growth of accumulated milliseconds per second: a raw total
            /// rising from 2,000 to 3,500 over 3 seconds shows 500.
            /// </summary>
            [PerfCounter("Average duration of heavy close tasks msec/sec",
                "Average duration of heavy close tasks msec/sec",
                CounterNames.ExecutionTaskCloseHeavyDuration, PerformanceCounterType.RateOfCountsPerSecond64)]
            ExecutionTaskCloseHeavyDuration = 40,

            [PerfCounter("Average duration of non-heavy close tasks msec/sec",
                "Average duration of non-heavy close tasks msec/sec",
                CounterNames.ExecutionTaskCloseNonHeavyDuration, PerformanceCounterType.RateOfCountsPerSecond64)]
            ExecutionTaskCloseNonHeavyDuration = 41,

            [PerfCounter("Average duration of heavy data tasks msec/sec",
                "Average duration of heavy data tasks msec/sec",
                CounterNames.ExecutionTaskDataHeavyDuration, PerformanceCounterType.RateOfCountsPerSecond64)]
            ExecutionTaskDataHeavyDuration = 42,

            [PerfCounter("Average duration of non-heavy data tasks msec/sec",
                "Average duration of non-heavy data tasks msec/sec",
                CounterNames.ExecutionTaskDataNonHeavyDuration, PerformanceCounterType.RateOfCountsPerSecond64)]
            ExecutionTaskDataNonHeavyDuration = 43,

            [PerfCounter("Average duration of heavy open tasks msec/sec",
                "Average duration of heavy open tasks msec/sec",
                CounterNames.ExecutionTaskOpenHeavyDuration, PerformanceCounterType.RateOfCountsPerSecond64)]
            ExecutionTaskOpenHeavyDuration = 44,

            [PerfCounter("Average duration of non-heavy open tasks msec/sec",
                "Average duration of non-heavy open tasks msec/sec",
                CounterNames.ExecutionTaskOpenNonHeavyDuration, PerformanceCounterType.RateOfCountsPerSecond64)]
            ExecutionTaskOpenNonHeavyDuration = 45,

            /// <summary>
            /// Time in queue follows the same rate pattern as duration, over the same six task
            /// kinds, with values 46 to 51.
            /// </summary>
            [PerfCounter("Average time in queue of heavy close tasks msec/sec",
                "Average time in queue of heavy close tasks msec/sec",
                CounterNames.ExecutionTaskCloseHeavyTimeInQueue, PerformanceCounterType.RateOfCountsPerSecond64)]
            ExecutionTaskCloseHeavyTimeInQueue = 46,

            [PerfCounter("Average time in queue of non-heavy close tasks msec/sec",
                "Average time in queue of non-heavy close tasks msec/sec",
                CounterNames.ExecutionTaskCloseNonHeavyTimeInQueue, PerformanceCounterType.RateOfCountsPerSecond64)]
            ExecutionTaskCloseNonHeavyTimeInQueue = 47,

            [PerfCounter("Average time in queue of heavy data tasks msec/sec",
                "Average time in queue of heavy data tasks msec/sec",
                CounterNames.ExecutionTaskDataHeavyTimeInQueue, PerformanceCounterType.RateOfCountsPerSecond64)]
            ExecutionTaskDataHeavyTimeInQueue = 48,

            [PerfCounter("Average time in queue of non-heavy data tasks msec/sec",
                "Average time in queue of non-heavy data tasks msec/sec",
                CounterNames.ExecutionTaskDataNonHeavyTimeInQueue, PerformanceCounterType.RateOfCountsPerSecond64)]
            ExecutionTaskDataNonHeavyTimeInQueue = 49,

            [PerfCounter("Average time in queue of heavy open tasks msec/sec",
                "Average time in queue of heavy open tasks msec/sec",
                CounterNames.ExecutionTaskOpenHeavyTimeInQueue, PerformanceCounterType.RateOfCountsPerSecond64)]
            ExecutionTaskOpenHeavyTimeInQueue = 50,

            [PerfCounter("Average time in queue of non-heavy open tasks msec/sec",
                "Average time in queue of non-heavy open tasks msec/sec",
                CounterNames.ExecutionTaskOpenNonHeavyTimeInQueue, PerformanceCounterType.RateOfCountsPerSecond64)]
            ExecutionTaskOpenNonHeavyTimeInQueue = 51,

            /// <summary>
            /// The queue and running counts, values 52 to 63, are 32-bit levels shown as the
            /// current number of tasks.
            /// </summary>
            [PerfCounter("Number of heavy close tasks in queue",
                "Number of heavy close tasks in queue",
                CounterNames.ExecutionTaskCloseHeavyInQueue, PerformanceCounterType.NumberOfItems32)]
            ExecutionTaskCloseHeavyInQueue = 52,

            [PerfCounter("Number of non-heavy close tasks in queue",
                "Number of non-heavy close tasks in queue",
                CounterNames.ExecutionTaskCloseNonHeavyInQueue, PerformanceCounterType.NumberOfItems32)]
            ExecutionTaskCloseNonHeavyInQueue = 53,

            [PerfCounter("Number of heavy data tasks in queue",
                "Number of heavy data tasks in queue",
                CounterNames.ExecutionTaskDataHeavyInQueue, PerformanceCounterType.NumberOfItems32)]
            ExecutionTaskDataHeavyInQueue = 54,

            [PerfCounter("Number of non-heavy data tasks in queue",
                "Number of non-heavy data tasks in queue",
                CounterNames.ExecutionTaskDataNonHeavyInQueue, PerformanceCounterType.NumberOfItems32)]
            ExecutionTaskDataNonHeavyInQueue = 55,

            [PerfCounter("Number of heavy open tasks in queue",
                "Number of heavy open tasks in queue",
                CounterNames.ExecutionTaskOpenHeavyInQueue, PerformanceCounterType.NumberOfItems32)]
            ExecutionTaskOpenHeavyInQueue = 56,

            [PerfCounter("Number of non-heavy open tasks in queue",
                "Number of non-heavy open tasks in queue",
                CounterNames.ExecutionTaskOpenNonHeavyInQueue, PerformanceCounterType.NumberOfItems32)]
            ExecutionTaskOpenNonHeavyInQueue = 57,

            /// <summary>
            /// Running counts mirror the in-queue counts above for the same six task kinds.
            /// </summary>
            [PerfCounter("Number of heavy close tasks running",
                "Number of heavy close tasks running",
                CounterNames.ExecutionTaskCloseHeavyRunning, PerformanceCounterType.NumberOfItems32)]
            ExecutionTaskCloseHeavyRunning = 58,

            [PerfCounter("Number of non-heavy close tasks running",
                "Number of non-heavy close tasks running",
                CounterNames.ExecutionTaskCloseNonHeavyRunning, PerformanceCounterType.NumberOfItems32)]
            ExecutionTaskCloseNonHeavyRunning = 59,

            [PerfCounter("Number of heavy data tasks running",
                "Number of heavy data tasks running",
                CounterNames.ExecutionTaskDataHeavyRunning, PerformanceCounterType.NumberOfItems32)]
            ExecutionTaskDataHeavyRunning = 60,

            [PerfCounter("Number of non-heavy data tasks running",
                "Number of non-heavy data tasks running",
                CounterNames.ExecutionTaskDataNonHeavyRunning, PerformanceCounterType.NumberOfItems32)]
            ExecutionTaskDataNonHeavyRunning = 61,

            [PerfCounter("Number of heavy open tasks running",
                "Number of heavy open tasks running",
                CounterNames.ExecutionTaskOpenHeavyRunning, PerformanceCounterType.NumberOfItems32)]
            ExecutionTaskOpenHeavyRunning = 62,

            [PerfCounter("Number of non-heavy open tasks running",
                "Number of non-heavy open tasks running",
                CounterNames.ExecutionTaskOpenNonHeavyRunning, PerformanceCounterType.NumberOfItems32)]
            ExecutionTaskOpenNonHeavyRunning = 63,

            #endregion

            /// <summary>
            /// Declared outside any region as the last member. A new counter would follow it as 65,
            /// and the trailing comma lets it be appended without editing this line.
            /// </summary>
            [PerfCounter("Number of exist fall throughs to storage",
                "Number of exist fall throughs to storage",
                CounterNames.NumberOfFallThroughsOnExist, PerformanceCounterType.NumberOfItems64)]
            NumberOfFallThroughsOnExist = 64,
        }

        #endregion

        /// <summary>
        /// Returns the enum's public fields. Reflection also includes the enum's underlying value
        /// field, which has no PerfCounter attribute and is skipped by the creator's
        /// single-attribute check.
        /// </summary>
        public IEnumerable<FieldInfo> GetCounterFields()
        {
            return typeof (CounterList).GetFields();
        }

        /// <summary>
        /// The creator also passes this value to its public GetCounterCreationData overload when
        /// recreating the category, which leads back to the cached server provider.
        /// </summary>
        public PerformanceCountersCategoryType CategoryName()
        {
            return PerformanceCountersCategoryType.Server;
        }

        /// <summary>
        /// The instance type is passed, along with the category, with every subscription made from
        /// this provider.
        /// </summary>
        public PerformanceCountersInstanceType InstanceType()
        {
            return PerformanceCountersInstanceType.Server;
        }
    }
}
