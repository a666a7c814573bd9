/*
 * Extends the one-volume step environment with a second volume id.
 */
namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    public interface ITwoVolumeStepEnvironment : IOneVolumeStepEnvironment
    {
        int SecondVolumeId { get; }
    }
}
