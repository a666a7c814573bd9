namespace Ralsalia.Server.Common.BackRunner.Tasks
{
    /// <summary>
    /// One row of a task's state table: the state that follows a successful step, and what the
    /// task's progress shows while the state runs. A state with a StartProgress advances from
    /// StartProgress to EndProgress as its step reports progress; otherwise it shows EndProgress.
    /// Only states with IsDbVisible update the task as the administrator sees it.
    /// </summary>
    public class StateAndProgress
    {
        public TaskState NextState { get; set; }

        public string ProgressString { get; set; }

        public int? StartProgress { get; set; }

        public int EndProgress { get; set; }

        public bool IsDbVisible { get; set; }
    }

    /// <summary>
    /// A state that is not shown: no progress text and no progress value.
    /// </summary>
    public class InvisibleState : StateAndProgress
    {
        public InvisibleState()
        {
            ProgressString = null;
            EndProgress = -1;
            IsDbVisible = false;
        }
    }
}
