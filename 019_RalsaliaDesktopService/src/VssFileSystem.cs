/*
 * Opens files and reads metadata through an inner native opener, after mapping each logical path
 * to its place in the VSS snapshot. File reads, metadata reads and TranslatePath all resolve paths
 * through the virtual RealPath. Overriding RealPath in a subclass therefore redirects all three.
 * Reverse translation throws NotSupportedException.
 */
using System;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Desktop.Service
{
    public class VssFileSystem : IVssFileSystem
    {
        protected INativeFileOpener innerFileSystem;
        protected IVssSnapshot vssSnapshot = T.Self.GetVssSnapshot();

        public VssFileSystem(INativeFileOpener innerFileSystem)
        {
            this.innerFileSystem = innerFileSystem;
        }

        #region IFileOpener Members

        public FileSystemId Id
        {
            get { return Constants.VssFileSystemId; }
        }

        public IFileStream OpenFileRead(FileProperties properties)
        {
            // The translated path is stored back into properties.path before the inner opener is
            // called with it.
            properties.path = TranslatePath(properties.path);
            return innerFileSystem.OpenFileRead(properties.path);
        }

        public MetaData GetMetadata(FileProperties properties)
        {
            string path = properties.path;
            // The volume check is made on the untranslated logical path, while the inner opener
            // receives the translated one.
            return innerFileSystem.GetMetadata(RealPath(path), IsVolume(path));
        }

        #endregion

        private bool IsVolume(string path)
        {
            return vssSnapshot.IsVolume(path);
        }

        protected virtual string RealPath(string path)
        {
            return vssSnapshot.VssPath(path);
        }

        #region IPathTranslator Members

        public string TranslatePath(string path)
        {
            return RealPath(path);
        }

        public string ReverseTranslatePath(string path)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
