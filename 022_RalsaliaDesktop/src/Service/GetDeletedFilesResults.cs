/*
 * Holds the paths of deleted files and directories. A constructor that omits an array fills it
 * with an empty one, while arrays that are passed are stored as given.
 */
namespace Ralsalia.Desktop.Service
{
    public class GetDeletedFilesResults
    {
        public GetDeletedFilesResults()
        {
            Files = new string[0];
            Dirs = new string[0];
        }

        public GetDeletedFilesResults(string[] files)
        {
            Files = files;
            Dirs = new string[0];
        }

        public GetDeletedFilesResults(string[] files, string[] dirs)
        {
            Files = files;
            Dirs = dirs;
        }

        public string[] Files { get; private set; }

        public string[] Dirs { get; private set; }
    }
}
