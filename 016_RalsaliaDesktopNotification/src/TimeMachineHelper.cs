namespace Ralsalia.Desktop.Notification
{
    /// <summary>
    /// The recycle bin also shows every archived file of one folder ("view archived files"). That
    /// request travels as the folder list { ViewAllArchivedFilesMarker, folder }, which the tray
    /// and the service both recognise.
    /// </summary>
    public class TimeMachineHelper
    {
        public const string ViewAllArchivedFilesMarker = "?ViewAllArchivedFiles";

        public static string[] ViewAllArchivedFilesForDirectory(string directory)
        {
            return new[] { ViewAllArchivedFilesMarker, directory };
        }

        public static bool ShouldViewAllArchivedFiles(string[] directories)
        {
            return directories != null && directories.Length == 2 && directories[0] == ViewAllArchivedFilesMarker;
        }
    }
}
