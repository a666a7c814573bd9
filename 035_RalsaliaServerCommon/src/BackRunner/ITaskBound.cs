namespace Ralsalia.Server.Common.BackRunner
{
    /// <summary>
    /// Decides how much work a task does in one run. Long operations ask it between units of work
    /// and stop (yield) when it says so.
    /// </summary>
    public interface ITaskBound
    {
        bool TaskShouldStop();
    }
}
