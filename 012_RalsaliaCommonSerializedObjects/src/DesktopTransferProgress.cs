/*
 * Carries byte and file counters for a desktop transfer and turns them into an overall percentage.
 * GetProgressPercent takes the fraction of bytes done, scales it by the share of 0-100 given to
 * the current supplement state, and adds that state's starting offset. Equals compares all five
 * public fields.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// An instance of this class holds information about the desktop transfer
	/// progress.
	/// </summary>
	[Serializable]
	public class DesktopTransferProgress
	{
		/// <summary>
		/// Currently scanned/transfered bytes
		/// </summary>
		public ulong currentBytes;

		/// <summary>
		/// Number of the total number of bytes found in the scan process
		/// </summary>
		public ulong totalBytes;

		/// <summary>
		/// Number of currently scanned/transfered files
		/// </summary>
		public ulong currentFiles;

		/// <summary>
		/// Number of total scanned files in the scan process
		/// </summary>
		public ulong totalFiles;

		/// <summary>
		/// The overall progress as a 0-100 number
		/// </summary>
		public uint progress;

		///<remarks/>
		public override bool Equals(object obj)
		{
			// Comparing GetType rejects subclasses as well as null, so only exact
			// DesktopTransferProgress instances can be equal.
			if(obj == null || obj.GetType() != GetType()) return false;
			DesktopTransferProgress progress = (DesktopTransferProgress) obj;
			return (progress.currentBytes == currentBytes && progress.currentFiles == currentFiles &&
				progress.totalBytes == totalBytes && progress.totalFiles == totalFiles && progress.progress == this.progress); 
		}

		///<remarks/>
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

        /// <summary>
        /// Return the progress percentage in the current state.
        /// </summary>
        public static uint GetProgressPercent(DesktopSupplementState state, DesktopTransferProgress progress)
        {
            // For SignatureScan with 50 of 200 bytes done, the fraction is 0.25, the offset 30 and
            // the quota 60, giving 30 + 60 * 0.25 = 45.
            double baseProgressFraction = GetBaseProgressFraction(progress);
            int offset = GetInitializeOffset(state);
            int quota = GetInitializeQuota(state);

            // The cast truncates toward zero, so 44.9 reports 44; because the fraction is capped
            // at 1, the result never exceeds offset plus quota.
            return (uint)(offset + quota * baseProgressFraction);
        }

        static double GetBaseProgressFraction(DesktopTransferProgress progress)
        {
            // A zero total gives 0 instead of dividing by zero, and Math.Min caps the fraction at
            // 1 when currentBytes passes totalBytes.
            return
                progress.totalBytes == 0
                    ? 0
                    : Math.Min(1, (double)progress.currentBytes / (double)progress.totalBytes);
        }

        static int GetInitializeOffset(DesktopSupplementState initializingState)
        {
            // Together with the quotas, these offsets split 0-100 into back-to-back ranges:
            // StructureScan 0-15, HardLinkScan 15-30, SignatureScan 30-90, Calculating 90-100; and
            // ApplyDelta 0-50, RegistryMerge 50-80, ApplyHardLinks 80-90, PreCommitShims 90-100.
            switch (initializingState)
            {
                case DesktopSupplementState.None:
                    return 0;
                case DesktopSupplementState.StructureScan:
                    return 0;
                case DesktopSupplementState.HardLinkScan:
                    return 15;
                case DesktopSupplementState.SignatureScan:
                    return 30;
                case DesktopSupplementState.Calculating:
                    return 90;
                case DesktopSupplementState.ApplyDelta:
                    return 0;
                case DesktopSupplementState.RegistryMerge:
                    return 50;
                case DesktopSupplementState.ApplyHardLinks:
                    return 80;
                case DesktopSupplementState.PreCommitShims:
                    return 90;
            }
            // A state not listed starts at 0 and, with the default quota of 100, maps the byte
            // fraction straight to a percent, as None does.
            return 0;
        }

        static int GetInitializeQuota(DesktopSupplementState initializingState)
        {
            switch (initializingState)
            {
                case DesktopSupplementState.None:
                    return 100;
                case DesktopSupplementState.StructureScan:
                    return 15;
                case DesktopSupplementState.HardLinkScan:
                    return 15;
                case DesktopSupplementState.SignatureScan:
                    return 60;
                case DesktopSupplementState.Calculating:
                    return 10;
                case DesktopSupplementState.ApplyDelta:
                    return 50;
                case DesktopSupplementState.RegistryMerge:
                    return 30;
                case DesktopSupplementState.ApplyHardLinks:
                    return 10;
                case DesktopSupplementState.PreCommitShims:
                    return 10;
            }
            return 100;
        }
	}
}
