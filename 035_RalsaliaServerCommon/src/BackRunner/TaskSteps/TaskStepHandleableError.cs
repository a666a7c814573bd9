using System;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps
{
    /// <summary>
    /// A step met an error its task handles itself (typically by taking its failure path), such
    /// as an object that no longer exists.
    /// </summary>
    [Serializable]
    public class TaskStepHandleableError : Exception
    {
        public TaskStepHandleableError(string message)
            : base(message)
        {
        }
    }
}
