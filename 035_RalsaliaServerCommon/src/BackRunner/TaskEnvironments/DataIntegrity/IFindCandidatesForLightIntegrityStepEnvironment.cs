/*
 * Same shape as the CVD-integrity search but with light-integrity caps: a total and a per-volume
 * limit go in, chosen CVD ids come out write-only.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.DataIntegrity
{
    public interface IFindCandidatesForLightIntegrityStepEnvironment : IStepServerCommonEnvironment
    {
        int ConfigTotalLightIntegrityTasksLimit { get; }
        int ConfigTotalLightIntegrityTasksPerVolumeLimit { get; }
        IList<PvdId> CvdIds { set; }
    }
}
