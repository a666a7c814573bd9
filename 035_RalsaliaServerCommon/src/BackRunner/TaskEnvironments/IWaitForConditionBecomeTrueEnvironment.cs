/*
 * Condition is a Func<bool> the step can call as often as needed, with three messages for start,
 * not yet satisfied and satisfied.
 */
using System;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    public interface IWaitForConditionBecomeTrueEnvironment : IStepServerCommonEnvironment
    {
        string OnStartingStepMessage { get; }
        string OnConditionNotSatisfiedMessage { get; }
        string OnConditionSatisfiedMessage { get; }

        Func<bool> Condition { get; }
    }
}
