/*
 * Turns Windows paths into extended-length form starting with \\?\, or \\?\UNC\ for network
 * shares. GetPathType classifies the input, GetFullPath picks a prefix or the cached current
 * directory for that type and joins it with ConnectPath, and NormalizePath then resolves "." and
 * ".." segments, turns '/' into '\' and collapses repeated separators. InitBasePath must run
 * before GetFullPath is given a relative path, because it fills the static basePath that this case
 * prepends.
 */
using System;
using System.Text;
using System.IO;
using Ralsalia.Common.Win32Interop;

namespace Ralsalia.Common.FileSystem
{
    public static class PathOp
    {
        /// <summary>
        /// Its first RootPathLen (4) characters form the plain extended-length prefix; all
        /// UncPathLen (8) characters form the network-share prefix.
        /// </summary>
        const string RootPath = @"\\?\UNC\";
        const int RootPathLen = 4;
        const int UncPathLen = 8;
        enum PathType
        {
            Relative,
            Rooted,
            DriveLetter,
            DriveRooted,
            UNC,
            Full
        }
        static bool basePathInitialized = false;
        static string basePath;
        enum Dots
        {
            None,
            One,
            Two,
            Many
        }
        static readonly IWin32 win32 = Win32Real.CreateWin32();

        /// <summary>
        /// Looks only at the first three characters: "\\?" is Full, any other "\\" start is UNC, a
        /// single leading '\' is DriveRooted, and "X:\" or "X:/" is DriveLetter at exactly three
        /// characters and Rooted when longer. Anything else is Relative, including "", "C:",
        /// "C:foo" and a path starting with '/'.
        /// </summary>
        private static PathType GetPathType(string path)
        {
            int pathlen = path.Length;
            if (pathlen < 3)
            {
                if (pathlen < 1)
                {
                    return PathType.Relative;
                }
                else
                {
                    if (path[0] == '\\')
                    {
                        return PathType.DriveRooted;
                    }
                    else
                    {
                        return PathType.Relative;
                    }
                }
            }

            if (path[0] == '\\') //means a network path or a full path
            {
                if (path[1] == '\\')
                {
                    if (path[2] == '?')
                    {
                        return PathType.Full;
                    }
                    else
                    {
                        return PathType.UNC;
                    }

                }
                else
                {
                    return PathType.DriveRooted;
                }
            }

            if (path[1] == ':')   //means that the path starts with a driver letter
            {
                if (path[2] == '\\' || path[2] == '/')  //the path is rooted
                {
                    if (pathlen == 3)
                        return PathType.DriveLetter;

                    return PathType.Rooted;
                }
            }

            return PathType.Relative;
        }
        /// <summary>
        /// Keeps the first preLen characters (4 for Full, 2 for UNC, 3 for DriveLetter, none
        /// otherwise) and rebuilds the rest segment by segment. A '\' is written only after a
        /// non-empty segment, so a run of '\' or '/' becomes one '\'. A segment of exactly one or
        /// two dots is removed when its separator or the end arrives. Any other character sets the
        /// count to Many, so "..." stays an ordinary name.
        /// </summary>
        private static StringBuilder NormalizePath(string path)
        {
            StringBuilder fullPath = new StringBuilder(path.Length);
            PathType jutPathType = GetPathType(path);

            int i, preLen;

            switch (jutPathType)
            {
                case PathType.Full:
                    preLen = 4;
                    break;
                case PathType.UNC:
                    preLen = 2;
                    break;
                case PathType.DriveLetter:
                    preLen = 3;
                    break;
                default:
                    preLen = -1;
                    break;
            }

            for (i = 0; i < preLen; i++) // copy the '\\' or "C:" 
            {
                fullPath.Append(path[i]);
            }

            Dots levelsToMoveUp = Dots.None;
            bool dotsOn = false;

            for (; i < path.Length; i++)
            {
                if (path[i] == '\\' || path[i] == '/')
                {
                    if (dotsOn)
                    {
                        if ((int)levelsToMoveUp <= (int)Dots.Two)
                        {
                            MoveFewLevelsUpInDirectoryTree(preLen, fullPath, levelsToMoveUp);
                        }
                        else
                        {
                            fullPath.Append('\\'); //equal to Relative path
                        }
                        levelsToMoveUp = Dots.None;
                        dotsOn = false;
                    }
                }
                else
                {
                    if (path[i] == '.')
                    {
                        levelsToMoveUp++;
                    }
                    else
                    {
                        levelsToMoveUp = Dots.Many;
                    }
                    dotsOn = true;
                    fullPath.Append(path[i]);
                }
            }

            // Resolves a final dot segment that has no separator after it; None, which a trailing
            // separator leaves behind, makes the call a no-op.
            if ((int)levelsToMoveUp <= (int)Dots.Two)
            {
                MoveFewLevelsUpInDirectoryTree(preLen, fullPath, levelsToMoveUp);
            }

            return fullPath;
        }

