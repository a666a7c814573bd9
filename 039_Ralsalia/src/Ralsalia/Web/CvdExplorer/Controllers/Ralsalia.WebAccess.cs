/*
 * Declares the contract for a proxy that browses versioned content by PvdId: text search, archive
 * lookup, directory listing, file details and streamed downloads, plus a handler signature for a
 * write-ended notification.
 */
namespace Ralsalia.Web.CvdExplorer.Controllers
{
    /// <summary>
    /// Extends IDisposable, so disposal is a separate step from Logout and holders of a proxy must
    /// dispose it.
    /// </summary>
    public interface IUnifiedExplorerApiProxy : System.IDisposable
    {
        void Login();
        void Logout();
        System.Collections.Generic.IList<Ralsalia.Management.Common.ExplorerCvdInfo> GetCvds(string searchString);
        Ralsalia.Management.Common.FullCvdInfo GetCvdArchives(Ralsalia.Common.SerializedObjects.PvdId pvdId);
        Ralsalia.Management.Common.DirectoryContents ListDirectoryContents(Ralsalia.Common.SerializedObjects.PvdId pvdId, Ralsalia.Common.SerializedObjects.ImageVersion version, string path);
        Ralsalia.Management.Common.ManagementFileInfo GetFileInfo(Ralsalia.Common.SerializedObjects.PvdId pvdId, Ralsalia.Common.SerializedObjects.ImageVersion version, string path);
        /// <summary>
        /// Takes an array of paths, unlike the single-path lookups, and answers with one bool for
        /// the whole set.
        /// </summary>
        bool CheckEFS(Ralsalia.Common.SerializedObjects.PvdId pvdId, Ralsalia.Common.SerializedObjects.ImageVersion version, string[] path);
        System.IO.Stream DownloadFile(Ralsalia.Common.SerializedObjects.PvdId pvdId, Ralsalia.Common.SerializedObjects.ImageVersion version, string path);
        /// <summary>
        /// Returns one Stream covering all the given paths rather than one per path.
        /// </summary>
        System.IO.Stream DownloadFiles(Ralsalia.Common.SerializedObjects.PvdId pvdId, Ralsalia.Common.SerializedObjects.ImageVersion version, string[] path);
    }

    /// <summary>
    /// Follows the usual .NET event pattern of sender plus a WriteFileEndedEventArgs payload.
    /// </summary>
    public delegate void WriteFileEndedEventHandler(object sender, WriteFileEndedEventArgs data);
}
