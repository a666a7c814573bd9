/*
 * Gives a target volume and a required size; the container and PVD ids are nullable, so either may
 * be absent.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    public interface IValidateEnoughDiskSpaceEnvironment : IStepServerCommonEnvironment
    {
        Volume TargetVolume { get; }
        long Size { get; }
        long? ContainerId { get; }
        long? PvdId { get; }
    }
}
