using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common
{
    /// <summary>
    /// A simple read-only stream depository.
    /// </summary>
    public interface IReadOnlyStreamDepository
    {
        IFileStream OpenFile(string path);

        /// <summary>
        /// open the stream only if the given signature matches the stream signature
        /// </summary>
        IFileStream OpenFile(string path, Signature signature);
    }

    /// <summary>
    /// A stream depository that remembers all streams produced.
    /// The depository API matches on streaming paths only, hence is agnostic to 
    /// any underlining file system.
    /// </summary>
    public interface IReadWriteStreamDepository : IReadOnlyStreamDepository
    {
        /// <summary>
        /// Created streams are remembered by the depository, keyed only on the streaming path.
        /// </summary>
        IFileStream CreateFile(string path);
        void DeleteFile(string path);
        void DeleteDir(string dir);
        /// <summary>
        /// Removes every directory the depository holds, not one given directory.
        /// </summary>
        void DeleteAllDirs();
    }
}
