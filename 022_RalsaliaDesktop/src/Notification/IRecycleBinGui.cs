/*
 * The recycle-bin window: it is initialized with deleted file and directory paths or failed with a
 * message, shows archives to browse, and displays progress as current over total.
 */
#region

using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

#endregion

namespace Ralsalia.Desktop.Notification
{
    public interface IRecycleBinGui : IParentForm
    {
        void ShowGui();

        void SetArchives(IEnumerable<ArchiveItem> archives);

        void Initialize(IEnumerable<string> recycleFiles, IEnumerable<string> recycleDirs);

        void FailInitialize(string message);

        void UpdateProgress(ulong current, ulong total);

        void SetViewArchivedFilesLook(bool enabled);
    }
}
