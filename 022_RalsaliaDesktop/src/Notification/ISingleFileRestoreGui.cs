/*
 * The single-file restore window: it lists archives, shows each version found or fails with a
 * message, and moves through the start, progress and finish or failure of a download.
 */
#region

using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

#endregion

namespace Ralsalia.Desktop.Notification
{
    public interface ISingleFileRestoreGui
    {
        void SetArchives(IEnumerable<ArchiveItem> archives);

        void ShowVersion(SingleFileVersion version);

        void FailInitialize(string message);

        void StartDownload();

        void FinishDownload();

        void FailDownload(string message);

        void UpdateProgress(TimeMachineProgress progress);
    }
}
