/*
 * Hands a scan step a ready scanner, a queue status and the source volume; LastDone is settable,
 * so progress can be written back.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Scanners;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    public interface IScannerEnvironment : IStepServerCommonEnvironment
    {
        IIterativeScanner Scanner { get; }
        IQueueStatus QueueStatus { get; }
        Volume SourceVolume { get; }

        string LastDone { get; set; }

    }
}
