using Ralsalia.Common.FileSystem;

namespace Ralsalia.Net.FileSystem
{
    /// <summary>
    /// This stream reads 0s and quietly consumes writes, and have a non saving hint (temp file).
    /// </summary>
    public class NotSavingFileStream : NullFileStream
    {
        public NotSavingFileStream(string path)
            : base(path)
        {
        }

        /// <summary>
        /// Changes only the hint; reads and writes behave the same as in NullFileStream.
        /// </summary>
        public override FileStreamFlags GetHints()
        {
            return FileStreamFlags.HintNotSaving;
        }
    }
}
