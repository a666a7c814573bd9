/*
 * A queued unit of work with an id, a weight and a name; CreationTime is read-only, while
 * EnqueueTime and StartExecutionTime have setters.
 */
using System;
using Ralsalia.Common.DataStructures;

namespace Ralsalia.Net.DataTransfer
{
    public interface IExecutionTask : IStatManagerUpdater
    {
        int Id { get; }

        int Weight { get; }

        String Name { get; }

        DateTime CreationTime { get; }

        DateTime StartExecutionTime { get; set; }

        DateTime EnqueueTime { get; set; }
    }
}
