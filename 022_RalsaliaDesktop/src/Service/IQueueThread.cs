/*
 * Declares enqueuing an Action and aborting, gracefully or not.
 */
using System;

namespace Ralsalia.Desktop.Service
{
    public interface IQueueThread
    {
        void EnqueueAction(Action action);
        void Abort(bool graceful);
    }
}
