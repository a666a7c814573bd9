/*
 * Disposable disk view with its number, partition count, sizes, boot and style codes, plus calls
 * to clear, initialize and partition the disk.
 */
using System;

namespace Ralsalia.Desktop.Tee
{
    public interface IWmiDisk : IDisposable
    {
        int Number { get; }
        int NumberOfPartitions { get; }
        Int64 Size { get; }
        Int64 AllocatedSize { get; }
        bool BootFromDisk { get; }
        Int32 PartitionStyle { get; }
        Int32 BusType { get; }

        void Clear();
        void Initialize();
        void CreateMbrPartition();
    }
}
