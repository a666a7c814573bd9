/*
 * Holds a temporary manifest file with a random name under the ephemeral path. Writer ensures the
 * directory exists and opens a binary streaming writer on the file. Reader disposes that writer
 * and reads the file back, upgrading it if needed. Writer must be used before Reader, because
 * Reader disposes the writer stored by Writer.
 */
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class EphemeralManifest : IEphemeralManifest
    {
        private string filePath;
        private IPathLore pathLore = T.Self.GetPathLore();
        private IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();

        private IStreamingWriteManifest writer;

        public EphemeralManifest()
        {
            filePath = pathLore.EphemeralPath(T.Self.Random().ToString());
        }

        public IStreamingWriteManifest Writer
        {
            // Each get creates a new writer on the same file and replaces the stored one.
            get
            {
                win32FileSystem.CreateDirectory(pathLore.GetPath(SpecialPath.EphemeralPath));
                writer = T.Self.CreateBinaryStreamingWriteManifest(T.Self.GetSimpleFileCreator(), filePath);
                return writer;
            }
        }

        public IStreamingManifest Reader
        {
            get
            {
                // The writer is disposed first, so the file is closed before it is read back.
                writer.Dispose();
                return T.Self.ReadStreamingManifestAndUpgradeIfNeeded(filePath);
            }
        }

        public static IEphemeralManifest CreateEphemeralManifest()
        {
            return new EphemeralManifest();
        }
    }
}
