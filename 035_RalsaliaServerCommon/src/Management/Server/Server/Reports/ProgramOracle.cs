/*
 * Answers, for a DLL path, which programs from the new layers, the new base image and the CVD own
 * that DLL. Five inventories (CVD, base image, layer, old base image, old layer) are each loaded
 * into a path-to-product-ID map and a product-ID-to-program map, with case-insensitive keys. A CVD
 * answer keeps only programs not explained by any base or layer image, old or new.
 * AddRemoveProgram.Unknown stands in when a path has no known program.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports
{
    public class ProgramOracle : IProgramOracle
    {
        /// <summary>
        /// Each source has two maps: DLL path to a set of product IDs, and product ID to program.
        /// Sources whose opener is null keep empty maps.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> cvdPathToProductId = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AddRemoveProgram> cvdProductIdToPrograms = new Dictionary<string, AddRemoveProgram>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, HashSet<string>> biPathToProductId = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AddRemoveProgram> biProductIdToPrograms = new Dictionary<string, AddRemoveProgram>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, HashSet<string>> layerPathToProductId = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AddRemoveProgram> layerProductIdToPrograms = new Dictionary<string, AddRemoveProgram>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, HashSet<string>> oldBiPathToProductId = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AddRemoveProgram> oldBiProductIdToPrograms = new Dictionary<string, AddRemoveProgram>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, HashSet<string>> oldLayerPathToProductId = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AddRemoveProgram> oldLayerProductIdToPrograms = new Dictionary<string, AddRemoveProgram>(StringComparer.OrdinalIgnoreCase);
        private readonly IStorageWrapper storage;

        /// <summary>
        /// The CVD and base-image openers are always loaded. The old base, layer and old layer
        /// openers may be null, in which case every Ask against them yields only Unknown.
        /// </summary>
        public ProgramOracle(IStorageWrapper storage, IFileOpener cvdOpener, IFileOpener biOpener, IFileOpener layerOpener, IFileOpener oldBiOpener, IFileOpener oldLayerOpener)
        {
            this.storage = storage;
            Load(cvdOpener, cvdPathToProductId, cvdProductIdToPrograms);
            Load(biOpener, biPathToProductId, biProductIdToPrograms);
            if (oldBiOpener != null)
                Load(oldBiOpener, oldBiPathToProductId, oldBiProductIdToPrograms);
            if (layerOpener != null)
                Load(layerOpener, layerPathToProductId, layerProductIdToPrograms);
            if (oldLayerOpener != null)
                Load(oldLayerOpener, oldLayerPathToProductId, oldLayerProductIdToPrograms);
        }

        void Load(IFileOpener opener, Dictionary<string, HashSet<string>> productIds, Dictionary<string, AddRemoveProgram> programs)
        {
            LoadProductIds(productIds, storage.ReadDllProductIds(opener));
            LoadPrograms(programs, storage.ReadInventory(opener).AddRemovePrograms);
        }

        /// <summary>
        /// A null array is accepted, and entries with an empty product ID are skipped. A path
        /// listed several times collects all of its product IDs in one set.
        /// </summary>
        private static void LoadProductIds(Dictionary<string, HashSet<string>> pathToProductId, DllProductId[] productIds)
        {
            if (productIds == null)
                return;
            foreach (DllProductId iter in productIds)
            {
                if (String.IsNullOrEmpty(iter.ProductId))
                    continue;
                ProductIds(pathToProductId, iter.DllPath).Add(iter.ProductId);
            }
        }

        /// <summary>
        /// Creates the set on first use, so each path maps to exactly one shared set.
        /// </summary>
        private static HashSet<string> ProductIds(Dictionary<string, HashSet<string>> pathToProductId, string path)
        {
            if (!pathToProductId.ContainsKey(path))
            {
                pathToProductId[path] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            return pathToProductId[path];
        }

        /// <summary>
        /// The programs array is iterated without a null check. If two programs share a product ID,
        /// the later one replaces the earlier.
        /// </summary>
        private static void LoadPrograms(Dictionary<string, AddRemoveProgram> productIdToPrograms, AddRemoveProgram[] programs)
        {
            foreach (AddRemoveProgram iter in programs)
            {
                if (String.IsNullOrEmpty(iter.ProductId))
                    continue;
                productIdToPrograms[iter.ProductId] = iter;
            }
        }

        /// <summary>
        /// The layer and base-image answers are computed first because the CVD answer subtracts
        /// them.
        /// </summary>
        public void Ask(string dllPath, out ICollection<AddRemoveProgram> cvdPrograms, out ICollection<AddRemoveProgram> biPrograms, out ICollection<AddRemoveProgram> layerPrograms)
        {
            layerPrograms = Ask(dllPath, layerPathToProductId, layerProductIdToPrograms);
            biPrograms = Ask(dllPath, biPathToProductId, biProductIdToPrograms);
            cvdPrograms = AskForCvd(dllPath, biPrograms, layerPrograms);
        }

        /// <summary>
        /// Subtracts from the CVD answer every program also found in the current or old base image
        /// or layer, so the result holds only CVD-only programs. If all of them are subtracted, the
        /// result can be empty.
        /// </summary>
        private ICollection<AddRemoveProgram> AskForCvd(string dllPath, IEnumerable<AddRemoveProgram> biPrograms, IEnumerable<AddRemoveProgram> layerPrograms)
        {
            var oldBase = Ask(dllPath, oldBiPathToProductId, oldBiProductIdToPrograms);
            var oldLayer = Ask(dllPath, oldLayerPathToProductId, oldLayerProductIdToPrograms);
            var ignoredPrograms = IgnoredPrograms(biPrograms, oldBase, layerPrograms, oldLayer);
            var cvd = Ask(dllPath, cvdPathToProductId, cvdProductIdToPrograms);
            cvd.ExceptWith(ignoredPrograms);
            return cvd;
        }

        /// <summary>
        /// Unknown is removed so that it never cancels the CVD's own Unknown answer. A path unknown
        /// to the CVD therefore still returns Unknown.
        /// </summary>
        private static ICollection<AddRemoveProgram> IgnoredPrograms(IEnumerable<AddRemoveProgram> biPrograms, IEnumerable<AddRemoveProgram> oldBiPrograms, IEnumerable<AddRemoveProgram> layerPrograms, IEnumerable<AddRemoveProgram> oldLayerPrograms)
        {
            HashSet<AddRemoveProgram> set = new HashSet<AddRemoveProgram>(biPrograms);
            set.UnionWith(oldBiPrograms);
            set.UnionWith(layerPrograms);
            set.UnionWith(oldLayerPrograms);
            set.Remove(AddRemoveProgram.Unknown);
            return set;
        }

        /// <summary>
        /// Returns a fresh set on every call, so callers such as AskForCvd may modify it. Unknown
        /// is returned when the path is absent or when none of its product IDs maps to a loaded
        /// program.
        /// </summary>
        private static HashSet<AddRemoveProgram> Ask(string dllPath, Dictionary<string, HashSet<string>> pathToProductId, Dictionary<string, AddRemoveProgram> productIdToPrograms)
        {
            if (!pathToProductId.ContainsKey(dllPath))
                return new HashSet<AddRemoveProgram> { AddRemoveProgram.Unknown };
            var prodIds = pathToProductId[dllPath];
            var progSet = new HashSet<AddRemoveProgram>();
            foreach (string iter in prodIds)
            {
                if (!productIdToPrograms.ContainsKey(iter))
                    continue;
                progSet.Add(productIdToPrograms[iter]);
            }
            if (progSet.Count == 0)
                return new HashSet<AddRemoveProgram> { AddRemoveProgram.Unknown };
            return progSet;
        }
    }
}
