/*
 * Wraps another INativeFileOpener, passing each stream it opens through a signature-specific
 * stream wrapper and forwarding metadata requests unchanged.
 */
namespace Ralsalia.Desktop.Service
{
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Desktop.Common;

    public class NativeFileOpenerForSignatures : INativeFileOpener
    {
        private INativeFileOpener innerOpener;
        
        public NativeFileOpenerForSignatures()
        {
            innerOpener = T.Self.GetNativeFileOpener();
        }

        public IFileStream OpenFileRead(string path)
        {
            // The inner opener returns null for a missing file, and that null goes to the wrapper
            // as is.
            IFileStream fileStream = innerOpener.OpenFileRead(path);
            return T.Self.CreateFileStreamForSignatures(fileStream);
        }

        public MetaData GetMetadata(string path, bool isVolume)
        {
            return innerOpener.GetMetadata(path, isVolume);
        }
    }
}
