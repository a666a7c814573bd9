/*
 * Gives a SIS-area scan step the active volume, a raw mount of it, and a scanner and throttler
 * built over that mount. It also provides callbacks that report each signature as valid or invalid
 * and mark the volume scan complete.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.BackRunner.TaskSteps.v3;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    public interface IScanSisAreaEnvironment : IStepServerCommonEnvironment
    {
        IQueueStatus QueueStatus { get; }

        DateTime LastCheckTime { get; }
        /// <summary>
        /// LastCheckTime is read-only, while LastEntry and PendingCheckTime are settable, so only
        /// those two can be changed by the step.
        /// </summary>
        string LastEntry { get; set; }
        DateTime PendingCheckTime { get; set; }

        Volume GetActiveVolume();
        IFileSystem MountVolumeRaw(Volume volume);
        /// <summary>
        /// The scanner takes an IFileSystem, the type MountVolumeRaw returns, so the volume is
        /// mounted before a scanner is made.
        /// </summary>
        IIterativeScanner CreateScanner(IFileSystem fileSystem, IScanEventHandler eventHandler);
        IScanSisAreaThrottler CreateThrottler();
        void ReportValidEntry(Signature signature);
        void ReportInvalidEntry(Signature signature);
        void CompleteVolumeScan();
    }
}
