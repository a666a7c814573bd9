/*
 * Groups module actions under one pair of programs, one from the image side and one from the Pvd
 * side, plus whether the file lies in the layer. ModuleReport creates one instance per key and
 * calls AddModuleAction for each affected path. GetRow keeps one ModuleFile per path in first-seen
 * order. MaxOperation holds the highest operation value seen, and ConflictType classifies the pair
 * once.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using System.Xml.Serialization;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.Module
{
    public class ModuleConflict
    {
        public ModuleOperation MaxOperation { get; set; }
        public AddRemoveProgram BiProgram { get; set; }
        public AddRemoveProgram CvdProgram { get; set; }
        public bool InLayer { get; set; }
        [XmlArray]
        public List<ModuleFile> Files { get; set; }
        public ModuleConflictType ConflictType { get; set; }

        /// <summary>
        /// Path lookup for the entries in Files. Only the three-argument constructor sets it, so
        /// AddModuleAction needs an instance built that way.
        /// </summary>
        [XmlIgnore]
        private readonly IDictionary<string, ModuleFile> rows;

        public ModuleConflict() { }

        public ModuleConflict(AddRemoveProgram biProgram, AddRemoveProgram cvdProgram, bool inLayer)
        {
            MaxOperation = ModuleOperation.Unchanged;
            rows = new Dictionary<string, ModuleFile>();
            Files = new List<ModuleFile>();
            BiProgram = biProgram;
            CvdProgram = cvdProgram;
            // Computed once here from the two programs, so later changes to BiProgram or
            // CvdProgram leave ConflictType as it was.
            ConflictType = CalculateConflictType();
            InLayer = inLayer;
        }

        /// <summary>
        /// AddRemoveProgram.Unknown counts as an OS component. For example, an Unknown BiProgram
        /// with a real CvdProgram gives OSAndApplication, and two real programs with equal
        /// UpgradeCode give SameApplication.
        /// </summary>
        private ModuleConflictType CalculateConflictType()
        {
            var biIsOS = BiProgram == AddRemoveProgram.Unknown;
            var cvdIsOS = CvdProgram == AddRemoveProgram.Unknown;
            if (biIsOS && cvdIsOS)
            {
                return ModuleConflictType.OSComponent;
            }
            if (!biIsOS && cvdIsOS)
            {
                return ModuleConflictType.ApplicationAndOS;
            }
            if (biIsOS)
            {
                return ModuleConflictType.OSAndApplication;
            }
            if (BiProgram.UpgradeCode == CvdProgram.UpgradeCode)
            {
                return ModuleConflictType.SameApplication;
            }
            return ModuleConflictType.DifferentApplication;
        }

        public void AddModuleAction(ModuleItem item, string path, FileVersionInfoWrapper biInfo, FileVersionInfoWrapper info, ModuleOperation operation)
        {
            var action = new ModuleAction(item, info, operation);
            GetRow(path, biInfo).AddModuleAction(action);
            // Compares enum values, so the largest ModuleOperation value among all added actions
            // ends up in MaxOperation.
            if (action.Operation > MaxOperation)
            {
                MaxOperation = action.Operation;
            }
        }

        private ModuleFile GetRow(string path, FileVersionInfoWrapper biInfo)
        {
            if (!rows.ContainsKey(path))
            {
                // A new path is added to both the lookup and the serialized Files list, so they
                // stay in step. A repeated path reuses the first row, and its biInfo is ignored.
                rows[path] = new ModuleFile(biInfo, path);
                Files.Add(rows[path]);
            }
            return rows[path];
        }
    }
}
