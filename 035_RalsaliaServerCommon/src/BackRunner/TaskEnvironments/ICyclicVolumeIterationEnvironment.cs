namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    /// <summary>
    /// A task that goes over the mounted volumes one after the other, starting again from the
    /// first after the last. CurrentVolumeId is the volume it is on, -1 before the first.
    /// </summary>
    public interface ICyclicVolumeIterationEnvironment : IStepServerCommonEnvironment
    {
        int CurrentVolumeId { get; set; }
    }
}
