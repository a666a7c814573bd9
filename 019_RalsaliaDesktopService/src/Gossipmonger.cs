/*
 * Collects local desktop data and uploads each piece through the container's IGofer SetObject
 * under a fixed file name. Each of the two static entry points builds a fresh instance, which
 * fetches the gofer and the local manifest molder once. A full upload runs the basic set first and
 * the heavier items after it. Nothing here catches a GoferException, so the first failed upload
 * stops the ones after it. Whether a driver bundle was uploaded persists in volatile configuration
 * between runs.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class Gossipmonger
    {
        /// <summary>
        /// Full upload: the basic objects plus stenographer, file access list, prefetch stats, hard
        /// links, certificates and driver store.
        /// </summary>
        public static void UploadCvdObjects()
        {
            new Gossipmonger().UploadAllObjects();
        }

        public static void UploadBasicCvdObjects()
        {
            new Gossipmonger().UploadBasicObjects();
        }

        private readonly Ralsalia.Common.Logger.ILogger logger = Ralsalia.Common.Logger.LogFactory.GetLogger(typeof(Gossipmonger));
        /// <summary>
        /// Holds the DriverBundleUploaded flag that the driver store steps read and write.
        /// </summary>
        private IVolatileConfiguration configuration = T.Self.GetVolatileConfiguration();

        private IGofer gofer;
        private ILocalManifestMolder localMolder;

        private Gossipmonger()
        {
            this.gofer = T.Self.GetContainer().Gofer;
            this.localMolder = T.Self.GetLocalManifestMolder();

        }

        /// <summary>
        /// The upload order is fixed, and a failure in one step skips the steps after it.
        /// </summary>
        private void UploadBasicObjects()
        {
            logger.TraceFormat("UploadBasicObjects collecting basic objects");

            UploadMacroDictionary();
            UploadMachineInventory();
            UploadDllProductIdMap();
            UploadDesktopStatistics();
            UploadPstPartMap();
        }

        /// <summary>
        /// Skipped unless the intraPstDedup setting is on. Flattens the molder's path-to-parts
        /// dictionary into one entry per part, so a path with three parts produces three entries
        /// that carry the same path.
        /// </summary>
        private void UploadPstPartMap()
        {
            if (!T.Self.GetConfiguration().GetConfigBool("intraPstDedup"))
            {
                return;
            }

            // Needs the concrete LocalManifestMolder for PathToPstPartInfo; any other molder type
            // makes this cast throw InvalidCastException.
            Dictionary<string, List<PstPartInfo>> pathToPstInfo = ((LocalManifestMolder) T.Self.GetLocalManifestMolder()).PathToPstPartInfo;
            List<PathAndPstPartInfo> pathAndPstPartInfos = new List<PathAndPstPartInfo>();
            foreach (var pathListPair in pathToPstInfo)
            {
                foreach (var pstPartInfo in pathListPair.Value)
                {
                    pathAndPstPartInfos.Add(new PathAndPstPartInfo {Path = pathListPair.Key, PstPartInfo = pstPartInfo});
                }
            }

            gofer.SetObject("pstPartMap.xml", pathAndPstPartInfos);
        }

        private void UploadDesktopStatistics()
        {
            gofer.SetObject("desktopStatistics.xml", T.Self.GetDesktopStatistics().GetSerializableStatistics());
        }

        private void UploadAllObjects()
        {
            logger.TraceFormat("UploadAllObjects collecting all objects");

            UploadBasicObjects();

            logger.TraceFormat("UploadAllObjects collecting non-basic objects");

            UploadStenographer();
            UploadFileAccessList();
            UploadPrefetchStats();
            UploadHardLinkStore();
            UploadCertificates();
            UploadDriverStore();
        }

        private void UploadCertificates()
        {
            CertificateBundle certificateBundle = T.Self.CollectCertificateBundle();
            gofer.SetObject("certificateBundle.xml", certificateBundle);
        }

        /// <summary>
        /// Uploads when the upload manifest contains the DriverStore FileRepository folder, or when
        /// no bundle has been marked as uploaded yet; otherwise it does nothing.
        /// </summary>
        private void UploadDriverStore()
        {
            if (DriverStoreFolderChanged() || !DriverBundleUploaded())
            {
                DriverBundle driverBundle = T.Self.CollectDriverBundle();
                gofer.SetObject("driverBundle.xml", driverBundle);

                LogBook.LogObject("CvdObjects", driverBundle, "driverBundle.xml");
                // Set only after SetObject returns, since a failed upload throws before this line
                // and the next run then tries again.
                MarkDriverBundleWasUploaded();
            }
        }

        private bool DriverBundleUploaded()
        {
            bool defaultValue = false;
            return configuration.GetBoolValue("DriverBundleUploaded", defaultValue);
        }

        private void MarkDriverBundleWasUploaded()
        {
            configuration.SetBoolValue("DriverBundleUploaded", true);
        }

        /// <summary>
        /// Builds the FileRepository path under the system directory and checks whether the
        /// catalog's upload manifest has a node for it. If it does, the folder counts as changed.
        /// </summary>
        private bool DriverStoreFolderChanged()
        {
            string changed_dir = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.SystemDir), "\\DriverStore\\FileRepository");
            IStreamingManifest man = T.Self.GetManifestCatalog().UploadManifest;

            return PathInManifest(man, changed_dir);
        }

        private bool PathInManifest(IStreamingManifest manifest, string path)
        {
            return T.Self.GetNodeFromManifest(manifest, path) != null;
        }

        private void UploadStenographer()
        {
            T.Self.GetStenographer().Upload();
        }

        private void UploadPrefetchStats()
        {
            WindowsPrefetchStats prefetchStats = T.Self.CollectWindowsPrefetchStats();
            gofer.SetObject("windowsPrefetchStats.xml", prefetchStats);
        }

        private void UploadMachineInventory()
        {
            MachineInventory machineInventory = T.Self.CollectMachineInventory();
            gofer.SetObject("machineInventory.xml", machineInventory);
        }

        private void UploadDllProductIdMap()
        {
            DllProductId[] dllProductIdArray = T.Self.CollectDllProductIdsMap();
            gofer.SetObject("dllProductIds.xml", dllProductIdArray);
        }

        private void UploadFileAccessList()
        {
            IFileAccessAuditor accessAuditor = localMolder.FileAccessAuditor;
            if (accessAuditor == null)
            {
                logger.DebugFormat("No file access data to upload");
                return;
            }

            FileAccessList fileAccessList = accessAuditor.GetFileAccessList();
            // A null list is read as already uploaded, so nothing is sent.
            if (fileAccessList == null)
            {
                logger.DebugFormat("file access list was already uploaded");
                return;
            }

            logger.DebugFormat("Uploading recent file access list, {0} items", fileAccessList.Items.Length);
            gofer.SetObject("fileAccessList.xml", fileAccessList);
            // Cleared only after a successful upload; a throw from SetObject leaves the collected
            // accesses in place for the next try.
            accessAuditor.Clear();
        }

        private void UploadMacroDictionary()
        {
            IMacroExpander macroExpander = T.Self.CreateMacroExpander();
            gofer.SetObject("macroDictionary.xml", macroExpander.MacroDictionary);
        }

        private void UploadHardLinkStore()
        {
            IHardLinkSteward hardLinkSteward = localMolder.LocalHardLinkSteward;
            gofer.SetObject("hardLinkStore.xml", hardLinkSteward.GetCvdObject());
        }
    }
}
