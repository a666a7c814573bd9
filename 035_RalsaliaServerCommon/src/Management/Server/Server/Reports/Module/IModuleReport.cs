/*
 * Declares the module report contract. A report carries a title, a creator, a creation date kept
 * as a string, a CVD description, and a target base image and layer. It records, per module item
 * and path, the base-image and current file versions together with the base image, layer and CVD
 * program lists. Separate calls file a module item under OS mismatch, missing data or error. Two
 * enums name the kinds of operation and conflict.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Management.Server.Server.Modules.OfficeConflict;
using Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.Module
{
    /// <summary>
    /// Operations run from no change through upgrades, changes and downgrades to removal. Member
    /// order sets each name's number, so inserting or reordering members changes the values they
    /// map to.
    /// </summary>
    public enum ModuleOperation
    {
        Unchanged,
        MajorUpgrade,
        Upgrade,
        Changed,
        Downgrade,
        MajorDowngrade,
        Remove
    }

    public enum ModuleConflictType
    {
        SameApplication,
        DifferentApplication,
        OSComponent,
        ApplicationAndOS,
        OSAndApplication,
    }

    public interface IModuleReport
    {
        /// <summary>
        /// Gets or sets the Report title.
        /// </summary>
        string Name { get; set; }
        /// <summary>
        /// Gets or sets the report creator.
        /// </summary>
        string User { get; set; }
        /// <summary>
        /// Gets or sets the Report creation date.
        /// </summary>
        string CreationDate { get; set; }
        string CvdDescription { get; set; }
        BaseImage TargetBaseImage { get; set; }
        BaseImage TargetLayer { get; set; }
        void UpdateModule(ModuleItem item, string path, bool inLayer, FileVersionInfoWrapper biModule, FileVersionInfoWrapper currentModule, ICollection<AddRemoveProgram> biPrograms, ICollection<AddRemoveProgram> layerPrograms, ICollection<AddRemoveProgram> cvdPrograms);
        void AddOsMismatchPvd(ModuleItem moduleItem);
        void AddPvdWithoutData(ModuleItem moduleItem);
        void AddPvdWithError(ModuleItem moduleItem);
    }
}
