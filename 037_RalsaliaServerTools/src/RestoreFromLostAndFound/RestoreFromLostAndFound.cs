/*
 * Moves files from a mounted volume's lost-and-found SIS tree back into the live SIS tree. A file
 * is moved only when three signatures agree: the one stored with the file, one recomputed from its
 * data, and one built from its path names. Main mounts the volume named by the single argument and
 * calls Go. Go checks that the SIS root exists, then walks two levels of directories and passes
 * each file to HandleFile, which verifies the file and then moves it. Per-file failures are logged
 * at debug level and never stop the walk.
 */
using System;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.RestoreFromLostAndFound
{
    [DevTool("SIS", "Restore files from lost and found if all signatures match.")]
    public class RestoreFromLostAndFound
    {
        /// <summary>
        /// Root of the live SIS tree, relative to the mounted volume. Restored files land here
        /// under the same two directory names and file name they had in lost and found.
        /// </summary>
        private const string SisPath = "SIS";
        /// <summary>
        /// Lost-and-found copy of the SIS layout. Go expects two directory levels with the files
        /// below them, and HandleFile copies that relative part onto SisPath.
        /// </summary>
        private static readonly string lostAndFoundSisPath = StringUtils.ConcatPath("NonSis", "LostAndFound", "SIS");
        private readonly IFileSystem fileSystem;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (RestoreFromLostAndFound));

        public RestoreFromLostAndFound(IFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
        }

        /// <summary>
        /// Throws a plain Exception rather than SyntaxException, so Main prints the full exception
        /// and returns 1.
        /// </summary>
        private static void SanityValidatePath(IFileSystem fileSystem)
        {
            if (fileSystem.Exists(new FileProperties {path = SisPath}))
                return;
            throw new Exception(string.Format("Bad volume, can't find: '{0}'", SisPath));
        }

        private static void Usage()
        {
            Console.Out.WriteLine("Usage: {0} [Volume path]", typeof (RestoreFromLostAndFound).Name);
        }

        /// <summary>
        /// Exit codes are 0 after a completed walk, -1 when the argument count is wrong (usage and
        /// message printed), and 1 for any other exception.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                if (args.Length != 1)
                {
                    Usage();
                    throw new SyntaxException("Missing volume path");
                }
                IFileSystem nativeFileSystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
                // MountVolume returns the file system that all later paths are resolved against,
                // which is why the reference is replaced before being handed to the constructor.
                nativeFileSystem = VolumeMountingUtils.MountVolume(nativeFileSystem, args[0]);
                new RestoreFromLostAndFound(nativeFileSystem).Go();
                return 0;
            }
            catch (SyntaxException e)
            {
                Console.Out.WriteLine(e.Message);
                return -1;
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e);
                return 1;
            }
        }

        /*
         * Path looks like  "NonSIS\LostAndFound\SIS\10536981D85823820707F48C2731C71DF06E6B82\115C9F5C027634B2D79B44F8D81C37F2CDD52AD9\D9A7D4655D0F33AD44A0E4BF114E2C726222DA96D64C24F8BBD0649FE9E50D90  -  Copy (10)_2"
         */

        public void Go()
        {
            // Fails before any enumeration when the volume has no SIS root.
            SanityValidatePath(fileSystem);
            // Get the first stage folders
            foreach (FileEntryInfo directory in fileSystem.EnumerateDirectoryContents(lostAndFoundSisPath).Where(file => file.IsDir))
            {
                foreach (FileEntryInfo directory2 in fileSystem.EnumerateDirectoryContents(StringUtils.ConcatPath(lostAndFoundSisPath, directory.Name)).Where(file => file.IsDir))
                {
                    var contentToRestore = fileSystem.EnumerateDirectoryContents(StringUtils.ConcatPath(lostAndFoundSisPath, directory.Name, directory2.Name));

                    // Only plain files at the third level are restored; deeper directories are
                    // never entered.
                    foreach (FileEntryInfo directory3 in contentToRestore.Where(file => !file.IsDir))
                    {
                        HandleFile(directory, directory2, directory3);
                    }
                }
            }
        }

        private void HandleFile( FileEntryInfo firstDir, FileEntryInfo secondDir, FileEntryInfo sisFileEntry)
        {
            string sourceName = StringUtils.ConcatPath(lostAndFoundSisPath, firstDir.Name,secondDir.Name, sisFileEntry.Name);
            string destName = StringUtils.ConcatPath(SisPath, firstDir.Name, secondDir.Name, sisFileEntry.Name);
            // The path signature comes from names alone, so it can be built before the file is
            // opened. It is reused in the log messages.
            Signature pathSignature = GetFullSignature(firstDir, secondDir, sisFileEntry);
            try
            {
                // Verification throws on any disagreement, so MoveBackToSis is reached only for
                // files whose three signatures all match.
                VerifyAllSignaturesMatch(pathSignature, sourceName);

                MoveBackToSis(sourceName, destName);
            }
            catch (SignatureMismatchException)
            {
                logger.DebugFormat("Not restoring {0} as it's signatures doesn't match", pathSignature);
            }
            catch (SisHeaderMissingException e)
            {
                logger.DebugFormat("File: {0} doesn't have a valid SisHeader. exception: {1}", pathSignature, e);
            }
            catch (Exception e)
            {
                // Catch-all for open or read failures, so one unreadable file does not abort Go's
                // loop.
                logger.DebugFormat("File: {0}, exception: {1}", GetFullSignature(firstDir, secondDir, sisFileEntry), e);
            }
        }

        /// <summary>
        /// The stream is closed when the using block ends, before the caller moves the file. Both
        /// signatures are taken from the same open stream: first the signature stored with the
        /// file, then one calculated over its data.
        /// </summary>
        private void VerifyAllSignaturesMatch(Signature pathSignature, string sourcePath)
        {
            Signature fileSignature;
            Signature actualDataSignature;
            using (IFileStream stream = fileSystem.OpenFileRead(new FileProperties {path = sourcePath}))
            {
                fileSignature = stream.Signature;
                actualDataSignature = CalcDataSignature(stream);
            }
            // Both tests compare against the stored signature, so all three must be equal. For
            // example, a stored value equal to the data but different from the path still throws.
            if (!fileSignature.Equals(actualDataSignature) || !fileSignature.Equals(pathSignature))
                throw new SignatureMismatchException(fileSignature, actualDataSignature, "", pathSignature.ToString(), SignatureMismatchType.DataSignatureMismatch);
        }

        private Signature CalcDataSignature(IFileStream stream)
        {
            var sigCalc = new SignatureCalc() ;
            return sigCalc.CalculateSignature(stream);
        }

        /// <summary>
        /// Move failures are logged at debug level and swallowed. The file then stays in lost and
        /// found and HandleFile sees no error.
        /// </summary>
        private void MoveBackToSis(string source, string target)
        {
            try
            {
                fileSystem.MoveFile(new FileProperties{path = source}, target);
                
                logger.InfoFormat("Restored {0} to {1}", source, target);
            }
            catch (Exception ex)
            {
                logger.Debug(string.Format("Failed to restore {0}->{1}: ", source, target), ex);
            }
        }

        private Signature GetFullSignature(FileEntryInfo firstDir, FileEntryInfo secondDir, FileEntryInfo sisFileEntry)
        {
            // The names are joined with no separator. Directories "AB" and "CD" and file "EF" give
            // the string "ABCDEF", which is passed to Signature's string constructor.
            return new Signature(firstDir.Name + secondDir.Name + sisFileEntry.Name );
        }
    }
}
