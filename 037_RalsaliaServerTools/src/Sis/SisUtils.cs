/*
 * Helpers shared by the SIS tools. FindSisRoot and ExtractInSisPath split a full path into a SIS
 * root and a path inside it, and TryFixRemotePath falls back to a path with an added extension
 * when the volume configuration asks for one. The rest check whether a service is running, open
 * and close the volume write lock under NonSis, and make names usable as file names.
 */
using System;
using System.Web;

using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Exceptions;

using Ralsalia.Server.Tools.Common;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Tools.Installation;

using System.ServiceProcess;
using Ralsalia.Server.Common;

using System.Text;

namespace Ralsalia.Server.Tools.Sis
{
    public static class SisUtils
    {

        /// <summary>
        /// Walks from fullPath upward until a folder holding a NonSis directory is found: for
        /// "/a/b/c" it checks "/a/b/c/NonSis", then "/a/b/NonSis", and so on. Returns null once
        /// GetParentPath yields null or empty.
        /// </summary>
        public static string FindSisRoot(IReadOnlyFileSystem fs, string fullPath)
        {
            string sisRoot = fullPath;

            while (!string.IsNullOrEmpty(sisRoot))
            {
                if (fs.IsDir(StringUtils.ConcatPath(sisRoot, "NonSis")))
                {
                    return sisRoot;
                }

                sisRoot = StringUtils.GetParentPath(sisRoot);
            }
            return null;
        }

        /// <summary>
        /// Cuts root.Length characters off the front without checking that root is a prefix: root
        /// "/a" and "/a/b/c" give "/b/c". A null root throws.
        /// </summary>
        public static string ExtractInSisPath(string fullSourcePath, string root)
        {
            return fullSourcePath.Substring(root.Length);
        }

        /// <summary>
        /// Returns the path unchanged when it exists. Otherwise it tries the path with the
        /// configured extension, which only a version 2 config with AddExtension enabled provides.
        /// When that also fails, the original path is returned.
        /// </summary>
        public static string TryFixRemotePath(string remotePath, MountedFileSystem mountedRoot, DedupFileSystem dedupFileSystem)
        {
            if (dedupFileSystem.Exists(new FileProperties { path = remotePath }))
            {
                return remotePath;
            }

            SisConfig sisConfig = VolumeMountingUtils.GetVolumeConfig(mountedRoot);
            if (sisConfig != null && sisConfig.Version == 2)
            {
                SisV2Config sisConfigV2 = (SisV2Config) sisConfig;
                if (sisConfigV2.AddExtension)
                {
                    try
                    {
                        string pathWithExtension = new ExtensionAddingPathConverter(sisConfigV2.Extension).Decode(remotePath);
                        if (dedupFileSystem.Exists(new FileProperties { path = pathWithExtension }))
                        {
                            return pathWithExtension;
                        }
                    }
                    catch (Exception e)
                    {
                        if (ExceptionUtils.IsExceptionFatal(e))
                        {
                            throw;
                        }
                    }
                }
            }
            return remotePath;
        }

        /// <summary>
        /// Any status other than Stopped counts as running, including pending states. Any
        /// exception, such as an unknown service name, yields false.
        /// </summary>
        public static bool IsRunning(string serviceName)
        {
            try
            {
                ServiceController service = new ServiceController(serviceName);
                return service.Status != ServiceControllerStatus.Stopped;
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The lock file path is relative to the given file system, so it must be rooted at the SIS
        /// root; the handle must be released with CloseLockHandle.
        /// </summary>
        public static WriteLockHandle GetLockHandle(IFileSystem sisFileSystem)
        {
            return new WriteLockHandle(sisFileSystem, StringUtils.ConcatPath("NonSis", "VolumeAccess.lock"));
        }

        public static void CloseLockHandle(WriteLockHandle lockHandle)
        {
            lockHandle.Dispose();
        }
        static readonly char[] illegalCharacters = { '\\'
                                            ,'/'
                                            ,':'
                                            ,'*'
                                            ,'?'
                                            ,'\"'
                                            ,'<'
                                            ,'>'
                                            ,'|' };
        /// <summary>
        /// Each listed character is replaced by a space, so length is kept: "a:b?c" becomes "a b
        /// c".
        /// </summary>
        public static string replaceIllegalFilenameCharacters(string name)
        {
            StringBuilder stringBuilder = new StringBuilder(name);
            foreach(Char c in illegalCharacters)
            {
                stringBuilder.Replace(c, ' ');
            }
            return stringBuilder.ToString();
        }
    }
}
