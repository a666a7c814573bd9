/*
 * Builds the data handlers used for uploads and downloads. Each one wraps a
 * SelfOpeningMetaStreamManager that gets a factory for the manifest file plus the caller's
 * completion callback and the environment's chunk store cache. Uploads write the manifest to the
 * machine's temp file system. Downloads write it to the mounted dedup file system of the
 * connector's volume. Both paths end in CreateDataHandler, which gives every handler its own
 * execution controller.
 */
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Server.Database;
using System;

namespace Ralsalia.Server.Server
{
    public static class DataHandlerUtils
    {
        public static IDataHandler PrepareUploadDataHandler(IServerEnvironment environment, Common.Server.IServerConnector context, Action<ServerError> completion)
        {
            // The file is created only when the stream manager calls this lambda, not here; the
            // fixed name combined with Overwrite means any existing file of that name is replaced.
            IStreamManager streamManager = new SelfOpeningMetaStreamManager(
                () => context.CvdAccesses.MachineFileSystem.GetTempFileSystem()
                    .CreateFile(FileProperties.DiskOnly("NewTransferMan.man"), FileStreamFlags.Overwrite),
                completion, environment.ChunkStoreCache);
            return CreateDataHandler(environment, streamManager);
        }

        public static IDataHandler PrepareDownloadDataHandler(IServerEnvironment environment, Common.Server.IServerConnector context, Signature manifestId, Action<ServerError> completion, bool isFileLevelRestore)
        {
            // Mounting the volume and creating the file both happen inside the factory, and the
            // path depends on both manifestId and isFileLevelRestore.
            IStreamManager streamManager =
                new SelfOpeningMetaStreamManager(
                    () => environment.VolumeMounter.MountDedupFileSystem(context.CvdAccesses.Info.Volume)
                        .CreateFile(FileProperties.DiskOnly(ServerCoreUtils.GetDownloadTempManifestPath(context, manifestId, isFileLevelRestore)), FileStreamFlags.Overwrite), 
                    completion, environment.ChunkStoreCache);
            return CreateDataHandler(environment, streamManager);
        }

        public static IDataHandler CreateDataHandler(IServerEnvironment environment, IStreamManager streamManager)
        {
            // A fresh controller per call, so handlers never share one.
            var executionController = environment.CreateExecutionController();
            return new DataHandler(streamManager, executionController, true);
        }
    }
}
