/*
 * Answers directory listings, entry-type lookups and single-entry metadata requests by resolving a
 * path against a manifest supplied at construction. Each lookup calls manifest.GetNode and turns a
 * missing node into a FaultException that carries the caller's PvdId and the path. Listings then
 * pass the node's children through FilterAndConvertNodes, while single-entry lookups use
 * ToManagementFileInfo. The archive info argument is not used for any lookup; GetDirectoryContents
 * only copies it into its result, and the reported size is whatever the constructor was given.
 */
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.Signatures;
using Ralsalia.Management.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common;

namespace Ralsalia.Management.Explorer.CvdExplorer
{
    public class SimpleExplorerManifestAccessor : IExplorerManifestAccessor
    {
        private readonly IManifest manifest;
        private readonly long sizeHint;

        /// <summary>
        /// sizeHint is stored as given and returned unchanged by ManifestSize; nothing here
        /// measures the manifest.
        /// </summary>
        public SimpleExplorerManifestAccessor(IManifest manifest, long sizeHint)
        {
            this.manifest = manifest;
            this.sizeHint = sizeHint;
        }

        public Signature ManifestSignature
        {
            get
            {
                // The manifest must also implement IStreamingManifest, otherwise this cast throws
                // InvalidCastException.
                return ((IStreamingManifest)manifest).UniqueIdentifier;
            }
        }

        public long ManifestSize
        {
            get
            {
                return sizeHint;
            }
        }

        public DirContentsWithArchiveInfo GetDirectoryContents(Pvd cvd, ArchiveInfo archiveInfo, string path)
        {
            ManifestNode node = manifest.GetNode(path);
            // A file path cannot be listed, so it gets the same NodeNotFoundForPvd fault as a
            // missing path. It does so under the ManagementServerError major code, whereas
            // GetFileInfo and GetEntryType use ExplorerError.
            if ((node == null) || (node.Type == EntryType.File))
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(cvd.PvdId, Ralsalia.Common.Events.ServerEventMajorCode.ManagementServerError, Ralsalia.Common.Events.ServerEventMinorCode.NodeNotFoundForPvd, path));
            }
            
            return new DirContentsWithArchiveInfo(archiveInfo, FilterAndConvertNodes(node.Entries));
        }

        private static System.Collections.Generic.IList<ManagementFileSystemElementInfo> FilterAndConvertNodes(System.Collections.Generic.ICollection<ManifestNode> nodes)
        {
            // Capacity is the child count, but reparse-point children are dropped below, so the
            // list can come out shorter; for example, five children including one reparse point
            // yield four entries.
            var returnedInfo = new System.Collections.Generic.List<ManagementFileSystemElementInfo>(nodes.Count);
            foreach (ManifestNode node in nodes)
            {
                System.DateTime lastModified = ManifestUtils.FiletimeToDateTime(node.ModifyTime);
                if ((node.Attributes & System.IO.FileAttributes.ReparsePoint) == 0)
                {
                    ManagementFileSystemElementInfo info;
                    // Only file nodes are cast to FileEntry, so only they carry a data signature
                    // and size; every other type becomes a ManagementDirectoryInfo.
                    if (node.Type == EntryType.File)
                    {
                        var fileInfo = (FileEntry)node;
                        info = new ManagementFileInfo
                                   {
                                       Modified = lastModified,
                                       Name = node.Name,
                                       DataSignature = fileInfo.DataSignature,
                                       Size = fileInfo.Size
                                   };
                    }
                    else
                    {
                        info = new ManagementDirectoryInfo
                                   {
                                       Modified = lastModified,
                                       Name = node.Name
                                   };
                    }

                    // EfsUsers is filled with each user's SID string only when EfsInfo exists and
                    // is not marked corrupted; otherwise it is left as the info type initialises
                    // it.
                    if (node.EfsInfo != null && !node.EfsInfo.IsCorrupted)
                    {
                        info.EfsUsers  = new System.Collections.Generic.List<string>(node.EfsInfo.Users.Count);
                        foreach (EfsInfo.EfsUserInfo efsUserInfo in node.EfsInfo.Users)
                        {
                            info.EfsUsers.Add(efsUserInfo.Sid.Value);
                        }
                    }

                    returnedInfo.Add(info);
                }
            }
            return returnedInfo;
        }

        public ManagementFileInfo GetFileInfo(Pvd cvd, ArchiveInfo archiveInfo, string path)
        {
            ManifestNode node = manifest.GetNode(path);
            if (node == null)
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(cvd.PvdId, Ralsalia.Common.Events.ServerEventMajorCode.ExplorerError, Ralsalia.Common.Events.ServerEventMinorCode.NodeNotFoundForPvd, path));
            }
            return ToManagementFileInfo(node);
        }

        public EntryType GetEntryType(Pvd cvd, ArchiveInfo archiveInfo, string path)
        {
            ManifestNode node = manifest.GetNode(path);
            if (node == null)
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(cvd.PvdId, Ralsalia.Common.Events.ServerEventMajorCode.ExplorerError, Ralsalia.Common.Events.ServerEventMinorCode.NodeNotFoundForPvd, path));
            }
            return node.Type;
        }

        /// <summary>
        /// Unlike the listing path, this builds a ManagementFileInfo even for a directory, leaving
        /// its signature and size unset. Source is filled only when InBi is true and is null
        /// otherwise.
        /// </summary>
        private static ManagementFileInfo ToManagementFileInfo(ManifestNode node)
        {
            System.DateTime lastModified = ManifestUtils.FiletimeToDateTime(node.ModifyTime);
            var info = new ManagementFileInfo
                    {
                        Modified = lastModified,
                        Name = node.Name,
                        Source = node.InBi ? (int?)node.Source : null,
                    };
            if (node.Type == EntryType.File)
            {
                info.DataSignature = ((FileEntry)node).DataSignature;
                info.Size = ((FileEntry)node).Size;
            }

            return info;
        }
    }
}
