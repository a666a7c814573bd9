/*
 * Walks directory trees depth-first with a stack. It collects lowercased full paths of files and
 * directories into sets and adds each file's size to the progress token. The sets belong to the
 * instance and are never cleared, so results build up across calls. Glance() walks each path in
 * the volumes set and returns the files set itself.
 */
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using FileSystemEntryInfo = Ralsalia.Desktop.Common.Win32Defs.FileSystemEntryInfo;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class DiskGlancer : IDiskGlancer
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(DiskGlancer));

        private Stack<String> stack = new Stack<string>();
        private IProgressToken progressToken;
        private HashSet<String> volumes = new HashSet<String>();
        private HashSet<String> files = new HashSet<String>();
        private HashSet<String> directories = new HashSet<String>();

        public DiskGlancer(IProgressToken progressToken)
        {
            this.progressToken = progressToken;
        }

        public HashSet<string> Glance()
        {
            foreach (var volume in volumes)
            {
                logger.DebugFormat("Glancing at volume {0}", volume);
                Glance(volume);
            }

            logger.DebugFormat("Glance completed.");

            return files;
        }

        /// <summary>
        /// The out parameters receive the instance's own sets, not copies, so later walks on this
        /// instance keep changing them.
        /// </summary>
        public void GlancePath(String path, out HashSet<String> directories, out HashSet<String> files)
        {
            Glance(path);
            directories = this.directories;
            files = this.files;
        }

        private void Glance(String path)
        {
            // Lowercasing every path makes the sets merge paths that differ only in letter case.
            stack.Push(path.ToLowerInvariant());

            while (stack.Count > 0)
            {
                String where = stack.Pop();
                SafeScanDir(where);
            }
        }

        /// <summary>
        /// A Win32Exception in one directory is logged at trace level and the walk continues with
        /// the remaining stacked directories. Entries already read from that directory stay in the
        /// sets.
        /// </summary>
        private void SafeScanDir(String where)
        {
            try
            {
                ScanDir(where);
            }
            catch (Win32Exception e)
            {
                logger.TraceFormat("Error while scanning: {0} ({1})", where, e.Message);
            }
        }

        private void ScanDir(String where)
        {
            String path;
            foreach (FileSystemEntryInfo entry in T.Self.GetDirectoryEnumerable(where))
            {
                path = PathUtils.FullPath(where, entry.cFileName).ToLowerInvariant();
                if (IsFile(entry))
                {
                    files.Add(path);
                    progressToken.ByteCount += FileSize(entry);
                }
                else
                {
                    directories.Add(path);
                    if (!IsReparse(entry))
                    {
                        stack.Push(path);
                    }
                }
            }
        }

        private ulong FileSize(FileSystemEntryInfo entry)
        {
            // Combines the 32-bit halves: high 2 and low 0 give 8589934592.
            return (((ulong)entry.nFileSizeHigh) << 32) | entry.nFileSizeLow;
        }

        private bool IsFile(FileSystemEntryInfo entry)
        {
            // 0x10 is the Win32 directory attribute bit; any entry without it counts as a file.
            return (entry.dwFileAttributes & 0x10u) == 0;
        }

        private bool IsReparse(FileSystemEntryInfo entry)
        {
            // 0x400 is the Win32 reparse point attribute; such directories are listed but not
            // descended.
            return (entry.dwFileAttributes & 0x400u) != 0;
        }
    }
}
