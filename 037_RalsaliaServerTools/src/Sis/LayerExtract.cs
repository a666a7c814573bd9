/*
 * Command-line tool that copies a file or directory tree out of a layer image to a local folder.
 * Main parses the arguments and calls ExtractFromLayer, which builds an instance whose constructor
 * mounts two file systems at the same root: the layer's file system and the deduplicated volume.
 * The inherited ExtractFromLayerOrCvd then drives the walk and calls back into Extract for each
 * entry. Extract hands both mounted file systems to the inherited copy routine.
 */
using System;
using System.Linq;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Dedup;

namespace Ralsalia.Server.Tools.Sis
{
    [DevTool("SIS", "Extract files or directories from the Layer")]
    [Sis2AccessRequired(true)]
    internal class LayerExtract : CommonExtract
    {
        private IReadOnlyFileSystem biFileSystem;
        private IDedupFileSystem dedupFileSystem;

        /// <summary>
        /// The environment is set up before anything is mounted, with the Sis2 flag read from this
        /// class's own attribute. Setting manifestFileOpener makes the inherited code open
        /// manifests through the layer file system.
        /// </summary>
        private LayerExtract(ImageIdentifier layerId, string root)
        {
            ToolsEntryPoint.EnsureManagementEnvironmentInitialized(ToolsEntryPoint.DoesToolRequiresSis2Access(typeof(LayerExtract)));
            this.biFileSystem = Ralsalia.Server.Tools.Common.VolumeMountingUtils.MountBiFileSystem(root, layerId);
            NativeFileSystem nativeFs = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
            this.dedupFileSystem = Ralsalia.Server.Tools.Common.VolumeMountingUtils.MountVolume(nativeFs, root);
            this.manifestFileOpener = this.biFileSystem;
        }

        public static void Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("Usage: {0} <any-volume-root> <Layer ID> <Layer version> <path> <local target path>", typeof(LayerExtract).Name);
                Console.WriteLine(@"Example: {0} \\MirageStorge 2 1.0 c:\Windows ""C:\Temp\ExtractedWindows\""", typeof(LayerExtract).Name);
                return;
            }

            try
            {
                string root = args[0];
                // Layer ID and version arrive as two arguments but are parsed as one identifier,
                // so "2" and "1.0" become "2 1.0".
                ImageIdentifier layerId = ImageIdentifier.Parse(args[1] + " " + args[2]);
                string remotePath = args[3];
                string localPath = args[4];

                ExtractFromLayer(root, layerId, remotePath, localPath);
            }
            catch (Exception ex)
            {
                // Fatal exceptions propagate; any other exception is printed and Main returns
                // normally.
                if (ex.IsExceptionFatal())
                {
                    throw;
                }
                Console.WriteLine(ex);
            }
        }

        public static bool ExtractFromLayer(string root, ImageIdentifier layerId, string remotePath, string localPath)
        {
            LayerExtract layerExtractor = new LayerExtract(layerId, root);
            return layerExtractor.ExtractFromLayerOrCvd(remotePath, localPath, layerExtractor.Extract);
        }

        /// <summary>
        /// Callback for each entry chosen by the walk; the index argument is not used here.
        /// </summary>
        private bool Extract(int i, FileProperties properties, string targetName)
        {
            return Extract(this.biFileSystem, this.dedupFileSystem, properties, targetName);
        }

    }
}
