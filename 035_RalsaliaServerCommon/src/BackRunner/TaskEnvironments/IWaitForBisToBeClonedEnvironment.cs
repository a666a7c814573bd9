/*
 * Holds the base images to clone between a source and a target volume, plus a BiLocator;
 * BisToClone is settable, so the list can be updated.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.FileSystem;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    public interface IWaitForBisToBeClonedEnvironment : IStepServerCommonEnvironment
    {
        ImageIdentifier[] BisToClone { get; set; }
        Volume SourceVolume { get; }
        Volume TargetVolume { get; }
        IBiLocator BiLocator { get; }
    }
}
