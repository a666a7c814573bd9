/*
 * Declares a single parameterless, void throttling hook; implementations decide when it acts.
 */
namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3 {
    public interface IScanSisAreaThrottler {
        void ThrottleIfNeeded();
    }
}
