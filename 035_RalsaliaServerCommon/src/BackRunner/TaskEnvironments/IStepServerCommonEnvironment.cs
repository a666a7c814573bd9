/*
 * Base for these step environments, adding access to the shared server-common environment.
 */
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    public interface IStepServerCommonEnvironment : IStepEnvironment
    {
        IServerCommonEnvironment ServerCommonEnvironment { get; }        
    }
}