        /// <summary>
        /// For each level, walks back to the previous '\' without going below nonReversibleTop,
        /// then keeps that '\' and cuts everything after it. Example with top 4: "\\?\C:\a\b\.."
        /// stops at index 10, then at index 8, and is cut to "\\?\C:\a\".
        /// </summary>
        private static void MoveFewLevelsUpInDirectoryTree(int nonReversibleTop, StringBuilder fullPath, Dots levelsToMoveUp)
        {
            int normalizedPathLen = fullPath.Length;

            for (; levelsToMoveUp > 0; levelsToMoveUp--)
            {
                while (normalizedPathLen > nonReversibleTop)
                {
                    if (fullPath[--normalizedPathLen] == '\\')
                        break;
                }
            }

            // Steps past the '\' the scan stopped on, so the result still ends with a separator;
            // there is no step when nothing is removed.
            if (normalizedPathLen < fullPath.Length)
                normalizedPathLen++;

            fullPath.Remove(normalizedPathLen, fullPath.Length - normalizedPathLen);
        }
        /// <summary>
        /// Copies baseLen characters of startPath, then len characters of path starting at offset.
        /// For UNC the offset of 2 drops the leading "\\", so "\\srv\share" becomes
        /// "\\?\UNC\srv\share".
        /// </summary>
        private static string ConnectPath(string startPath, int baseLen, string path, int len, int offset)
        {
            StringBuilder fullPath = new StringBuilder(startPath, 0, baseLen, baseLen + len - offset);
            return fullPath.Append(path, offset, len).ToString();
        }
        private static StringBuilder BasePath(int baseLen, string path)
        {
            StringBuilder fullPath = new StringBuilder(baseLen + path.Length);
            for (int i = 0; i < baseLen; i++)
                fullPath.Append(RootPath[i]);
            for (int i = 0; i < path.Length; i++)
                fullPath.Append(path[i]);
            return fullPath;

        }

        /// <summary>
        /// Runs only once: later calls return immediately, so a later change of the process's
        /// current directory is not picked up.
        /// </summary>
        public static void InitBasePath()
        {
            if (basePathInitialized)
                return;

            // The first call, made with no buffer, yields the size needed. A zero result is
            // treated as failure. So is a second result larger than the buffer, which means the
            // directory no longer fits.
            int buffLen = win32.GetCurrentDirectoryW(0, null);
            if (buffLen == 0)
            {
                throw new IOException("Failed getting current directory.");
            }

            StringBuilder buff = new StringBuilder(buffLen);
            int retLen = win32.GetCurrentDirectoryW(buffLen, buff);
            if (buffLen == 0 || retLen > buffLen)
            {
                throw new IOException("Failed getting current directory.");
            }
            string curDir = buff.ToString();
            PathType jutPathType = GetPathType(curDir);
            StringBuilder bp;
            switch (jutPathType)
            {
                case PathType.Rooted:
                case PathType.DriveLetter:
                    bp = BasePath(RootPathLen, curDir);
                    break;
                case PathType.UNC:
                    // The share path keeps its own "\\" after "\\?\UNC\"; NormalizePath collapses
                    // the extra separators when relative paths are later joined to it.
                    bp = BasePath(UncPathLen, curDir);
                    break;
                case PathType.Full:
                    bp = new StringBuilder(curDir);
                    break;
                case PathType.Relative:
                case PathType.DriveRooted:
                    throw new IOException("Failed converting current directory to full path.");
                default:
                    throw new IOException("Current dir has an unknown path type.");
            }

            // The trailing '\' lets a relative path be joined by plain concatenation.
            if (bp[bp.Length - 1] != '\\')
                bp.Append('\\');

            basePath = bp.ToString();
            basePathInitialized = true;
        }
        /// <summary>
        /// convert any kind of path into a full path
        /// </summary>
        /// <param name="path">input path that may be a full path or not</param>
        public static StringBuilder GetFullPath(string path)
        {
            PathType jutPathType = GetPathType(path);
            int end = path.Length;

            //trim the last '\\' char while not in C:\ case
            if (jutPathType != PathType.DriveLetter)
            {
                // The path must not be empty, since its last character is read here. Full paths
                // ignore end, so their trailing separator stays.
                if (path[end - 1] == '\\' || path[end - 1] == '/')
                    end--;
            }

            switch (jutPathType)
            {
                case PathType.Full:
                    return NormalizePath(path);

                case PathType.Rooted:
                case PathType.DriveLetter:
                    // Example: "C:\dir\" is trimmed to "C:\dir" and becomes "\\?\C:\dir".
                    return NormalizePath(ConnectPath(RootPath, RootPathLen, path, end, 0));

                case PathType.UNC:
                    return NormalizePath(ConnectPath(RootPath, UncPathLen, path, end - 2, 2));

                case PathType.Relative:
                    // Example: with basePath "\\?\C:\work\", the input "..\x" becomes "\\?\C:\x".
                    return NormalizePath(ConnectPath(basePath, basePath.Length, path, end, 0));

                case PathType.DriveRooted:
                    throw new NotImplementedException("Drive rooted paths are not supported.");
                default:
                    throw new ArgumentException("Invalid path.");
            }
        }
    }
}
