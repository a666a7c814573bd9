/*
 * Presents a fixed list of names as one directory level whose entries are all subdirectories. It
 * uses the wrapped accessor only to resolve archive information and to classify paths it does not
 * list. PathTranslator creates one for the view's root and one for each multi-folder library root.
 */
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.UserProfiles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;

namespace Ralsalia.Management.Explorer.CvdExplorer
{
    /// <summary>
    /// This helper accessor provides access to a virtual directory that is being mapped to another directory.
    /// The only supported method is listing directories, other methods will throw an exception
    /// </summary>
    public class VirtualDirAccessor : IExplorerFileAccessor
    {
        private readonly IExplorerFileAccessor realAccessor;
        /// <summary>
        /// Names shown as subdirectories, in the order given; PathTranslator passes them sorted.
        /// </summary>
        private readonly List<string> directories;

        public VirtualDirAccessor(IExplorerFileAccessor realAccessor, List<string> directories)
        {
            this.realAccessor = realAccessor;
            this.directories = directories;
        }

        public ArchiveInfo ResolveArchiveInfo(Pvd cvd, ImageVersion version)
        {
            throw new InvalidOperationException();
        }

        public DirContentsWithArchiveInfo GetDirectoryContents(Pvd cvd, ImageVersion version, string path, string userSid)
        {
            // The path argument is not used: every call lists the same names, dated with the
            // archive time when an archive resolves, else the cvd's LastUploadTime, else
            // DateTime.MinValue.
            ArchiveInfo archive = realAccessor.ResolveArchiveInfo(cvd, version);
            DateTime modifyDate = archive != null ? archive.ArchiveTime : cvd.LastUploadTime ?? DateTime.MinValue;

            var result = new List<ManagementFileSystemElementInfo>();
            foreach (string file in directories)
            {
                result.Add(new ManagementDirectoryInfo { Name = file, Modified = modifyDate});
            }

            return new DirContentsWithArchiveInfo(archive, result);
        }

        public EntryType GetEntryType(Pvd cvd, ImageVersion version, string path, string userSid)
        {
            // The empty path and the listed names are reported as directories without asking the
            // real accessor; List.Contains compares exactly, so a name that differs only in case
            // is passed to the real accessor with every other path.
            if (path.Length == 0 || directories.Contains(path))
            {
                return EntryType.Directory;
            }
            return realAccessor.GetEntryType(cvd, version, path, userSid);
        }

        public Ralsalia.Common.FileSystem.IFileStream OpenFileStream(Pvd cvd, ImageVersion version, string path, string userSid)
        {
            throw new InvalidOperationException();
        }

        public ManagementFileInfo GetFileInfo(Pvd cvd, ImageVersion version, string path, string userSid)
        {
            throw new InvalidOperationException();
        }

        public IList<ExtendedArchiveInfo> GetCvdArchives(Pvd cvd)
        {
            throw new InvalidOperationException();
        }

        public IList<ExtendedUserProfileInfo> GetUserProfileInfos(Pvd cvd, ImageVersion version)
        {
            throw new InvalidOperationException();
        }
    }
}
