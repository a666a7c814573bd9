/*
 * Loads the files of one CVD's manifest into an ISis store, and visitors watch each stored file.
 * ProcessCvd checks the filter and opens the manifest through WasteTruck. It then calls
 * StartManifest on every visitor, walks the file nodes (pre-visitors, landfill.Add, post-visitors)
 * and finally calls EndManifest on every visitor. By default WasteTruck mounts the CVD's volume
 * under the storage root and reads its manifest, but it can be replaced. Visitors must be
 * registered before ProcessCvd to take part.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Server.Tools.NewHomeServerCvdReport.ManifestVisitors;
using Ralsalia.Server.Tools.NewHomeServerCvdReport.Sis;

namespace Ralsalia.Server.Tools.NewHomeServerCvdReport
{
    /// <summary>
    /// this class process cvds and skips if <param name="acceptanceCriterion"> returns false
    /// </summary>
    public class LandfillProcessor
    {
        /// <summary>
        /// Supplies a CVD's manifest; returning null makes ProcessCvd skip that CVD without any
        /// visitor calls.
        /// </summary>
        public interface IWasteSupplier
        {
            IStreamingManifest OpenManifest(long cvdId);
        }

        /// <summary>
        /// Public setter, so a supplier assigned after construction replaces the
        /// OneLayerManifestSupplier created by the constructor.
        /// </summary>
        public LandfillProcessor.IWasteSupplier WasteTruck
        {
            get;
            set;
        }

        private readonly ISis landfill;
        private readonly Predicate<long> acceptanceCriterion;

        /// <summary>
        /// Pre-visitors see each file before landfill.Add and post-visitors see it after; in every
        /// phase the pre list runs first.
        /// </summary>
        private readonly IList<IManifestVisitor> preSisUpdateScavenger = new List<IManifestVisitor>();
        private readonly IList<IManifestVisitor> postSisUpdateScavenger = new List<IManifestVisitor>();

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="sis"> The SIS database</param>
        /// <param name="sisPhysicalRoot"> The ralsalia storage path</param>
        /// <param name="cvdFilter"> Only cvds that return true will be loaded into the database </param>
        public LandfillProcessor(ISis sis, string sisPhysicalRoot, Predicate<long> cvdFilter)
        {
            landfill = sis;
            acceptanceCriterion = cvdFilter;
            WasteTruck = new OneLayerManifestSupplier(sisPhysicalRoot);
        }

        /// <summary>
        /// Appends in the given order, which becomes the visit order; a visitor passed twice is
        /// visited twice.
        /// </summary>
        public void RegisterPreProcessingVisitors(IEnumerable<IManifestVisitor> list)
        {
            foreach (var manifestVisitor in list)
            {
                preSisUpdateScavenger.Add(manifestVisitor);
            }
        }

        public void RegisterPostProcessingVisitors(IEnumerable<IManifestVisitor> list)
        {
            foreach (var manifestVisitor in list)
            {
                postSisUpdateScavenger.Add(manifestVisitor);
            }
        }

        public void ProcessCvd(long cvdId)
        {
            // The filter runs before the manifest is opened, so rejected ids never mount a volume.
            if (!acceptanceCriterion(cvdId))
                return;

            IStreamingManifest truckLoad = WasteTruck.OpenManifest(cvdId);
            if (truckLoad == null)
                return;

            // StartManifest must come before the content walk and EndManifest after it; an
            // exception from the walk leaves EndManifest uncalled.
            DetectNewTruck(cvdId);
            ScavengeTruckContent(cvdId, truckLoad);
            ForgetOldTruck();
        }

        private void ScavengeTruckContent(long cvdId, IEnumerable<ManifestNode> manifest)
        {
            foreach (ManifestNode node in manifest)
            {
                // Only file nodes that are not deletions are stored, which is why the cast to
                // FileEntry below is reached only for file entries.
                if (node.Type != EntryType.File || node.Operation == ManifestOperation.Delete)
                    continue;

                var fe = (FileEntry)node;
                foreach (IManifestVisitor manifestVisitor in preSisUpdateScavenger)
                {
                    manifestVisitor.Visit(fe);
                }

                // Each surviving file goes into the store under this CVD's id, between the two
                // visitor passes.
                landfill.Add((int)cvdId, fe);

                foreach (IManifestVisitor manifestVisitor in postSisUpdateScavenger)
                {
                    manifestVisitor.Visit(fe);
                }
            }
        }

        private void DetectNewTruck(long cvdId)
        {
            foreach (IManifestVisitor manifestVisitor in preSisUpdateScavenger)
            {
                manifestVisitor.StartManifest(cvdId);
            }

            foreach (IManifestVisitor manifestVisitor in postSisUpdateScavenger)
            {
                manifestVisitor.StartManifest(cvdId);
            }
        }

        private void ForgetOldTruck()
        {
            foreach (IManifestVisitor manifestVisitor in preSisUpdateScavenger)
            {
                manifestVisitor.EndManifest();
            }

            foreach (IManifestVisitor manifestVisitor in postSisUpdateScavenger)
            {
                manifestVisitor.EndManifest();
            }
        }

        private class OneLayerManifestSupplier : LandfillProcessor.IWasteSupplier
        {
            private readonly string storageRoot;

            public OneLayerManifestSupplier(string root)
            {
                this.storageRoot = root;
            }

            public IStreamingManifest OpenManifest(long cvdId)
            {
                // The same CVD id is wrapped as a PvdId, used both to mount its volume under
                // storageRoot and to open its file system, with no dedup index.
                PvdId pvdId = new PvdId(cvdId);
                IFlatteningFileSystem cvdFileSystem = CvdAccessor.CreateMachineFileSystem(
                    new NonClusteredServerCommonEnvironment(),
                    pvdId,
                    VolumeMountingUtils.MountVolumeOfCvd(storageRoot, pvdId),
                    (IDedupIndex)null);

                // Reads the entry named "manifest" through the layered opener and returns it as a
                // streaming manifest that ProcessCvd enumerates node by node.
                return ManifestUtils.GetBinaryStreamingManifest(cvdFileSystem.GetLayeredFileOpener(), "manifest");
            }
        }
    }
}
