/*
 * Gets a file's version in a chosen archive, restores a version to a destination path, cancels a
 * restore, or closes.
 */
#region

using Ralsalia.Common.SerializedObjects;

#endregion

namespace Ralsalia.Desktop.Notification
{
    public interface ISingleFileRestoreLogic
    {
        void GetSingleFileVersion(ImageVersion archive);

        void StartRestore(ImageVersion version, string destinationPath);

        void Close();

		void CancelRestoreFile();
    }
}
