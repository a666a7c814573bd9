/*
 * Gives the step an age threshold for unscanned CVDs and a rescan interval for failed scans, both
 * long, and takes marked ids through write-only CvdIds.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.DataIntegrity
{
    public interface IMarkNotScannedCvdsStepEnvironment : IStepServerCommonEnvironment
    {
        long CvdNotScannedAgeThreshold { get; }
        long CvdFailedToScanRescanInterval { get; }
        IList<PvdId> CvdIds { set; }
    }
}
