/*
 * Both action flags are nullable, so either the clear or the set can be left out for the CVD.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    public interface ISetActionsOnCvdEnvironment : IStepServerCommonEnvironment
    {
        PvdId CvdId { get; }
        ActionFlags? ActionToClear { get; }
        ActionFlags? ActionToSet { get; }
    }
}
