/*
 * Wraps one WMI disk object. The constructor takes a snapshot of its properties by parsing each
 * one's string form, and the methods run WMI Clear, Initialize and CreatePartition calls on it.
 * For those calls a return of 0 means success. Clear and Initialize also accept their "already
 * cleared" and "already initialized" codes, so repeating them doesn't fail. Any other code throws.
 * Equality and hashing use the snapshot values, and Dispose releases the wrapped object.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class WmiDisk : IWmiDisk, IDisposable
    {
        #region private constants

        /// <summary>
        /// Whether to clear the data on disk
        /// </summary>
        private const bool RemoveData = true;

        /// <summary>
        /// Whether to clear or preserve OEM partitions - we always wipe everything
        /// </summary>
        private const bool RemoveOem = true;

        /// <summary>
        /// Whether to wipe the data on disk - we never want to do that
        /// </summary>
        private const bool DontWipeData = false;

        /// <summary>
        /// Passed as the MbrType argument to CreatePartition.
        /// </summary>
        const uint MbrNtfsPartitionType = 7;

        /// <summary>
        /// Whether to use the maximum size when creating a partition - we always want partitions to be as max size
        /// </summary>
        private const bool UseMaxSize = true;

        /// <summary>
        /// whether to set the partition as active on disk - we always want the partition to be active on disk
        /// </summary>
        private const bool SetPartitionAsActive = true;

        /// <summary>
        /// The most common type of disk layout, the MBR
        /// Other possible values that we do not support - Unknown (0), GPT(2) and RAW (3)
        /// </summary>
        const uint MbrDiskLayout = 1;

        /// <summary>
        /// Possible error code when disk was already cleared
        /// </summary>
        private const uint StorageWmiError_DiskAlreadyCleared = 0xA028;

        /// <summary>
        /// Possible error code when disk was already initialized
        /// </summary>
        private const uint StorageWmiError_DiskAlreadyInitialized = 0xA029;

        /// <summary>
        /// The method names used by WMI
        /// </summary>
        private const string ClearMethod = "Clear";

        private const string InitializeMethod = "Initialize";

        private const string CreatePartitionMethod = "CreatePartition";

        /// <summary>
        /// The property labels used by WMI
        /// </summary>
        private const string NumberOfPartitionsProperty = "NumberOfPartitions";
        private const string PartitionStyleProperty = "PartitionStyle";
        private const string AllocatedSizeProperty = "AllocatedSize";
        private const string BootFromDiskProperty = "BootFromDisk";
        private const string NumberProperty = "Number";

        private const string BusTypeProperty = "BusType";

        private static readonly ILogger logger = LogFactory.GetLogger(typeof (WmiDisk));

        #endregion

        #region IWmiDisk

        /// <summary>
        /// Snapshot values read once in the constructor; they are not refreshed after Clear,
        /// Initialize or CreateMbrPartition change the disk.
        /// </summary>
        public int Number { get; private set; }
        public int NumberOfPartitions { get; private set; }
        public long Size { get; private set; }
        public long AllocatedSize { get; private set; }
        public bool BootFromDisk { get; private set; }
        public int PartitionStyle { get; private set; }
        public int BusType { get; private set; }

        /// <summary>
        /// Owned by this instance and released by Dispose; assigned last in the constructor, so a
        /// failed parse leaves it unset.
        /// </summary>
        private IManagementObject inner;

        /// <summary>
        /// Each value goes through ToString and a Parse call, so a null property throws
        /// NullReferenceException and unexpected text throws FormatException, and construction
        /// fails either way. Size is read with a literal name rather than a constant.
        /// </summary>
        public WmiDisk(IManagementObject disk)
        {
            BootFromDisk = Boolean.Parse(disk.GetPropertyValue(BootFromDiskProperty).ToString());
            AllocatedSize = Int64.Parse(disk.GetPropertyValue(AllocatedSizeProperty).ToString());
            Size = Int64.Parse(disk.GetPropertyValue("Size").ToString());
            Number = Int32.Parse(disk.GetPropertyValue(NumberProperty).ToString());
            NumberOfPartitions = Int32.Parse(disk.GetPropertyValue(NumberOfPartitionsProperty).ToString());
            PartitionStyle = Int32.Parse(disk.GetPropertyValue(PartitionStyleProperty).ToString());
            BusType = Int32.Parse(disk.GetPropertyValue(BusTypeProperty).ToString());
            inner = disk;
        }

        public void Clear()
        {
            logger.DebugFormat("Clearing disk {0}", Number);
            // Passed positionally, so order matters: true, true, false means remove data, remove
            // OEM partitions, don't wipe.
            object[] parameters = { RemoveData, RemoveOem, DontWipeData };
            uint ret = InvokeMethod(ClearMethod, parameters);
            logger.TraceFormat("Clear finished with return value: {0}", ret);
            if (ret == 0)
            {
                return;
            }
            // The "already cleared" code is treated as success, so Clear can be called on an empty
            // disk without throwing.
            if (ret == StorageWmiError_DiskAlreadyCleared)
            {
                logger.DebugFormat("Disk {0} was already cleared", Number);
                return;
            }
            logger.WarnFormat("Failed to clear disk {0}, error: {1}", Number, ret);
            throw new Exception(String.Format("Could not clear disk, Error: {0}", ret));
        }

        public void Initialize()
        {
            logger.DebugFormat("Initializing disk {0}", Number);
            // One positional argument: the MBR layout value.
            object[] parameters = { MbrDiskLayout };
            uint ret = InvokeMethod(InitializeMethod, parameters);
            logger.TraceFormat("Initialize finished with return value: {0}", ret);
            if (ret == 0)
            {
                return;
            }
            // The "already initialized" code is treated as success, for the same reason as in
            // Clear.
            if (ret == StorageWmiError_DiskAlreadyInitialized)
            {
                logger.DebugFormat("Disk {0} was already initialized", Number);
                return;
            }
            logger.WarnFormat("Failed to initialize disk {0}, error: {1}", Number, ret);
            throw new Exception(String.Format("Could not initialize disk, Error: {0}", ret));
        }

        /// <summary>
        /// Unboxing to uint needs the WMI result to be a boxed uint; any other boxed type throws
        /// InvalidCastException.
        /// </summary>
        private uint InvokeMethod(string methodName, object[] invokeParams)
        {
            return (uint) inner.InvokeMethod(methodName, invokeParams);
        }

        public void CreateMbrPartition()
        {
            logger.DebugFormat("Creating MBR partition in disk {0}", Number);
            // The using block disposes the parameter object both on success and when the failure
            // exception is thrown.
            using (var createPartitionInParams = inner.GetMethodParameters(CreatePartitionMethod))
            {
                createPartitionInParams.SetPropertyValue("UseMaximumSize", UseMaxSize);
                // Every partition created here requests the same fixed drive letter.
                createPartitionInParams.SetPropertyValue("DriveLetter", 'c');
                createPartitionInParams.SetPropertyValue("MbrType", MbrNtfsPartitionType);
                createPartitionInParams.SetPropertyValue("IsActive", SetPartitionAsActive);
                uint ret = Invoke(createPartitionInParams);
                logger.TraceFormat("CreateMbrPartition finished with return value: {0}", ret);
                if (ret == 0)
                {
                    return;
                }
                logger.WarnFormat("Failed to create mbr partition in disk {0}, error: {1}", Number, ret);
                throw new Exception(String.Format("Could not format disk, Error: {0}", ret));
            }
        }

        /// <summary>
        /// Always invokes CreatePartition and keeps only the return code; the output object is
        /// disposed right away.
        /// </summary>
        private uint Invoke(IWMIObject createPartitionInParams)
        {
            IWMIObject createPartitionOutParams;
            uint ret = (uint)inner.InvokeMethod(CreatePartitionMethod, createPartitionInParams, out createPartitionOutParams);
            createPartitionOutParams.Dispose();
            return ret;
        }

        /// <summary>
        /// Matches any IWmiDisk on six snapshot properties; BusType is left out, so disks that
        /// differ only in bus type compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var other = obj as IWmiDisk;
            if (other == null)
            {
                return false;
            }

            return Number == other.Number
                   && NumberOfPartitions == other.NumberOfPartitions
                   && Size == other.Size
                   && AllocatedSize == other.AllocatedSize
                   && BootFromDisk == other.BootFromDisk
                   && PartitionStyle == other.PartitionStyle;
        }

        /// <summary>
        /// Sums the hashes of the same six properties Equals compares, so equal disks get equal
        /// hashes.
        /// </summary>
        public override int GetHashCode()
        {
            int result = Number; //Number always exists
            return result.GetHashCode() + NumberOfPartitions.GetHashCode() + Size.GetHashCode() + AllocatedSize.GetHashCode() + BootFromDisk.GetHashCode() + PartitionStyle.GetHashCode();
        }

        public void Dispose()
        {
            inner.Dispose();
        }

        /// <summary>
        /// The empty using block disposes each disk in turn; null elements are skipped by the using
        /// statement.
        /// </summary>
        public static void DisposeDisks(IEnumerable<IWmiDisk> disks)
        {
            foreach (IWmiDisk wmiDisk in disks)
            {
                using (wmiDisk)
                {
                }
            }
        }

        #endregion
    }
}
