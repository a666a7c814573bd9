/*
 * Runs a snapshot through Go and exposes the results as properties typed like the out values of
 * IVssApi.TakeVssSnapshot.
 */
using System.Collections.Generic;

namespace Ralsalia.Desktop.Tee
{
    public interface IVssSnapshotTaker
    {
        int ExitCode { get; }
        uint LastError { get; }
        bool Persistent { get; }
        string SnapshotSetId { get; }
        List<WRITER_STATUS> WritersStatus { get; }

        void Go();
    }
}
