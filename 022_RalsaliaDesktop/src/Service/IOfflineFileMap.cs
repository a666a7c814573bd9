namespace Ralsalia.Desktop.Service
{
    public interface IOfflineFileMap
    {
        void Reset();
        void Add(string path, long indexNumber);

        /// <summary>
        /// Close the last (and may be open) map
        /// </summary>
        void Close();
    }
}
