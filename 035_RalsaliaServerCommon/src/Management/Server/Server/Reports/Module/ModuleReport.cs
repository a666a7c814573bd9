/*
 * Accumulates the module report that the dry-run reporter fills and then serializes. UpdateModule
 * receives one changed file with its new-image and Pvd-side version info and the programs owning
 * it. For each pairing of a Pvd program with an image program, it finds or creates a
 * ModuleConflict and adds an action whose operation compares the two versions. Pvds that could not
 * be compared go into three plain lists instead. The public lists are what gets serialized, and
 * the private sorted dictionary only finds existing conflicts.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using System.Xml.Serialization;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.Module
{
    public class ModuleReport : IModuleReport
    {
        public BaseImage TargetBaseImage { get; set; }
        public BaseImage TargetLayer { get; set; }
        public string Name { get; set; }
        public string User { get; set; }
        public string CreationDate { get; set; }
        public string CvdDescription { get; set; }

        [XmlArray]
        public List<ModuleConflict> ModuleConflicts { get; set; }

        [XmlArray]
        public List<ModuleItem> OsMismatchPvds { get; set; }

        [XmlArray]
        public List<ModuleItem> PvdsWithoutData { get; set; }

        [XmlArray]
        public List<ModuleItem> PvdsWithErrors { get; set; }

        /// <summary>
        /// Lookup only, keyed as built in GetConflict. ModuleConflicts keeps the conflicts in
        /// first-seen order.
        /// </summary>
        [XmlIgnore]
        private readonly SortedDictionary<string, ModuleConflict> moduleConflicts =
            new SortedDictionary<string, ModuleConflict>();

        public ModuleReport()
        {
            OsMismatchPvds = new List<ModuleItem>();
            PvdsWithoutData = new List<ModuleItem>();
            ModuleConflicts = new List<ModuleConflict>();
            PvdsWithErrors = new List<ModuleItem>();
        }

        /// <summary>
        /// For example, two Pvd programs and three Bi programs for a file not in the layer give six
        /// AddModuleAction calls. An empty program collection adds nothing.
        /// </summary>
        public void UpdateModule(ModuleItem item, string path, bool inLayer, FileVersionInfoWrapper biModule, FileVersionInfoWrapper currentModule, ICollection<AddRemoveProgram> biPrograms, ICollection<AddRemoveProgram> layerPrograms, ICollection<AddRemoveProgram> cvdPrograms)
        {
            foreach (var cvdProgram in cvdPrograms)
            {
                if (!inLayer)
                {
                    AddConflicts(cvdProgram, item, path, false, biModule, currentModule, biPrograms);
                }
                else
                {
                    AddConflicts(cvdProgram, item, path, true, biModule, currentModule, layerPrograms);
                }
            }
        }

        private void AddConflicts(AddRemoveProgram cvdProgram, ModuleItem item, string path, bool inLayer, FileVersionInfoWrapper biModule, FileVersionInfoWrapper currentModule, IEnumerable<AddRemoveProgram> imagePrograms)
        {
            foreach (var biProgram in imagePrograms)
            {
                GetConflict(biProgram, cvdProgram, inLayer)
                    .AddModuleAction(item, path, biModule, currentModule,
                                     Operation(currentModule, biModule));
            }
        }

        public void AddOsMismatchPvd(ModuleItem moduleItem)
        {
            OsMismatchPvds.Add(moduleItem);
        }

        public void AddPvdWithoutData(ModuleItem moduleItem)
        {
            PvdsWithoutData.Add(moduleItem);
        }

        public void AddPvdWithError(ModuleItem moduleItem)
        {
            PvdsWithErrors.Add(moduleItem);
        }

        private ModuleConflict GetConflict(AddRemoveProgram biProgram, AddRemoveProgram cvdProgram, bool inLayer)
        {
            // The key is the hash code of biProgram, "|", the hash code of cvdProgram, "|", then
            // "InLayer" or "InBase". The same program pair in base and layer therefore yields two
            // conflicts.
            var key = (biProgram.GetHashCode() + "|" + cvdProgram.GetHashCode() + "|" + (inLayer ? "InLayer" : "InBase"));
            if (!moduleConflicts.ContainsKey(key))
            {
                moduleConflicts[key] = new ModuleConflict(biProgram, cvdProgram, inLayer);
                ModuleConflicts.Add(moduleConflicts[key]);
            }
            return moduleConflicts[key];
        }

        /// <summary>
        /// The version comparison decides first, and any other comparison result falls through to
        /// the modify times. current is the Pvd-side info and bi the new image side, as
        /// UpdateModule passes them.
        /// </summary>
        private static ModuleOperation Operation(FileVersionInfoWrapper current, FileVersionInfoWrapper bi)
        {
            var compareResult = CompareVersions.Compare(current.FileVersion, bi.FileVersion);
            switch (compareResult)
            {
                case CompareVersions.Result.Downgrade:
                    return ModuleOperation.Downgrade;
                case CompareVersions.Result.MajorDowngrade:
                    return ModuleOperation.MajorDowngrade;
                case CompareVersions.Result.MajorUpgrade:
                    return ModuleOperation.MajorUpgrade;
                case CompareVersions.Result.Upgrade:
                    return ModuleOperation.Upgrade;
                default:
                    return CompareModificationTimes(current.ModifyTime, bi.ModifyTime);
            }
        }

        /// <summary>
        /// Converts both FILETIMEs to 64-bit counts. A newer image file gives Upgrade, an older one
        /// gives Downgrade, and equal times give Changed.
        /// </summary>
        private static ModuleOperation CompareModificationTimes(FILETIME current, FILETIME bi)
        {
            var currentModifyTime = TimeUtils.FileTimeToUlong(current);
            var biModifyTime = TimeUtils.FileTimeToUlong(bi);
            if (biModifyTime > currentModifyTime)
            {
                return ModuleOperation.Upgrade;
            }
            if (biModifyTime < currentModifyTime)
            {
                return ModuleOperation.Downgrade;
            }
            return ModuleOperation.Changed;
        }
    }
}
