/*
 * Pairs a task creator with a readable and writable CvdIds list, so the step can act on the ids
 * and then update the list.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Management.Server.Server;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.DataIntegrity
{
    public interface IScheduleLightIntegrityScanStepEnvironment : IStepServerCommonEnvironment
    {
        ITaskCreator TaskCreator { get; }
        IList<PvdId> CvdIds { get; set; }
    }
}
