/*
 * Lists the entries of one directory as a lazy sequence, using FindFirstFile, FindNextFile and
 * FindClose on an IWin32Api. DirectoryEnumerable holds a directory path and a wildcard pattern,
 * "*" unless one is given. Each GetEnumerator call hands out a new DirectoryEnumerator, so the
 * sequence can be enumerated again from the start. The enumerator opens its search handle on the
 * first MoveNext, steps with FindNextFile after that, skips the "." and ".." entries, and releases
 * the handle in Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Ralsalia.Common;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class DirectoryEnumerable : IEnumerable<Win32Defs.FileSystemEntryInfo>
    {
        public DirectoryEnumerable(string path)
        {
            this.path = path;
            suffix = "*";
        }

        public DirectoryEnumerable(string path, string suffix)
        {
            this.path = path;
            this.suffix = suffix;
        }

        private string path;
        private string suffix;

        public IEnumerator<Win32Defs.FileSystemEntryInfo> GetEnumerator()
        {
            return new DirectoryEnumerator(path, suffix);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class DirectoryEnumerator : IEnumerator<Win32Defs.FileSystemEntryInfo>
    {
        private IWin32Api theApi;

        private string thePath;

        private Win32Defs.FileSystemEntryInfo currentEntryInfo;

        private bool first = true;

        /// <summary>
        /// Holds the search handle between MoveNext calls. InvalidHandleValue means no handle is
        /// open.
        /// </summary>
        private IntPtr currentEntryHandle = Win32.InvalidHandleValue;

        public DirectoryEnumerator(string path, string suffix)
        {
            theApi = T.Self.GetWin32Api();
            // The search pattern is the path joined with the suffix, for example a folder with
            // "*.log" to list only log files.
            thePath = PathUtils.FullPath(path, suffix);
            first = true;
        }

        public void Dispose()
        {
            CloseHandle();
        }

        public bool MoveNext()
        {
            // Loops because the dot entries must be skipped, so a directory holding only "." and
            // ".." yields nothing.
            while (NextValidEntry())
            {
                if (!IsDotDirectory())
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsDotDirectory()
        {
            return currentEntryInfo.cFileName == "." || currentEntryInfo.cFileName == "..";
        }

        private bool NextValidEntry()
        {
            if (first)
            {
                first = false;
                currentEntryHandle = theApi.FindFirstFile(thePath, out currentEntryInfo);
                if (currentEntryHandle != Win32.InvalidHandleValue)
                {
                    return true;
                }
                // On the first call, a missing file or directory ends the sequence with no items.
                // Any other failure throws a Win32Exception built from the last Win32 error.
                if (T.Self.GetLastWin32Error() != Win32Error.FileNotFound
                    && T.Self.GetLastWin32Error() != Win32Error.PathNotFound)
                {
                    throw new Win32Exception();
                }
                return false;
            }
            if (theApi.FindNextFile(currentEntryHandle, out currentEntryInfo))
            {
                return true;
            }
            var error = T.Self.GetLastWin32Error();
            // NoMoreFiles is the normal end of the listing, and other errors throw. The handle
            // stays open until Dispose, which foreach calls.
            if (error != Win32Error.NoMoreFiles)
            {
                throw new Win32Exception(error);
            }
            return false;
        }

        public void Reset()
        {
            throw new System.NotImplementedException();
        }

        private void CloseHandle()
        {
            if (currentEntryHandle == Win32.InvalidHandleValue)
            {
                return;
            }
            theApi.FindClose(currentEntryHandle);
            // Resetting to InvalidHandleValue makes a second Dispose call do nothing.
            currentEntryHandle = Win32.InvalidHandleValue;
        }

        public Win32Defs.FileSystemEntryInfo Current
        {
            get { return currentEntryInfo; }
        }

        object System.Collections.IEnumerator.Current
        {
            get { return Current; }
        }
    }
}
