namespace Ralsalia.Server.Common.BackRunner
{
    /// <summary>
    /// Never stops the task, for work that must run to its end in one go (such as a cancel).
    /// </summary>
    public class UnboundedTaskBound : ITaskBound
    {
        public bool TaskShouldStop()
        {
            return false;
        }
    }
}
