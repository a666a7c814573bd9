/*
 * Feeds the CVD-integrity candidate search two caps, one overall and one per volume, and takes the
 * chosen ids back through write-only CvdIds.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;


namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.DataIntegrity
{
    public interface IFindCandidatesForCvdIntegrityStepEnvironment : IStepServerCommonEnvironment
    {
        int ConfigTotalCvdIntegrityTasksLimit { get;  }
        int ConfigTotalCvdIntegrityTasksPerVolumeLimit { get;  }
        IList<PvdId> CvdIds { set; }
    }
}
