/*
 * Computes how compliant a device's CVD is with a stack of base image layers. It reads the CVD's
 * machine inventory, reads each layer's inventory from that layer's own file system, and folds the
 * layer program lists together in list order with Superimpose. The combined list and the CVD's
 * programs then go to CompliancePercentageCalculator. Filtered program arrays are cached per layer
 * Guid in an instance dictionary guarded by a lock, so later calls skip deserializing the same
 * layer again.
 */
namespace Ralsalia.Server.Server
{
    using System.Collections.Generic;

    using Ralsalia.Common;
    using Ralsalia.Common.ConfigEnvironments;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Server.Common;

    public class ComplianceCalculator : IComplianceCalculator
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ComplianceCalculator));
        /// <summary>
        /// Holds filtered program arrays keyed by layer Guid. Nothing shown removes entries, and
        /// each array keeps the filtering that uiaCompliance gave it when it was first built.
        /// </summary>
        private readonly Dictionary<long, AddRemoveProgram[]> biProgramsCache = new Dictionary<long, AddRemoveProgram[]>();

        private readonly object padlock = new object();

        /// <summary>
        /// layerIds and layerFileSystems are read by the same index, so layerFileSystems needs at
        /// least layerIds.Count entries; a null layer id adds nothing.
        /// </summary>
        public int CalculateCompliance(ICvdAccessor cvdAccessor, IList<ImageIdentifier> layerIds, IList<IFileSystem> layerFileSystems)
        {
            var cvdInventory = GetCvdInventory(cvdAccessor);
            // With no CVD inventory the result is 0, and no layer is read.
            if (cvdInventory == null)
            {
                logger.TraceFormat("cvd {0} MachineInventory is empty", cvdAccessor.Info.PvdId);
                return 0;
            }

            // Starts empty, so the first layer's programs are superimposed onto nothing.
            var combinedPrograms = new AddRemoveProgram[0];
            for (var layerIndex = 0; layerIndex < layerIds.Count; layerIndex++)
            {
                var biPrograms = GetBiPrograms(layerIds[layerIndex], layerFileSystems[layerIndex]);
                combinedPrograms = AddRemoveProgram.Superimpose(combinedPrograms, biPrograms);
            }

            logger.TraceFormat("cvd {0} combinedPrograms {1} cvdInventory.AddRemovePrograms {2} ", cvdAccessor.Info.PvdId, string.Join<AddRemoveProgram>("\n", combinedPrograms), string.Join<AddRemoveProgram>("\n", cvdInventory.AddRemovePrograms));
            return CompliancePercentageCalculator.CalculateCompliancePercentage(combinedPrograms, cvdInventory.AddRemovePrograms);
        }

        /// <summary>
        /// Deduplicates by name and version through a HashSet. Add ignores later duplicates, so the
        /// first occurrence wins. When removeUpdates is set, updates and Mirage client entries are
        /// dropped. Null input gives an empty array, and the output order follows the set's
        /// enumeration rather than the input order.
        /// </summary>
        private static AddRemoveProgram[] CreateBiHash(IEnumerable<AddRemoveProgram> biPrograms, bool removeUpdates = true)
        {
            var result = new HashSet<AddRemoveProgram>(new AddRemoveProgramComparer());
            if (biPrograms == null)
            {
                return new AddRemoveProgram[0];
            }

            foreach (var program in biPrograms)
            {
                if (removeUpdates && program.IsUpdate())
                {
                    continue;
                }

                if (removeUpdates && program.IsMirageClient())
                {
                    continue;
                }

                result.Add(program);
            }

            var arrResult = new AddRemoveProgram[result.Count];
            result.CopyTo(arrResult);
            return arrResult;
        }

        /// <summary>
        /// The lock is held only while touching the dictionary, so deserialization does not block
        /// other callers. Two threads can both miss, both load, and the later write overwrites the
        /// earlier. A missing inventory returns an empty array without caching it, so it is read
        /// again next time.
        /// </summary>
        private AddRemoveProgram[] GetBiPrograms(ImageIdentifier biId, IFileSystem localFileSystem)
        {
            if (biId == null)
            {
                return new AddRemoveProgram[0];
            }

            var uiaCompliance = ConfigEnvironment.GetConfigBool("uiaCompliance", false);

            AddRemoveProgram[] biPrograms;
            lock (this.padlock)
            {
                if (biProgramsCache.TryGetValue(biId.Guid, out biPrograms))
                {
                    return biPrograms;
                }
            }

            var biInventory = GetBiInventory(localFileSystem);
            if (biInventory == null)
            {
                logger.TraceFormat("bi MachineInventory is empty for bi {0}", biId);
                return new AddRemoveProgram[0];
            }

            // With uiaCompliance on, removeUpdates is false, so updates and client entries stay in
            // the layer list.
            biPrograms = CreateBiHash(biInventory.AddRemovePrograms, !uiaCompliance);
            lock (this.padlock)
            {
                biProgramsCache[biId.Guid] = biPrograms;
            }

            return biPrograms;
        }

        /// <summary>
        /// Reads the same relative inventory path as GetCvdInventory, but from the layer's file
        /// system.
        /// </summary>
        private static MachineInventory GetBiInventory(IFileSystem localFileSystem)
        {
            var inventoryPath = StaticUtils.ConstructCvdObjectPath("machineInventory.xml");
            return localFileSystem.XmlDeserializeObject<MachineInventory>(inventoryPath);
        }

        /// <summary>
        /// The CVD inventory comes from the machine file system's temp file system.
        /// </summary>
        private static MachineInventory GetCvdInventory(ICvdAccessor cvdAccessor)
        {
            var inventoryPath = StaticUtils.ConstructCvdObjectPath("machineInventory.xml");
            return cvdAccessor.MachineFileSystem.GetTempFileSystem().XmlDeserializeObject<MachineInventory>(inventoryPath);
        }
    }
}
