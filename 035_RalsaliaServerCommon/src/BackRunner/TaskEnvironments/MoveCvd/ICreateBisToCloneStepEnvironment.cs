/*
 * Gives the CVD, the target volume, a volume mounter and a clone base-images store. BisToClone is
 * settable, and it has the same name and type as in the wait-for-cloning environment.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.MoveCvd
{
    public interface ICreateBisToCloneStepEnvironment : IStepServerCommonEnvironment
    {
        PvdId CvdId { get; }
        ImageIdentifier[] BisToClone { get; set; }
        Volume TargetVolume { get;}
        IVolumeMounter VolumeMounter { get; }
        ICloneBaseImagesStore BaseImagesStore { get; }
    }
}
