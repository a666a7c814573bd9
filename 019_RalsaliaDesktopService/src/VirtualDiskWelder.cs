using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Live app delivery from the local disk agent: the layer's files lie on the local disk
    /// mounted as T:, and each file of the delta manifest is linked into place from there instead
    /// of being downloaded (compare AppSuffuser). Base image hives are left to the hive merge.
    /// </summary>
    public class VirtualDiskWelder
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VirtualDiskWelder));
        private const char LocalDiskLetter = 't';

        private readonly IManifestCatalog catalog = T.Self.GetManifestCatalog();
        private readonly IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        private readonly string[] baseImageHivePaths = T.Self.CreateBeeKeeper().GetBaseImageHivePaths();

        public static void LinkApp()
        {
            new VirtualDiskWelder().Go();
        }

        private void Go()
        {
            T.Self.VisitManifest(catalog.DeltaManifest, OnNodeEnter);
        }

        private void OnNodeEnter(ManifestNode node)
        {
            if (Array.Exists(baseImageHivePaths, p => p.Equals(node.Path, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            try
            {
                if (node.Type == EntryType.File)
                {
                    string source = PathUtils.ChangeVolumeLetter(node.Path, LocalDiskLetter);
                    logger.TraceFormat("Linking {0} -> {1}", node.Path, source);
                    UtilityWrapper.CreateSymbolicLink(node.Path, source);
                }
                else if (!win32FileSystem.DirectoryExists(node.Path))
                {
                    win32FileSystem.CreateDirectory(node.Path);
                }
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to link {0}: {1}", node.Path, ex.Message);
            }
            string[] ignored = null;
            T.Self.GetModificationMailbox().Add(new[] { node.Path }, ignored);
        }
    }
}
