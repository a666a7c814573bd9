/*
 * Drives recycle-bin restore: Go starts from the recycle paths, then deleted files are listed for
 * an archive and restored one per call.
 */
#region

using Ralsalia.Common.SerializedObjects;

#endregion

namespace Ralsalia.Desktop.Notification
{
    public interface IRecycleBinLogic
    {
        void Go(string[] recyclePaths);

		void GetDeletedFiles(ImageVersion archive);

		void RestoreDeletedFile(string path, bool isFile, ArchiveItem archive);
       
		void Close();
    }
}
