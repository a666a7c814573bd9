/*
 * Wraps one WMI partition object. It takes a snapshot of the disk number, partition number, drive
 * letter and size, rounded down to whole megabytes. SetActive calls the WMI SetAttributes method
 * with IsActive set, and throws on any nonzero return code. Equality and hashing use the four
 * snapshot values.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class WmiPartition : IWmiPartition
    {
        #region constants

        private const string SetAttributesMethodName = "SetAttributes";

        #endregion

        #region IWmiPartition

        public uint DiskNumber { get; private set; }
        public uint PartitionNumber { get; private set; }
        public char DriveLetter { get; private set; }
        public long SizeInMB { get; private set; }

        private IManagementObject inner;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof (WmiPartition));

        public WmiPartition(IManagementObject partition)
        {
            // The two numbers are parsed from strings, while DriveLetter and Size are unboxed
            // directly. Those two must be a boxed char and a boxed UInt64, or an
            // InvalidCastException is thrown.
            DiskNumber = UInt32.Parse(partition.GetPropertyValue("DiskNumber").ToString());
            DriveLetter = (char) partition.GetPropertyValue("DriveLetter");
            PartitionNumber = UInt32.Parse(partition.GetPropertyValue("PartitionNumber").ToString());                      
            var sizeInBytes = (UInt64) partition.GetPropertyValue("Size");
            // Divides by 1048576.0 and truncates toward zero: 2,000,000,000 bytes gives 1907.35,
            // stored as 1907; anything under 1,048,576 bytes gives 0.
            SizeInMB = (long) (sizeInBytes / 1048576.0); 
            inner = partition;
        }

        /// <summary>
        /// Invokes the WMI to request the operating system to set the active partition on boot.
        /// </summary>
        public void SetActive()
        {
            logger.DebugFormat("Setting partition with drive letter {0} in disk {1} to be active partition", DriveLetter, DiskNumber);
            using (IWMIObject setAttributesInParams = inner.GetMethodParameters(SetAttributesMethodName))
            {
                // Only IsActive is set; any other SetAttributes arguments keep whatever the
                // fetched parameter object holds.
                setAttributesInParams.SetPropertyValue("IsActive", true);
                uint ret = InvokeMethod(setAttributesInParams);
                logger.TraceFormat("SetActive finished with return value: {0}", ret);
                if (ret == 0)
                {
                    return;
                }
                logger.WarnFormat("Failed to set partition as active partition, error: {0}", ret);
                throw new Exception(String.Format("Could not set partition as active partition, Error: {0}", ret));
            }
        }

        /// <summary>
        /// Keeps only the return code and disposes the output object immediately.
        /// </summary>
        private uint InvokeMethod(IWMIObject createPartitionInParams)
        {
            IWMIObject createPartitionOutParams;
            uint ret = (uint) inner.InvokeMethod(SetAttributesMethodName, createPartitionInParams, out createPartitionOutParams);
            createPartitionOutParams.Dispose();
            return ret;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var other = obj as IWmiPartition;
            if (other == null)
            {
                return false;
            }

            // Compares against any IWmiPartition; two partitions whose sizes differ by less than a
            // megabyte can compare equal after truncation.
            return DiskNumber == other.DiskNumber
                   && DriveLetter == other.DriveLetter
                   && PartitionNumber == other.PartitionNumber
                   && SizeInMB == other.SizeInMB;
        }

        public override int GetHashCode()
        {
            // Sums the hashes of the four properties Equals compares, so equal partitions hash
            // alike.
            uint result = DiskNumber; //DiskNumber always exists
            return result.GetHashCode() + DriveLetter.GetHashCode() + SizeInMB.GetHashCode() + PartitionNumber.GetHashCode();
        }

        #endregion
    }
}
