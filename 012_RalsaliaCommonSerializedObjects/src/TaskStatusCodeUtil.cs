namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// Static class that describes the current status of a Task.
	/// </summary>
	public static class TaskStatusCodeUtil
	{
        /// <summary>
        /// Change the given status to the new status. Transition rules:<br/>
        /// (1) Progress to Done or Failed.<br/>
        /// (2) Progress to Canceled from Running or Paused.<br/>
        /// (3) Progress to Paused from Running.<br/>
        /// (4) Progress to Running from Paused.<br/>
        /// (5) Maintain Failed, Canceled, or Done.
        /// </summary>
        /// <param name="old">The status to change from</param>
        /// <param name="newElement">The status to change to</param>
        /// <returns>The resulting status</returns>
        public static TaskStatusCode ChangeStatus(this TaskStatusCode old, TaskStatusCode newElement)
        {
            // Failed, Canceled and Done are terminal: once old is one of them, it is returned
            // unchanged whatever newElement asks for. Every other old status takes newElement as
            // given.
            switch (old)
            {
                case TaskStatusCode.Failed:
                case TaskStatusCode.Canceled:
                case TaskStatusCode.Done:
                    return old;
            }

            return newElement;
        }

		public static bool IsPausable(TaskStatusCode taskStatusCode)
		{
			if (taskStatusCode == TaskStatusCode.Running)
			{
				return true;
			}

			return false;
		}

		public static bool IsResumable(TaskStatusCode taskStatusCode)
		{
			if (taskStatusCode == TaskStatusCode.Paused)
			{
				return true;
			}

			return false;
		}

		public static bool IsCancellable(TaskStatusCode taskStatusCode)
		{
			// Only Running or Paused can be cancelled, matching rule (2) in the ChangeStatus
			// summary.
			if (taskStatusCode == TaskStatusCode.Running || taskStatusCode == TaskStatusCode.Paused)
			{
				return true;
			}

			return false;
		}
	}
}
