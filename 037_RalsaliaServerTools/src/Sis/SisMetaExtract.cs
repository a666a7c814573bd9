/*
 * Writes the meta-data of a file stored in a SIS area to a local file and prints a summary of it.
 * Main takes a full storage path, walks upward to the SIS root with SisUtils.FindSisRoot and turns
 * the rest into a path inside that root. ExtractFromSis mounts the root, builds a DedupFileSystem
 * over it, corrects the path with SisUtils.TryFixRemotePath and calls MetaExtract. MetaExtract
 * reads the meta-data through the given IFileOpener, serializes it into the local target file and
 * prints its signature, size, attributes and buffer lengths.
 */
using System;
using System.IO;
using System.Threading;

using Ralsalia.Agent;
using Ralsalia.Net;
using Ralsalia.Common;
using Ralsalia.Common.Resources;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Stat;
using Ralsalia.Common.Exceptions;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Volumes;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Admin;

using Out = System.Console;

namespace Ralsalia.Server.Tools.Sis
{
    [DevTool("SIS", "Extract meta-data from SIS file")]
    class SisMetaExtract : CommonExtract
    {
        /// <summary>
        /// Shared by every call in the class; MetaExtract writes its local output file through this
        /// instance.
        /// </summary>
        private static readonly IFileSystem fileSystem = new NasFileSystem(ToolsEntryPoint.ThreadPool);

        public static void Main(string[] args)
        {
            // Both a source and a target path are required; otherwise only usage is printed.
            if(args.Length < 2)
            {
                Out.WriteLine("Usage: {0} <full source path> <local target path>", typeof(SisMetaExtract).Name);
                return;
            }
            string remotePath, localPath;

            remotePath = args[0];
            localPath = args[1];

            // FindSisRoot returns null when no ancestor holds a NonSis directory.
            string root = SisUtils.FindSisRoot(fileSystem, remotePath);
            string remotePathInSis = SisUtils.ExtractInSisPath(remotePath, root);

            ExtractFromSis(root, remotePathInSis, localPath, true);
        }

        public static void ExtractFromSis(string root, string remotePath, string localPath, bool longErrorMessage)
        {
            try
            {
                // Paths inside this file system are relative to root, which is why Main passed the
                // path with the root cut off.
                MountedFileSystem internalFS = new MountedFileSystem(new NativeFileSystem(ToolsEntryPoint.ThreadPool), root);

                // The cast assumes the tools' common environment is database based; if it is not,
                // the resulting exception is handled by the catch below like any other non-fatal
                // error.
                IDedupFileSystemCreationContext context = VolumeMountingUtils.CreateDedupFileSystemContext(internalFS, ((DatabaseBasedCommonEnvironment)ToolsEntryPoint.CommonEnvironment).DefaultVolume);
                DedupFileSystem dedupFileSystem = new DedupFileSystem(context);
                // The path is replaced only when the version 2 extension variant exists; the error
                // message below then shows the replaced path.
                remotePath = SisUtils.TryFixRemotePath(remotePath, internalFS, dedupFileSystem);

                MetaExtract(dedupFileSystem, remotePath, localPath);
            }
            catch (Exception e)
            {
                // Fatal exceptions are rethrown unchanged; all others are reported here and not
                // rethrown.
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }
                // The long form prints the whole exception; the short form prints a single line
                // with the message, plus a hint when the failure is an IOException.
                if (longErrorMessage)
                {
                    Out.WriteLine(e);
                }
                else
                {
                    Out.WriteLine("Failed to extract '{0}' from SIS. Reason is '{1}'", remotePath, e.Message);
                    if (e is IOException)
                    {
                        Out.WriteLine("Probably because EvteTo Mirage Server is up.");
                    }
                }
            }
        }

        /// <summary>
        /// The metadata is fetched through the IFileOpener argument, but the output file is created
        /// through the class's static file system, so source and target may use different file
        /// systems.
        /// </summary>
        public static void MetaExtract(IFileOpener fileSystem, string remotePath, string localPath)
        {
            MetaData metaData = fileSystem.GetMetadata(new FileProperties { path = remotePath });

            // When no metadata exists, a message is printed and no output file is created.
            if (metaData == null)
            {
                Out.WriteLine("Meta-data was not found for {0}", localPath);
                return;
            }

            // The using block disposes the stream before the summary is printed, so the file is
            // already written when its details appear.
            using (IFileStream localStream = SisMetaExtract.fileSystem.CreateFile(new FileProperties { path = localPath }))
            {
                FileStreamHelper.Write(localStream, metaData.Serialize());
            }

            Out.WriteLine("Extracted meta-data:");
            Out.WriteLine("  Signature: {0}", Ralsalia.Common.Signatures.SignatureCalc.CalculateSignature(metaData));
            Out.WriteLine("  Size: {0}", metaData.Size);
            Out.WriteLine("  Attributes: {0}", metaData.Attributes);
            Out.WriteLine("  IsVolume: {0}", metaData.IsVolume);
            // A null buffer is shown as 0 bytes, so null and empty print the same.
            Out.WriteLine("  ReparseBuffer: [{0} bytes]", (metaData.ReparseBuffer != null ? metaData.ReparseBuffer.Length : 0));
            Out.WriteLine("  SecurityBuffer: [{0} bytes]", (metaData.SecurityBuffer != null ? metaData.SecurityBuffer.Length : 0));
            Out.WriteLine();
            Out.WriteLine("{0} bytes written to {1}", metaData.Size, localPath);
        }
    }
}
