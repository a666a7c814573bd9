namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    /// <summary>
    /// A step that works on one volume.
    /// </summary>
    public interface IOneVolumeStepEnvironment : IStepServerCommonEnvironment
    {
        int FirstVolumeId { get; }
    }
}
