/*
 * Declares the program list report contracts. A census maps each add/remove program to the set of
 * items holding it. A report sorts programs into seven dictionaries of rows: user programs that
 * were upgraded, downgraded or removed, and managed programs that were installed, upgraded,
 * downgraded or removed. A report also carries the target base layer, the added and removed
 * layers, its enforcement state, type, creator, date and an OS mismatch flag. Each recording
 * method takes the item, the program, the operation, the current version and a layer to blame.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList
{
    public enum EnforceStatus
    {
        NotEnforced,
        Enforced,
        EnforcedWithMcleanup
    }

    public enum ProgramListReportType
    {
        CVD,
        Device,
        BaseImage
    }

    public interface IProgramListCensus
    {
        string User { get; }
        DateTime CreationDate { get; }
        string CvdDescription { get; }
        /// <summary>
        /// Each program maps to a HashSet, so adding the same item twice for one program keeps a
        /// single entry, as judged by the item's equality.
        /// </summary>
        IDictionary<AddRemoveProgram, HashSet<IProgramListItem>> Programs { get; }
        void Add(AddRemoveProgram program, IProgramListItem item);
    }

    public interface IProgramListReport
    {
        /// <summary>
        /// Keyed by program, so each dictionary holds one row per program; that row can collect
        /// actions from several items through its Add.
        /// </summary>
        IDictionary<AddRemoveProgram, IProgramListRow> UpgradedUserPrograms { get; }
        IDictionary<AddRemoveProgram, IProgramListRow> DowngradedUserPrograms { get; }
        IDictionary<AddRemoveProgram, IProgramListRow> RemovedUserPrograms { get; }
        IDictionary<AddRemoveProgram, IProgramListRow> InstalledManagedPrograms { get; }
        IDictionary<AddRemoveProgram, IProgramListRow> UpgradedManagedPrograms { get; }
        IDictionary<AddRemoveProgram, IProgramListRow> DowngradedManagedPrograms { get; }
        IDictionary<AddRemoveProgram, IProgramListRow> RemovedManagedPrograms { get; }

        BaseImage TargetBaseLayer { get; }
        BaseImage[] AddedLayers { get; }
        BaseImage[] RemovedLayers { get; }
        EnforceStatus Enforced { get; }
        string Name { get; }
        string User { get; }
        DateTime CreationDate { get; }
        ProgramListReportType ReportType { get; }
        bool OsMismatch { get; }

        /// <summary>
        /// Each of the seven recording methods matches one dictionary above by name, and all of
        /// them take the same five arguments.
        /// </summary>
        void RemovedUserProgram(IProgramListItem pvd, AddRemoveProgram program, ProgramListOperation operation, AddRemoveProgram currentVersion, BaseImage layerToBlame);
        void UpgradedUserProgram(IProgramListItem pvd, AddRemoveProgram program, ProgramListOperation operation, AddRemoveProgram currentVersion, BaseImage layerToBlame);
        void InstalledManagedProgram(IProgramListItem pvd, AddRemoveProgram program, ProgramListOperation operation, AddRemoveProgram currentVersion, BaseImage layerToBlame);
        void DowngradedUserProgram(IProgramListItem pvd, AddRemoveProgram program, ProgramListOperation operation, AddRemoveProgram currentVersion, BaseImage layerToBlame);
        void UpgradedManagedProgram(IProgramListItem pvd, AddRemoveProgram program, ProgramListOperation operation, AddRemoveProgram currentVersion, BaseImage layerToBlame);
        void DowngradedManagedProgram(IProgramListItem pvd, AddRemoveProgram program, ProgramListOperation operation, AddRemoveProgram currentVersion, BaseImage layerToBlame);
        void RemovedManagedProgram(IProgramListItem pvd, AddRemoveProgram program, ProgramListOperation operation, AddRemoveProgram currentVersion, BaseImage layerToBlame);

        /// <summary>
        /// Returns an int count of collections.
        /// </summary>
        int NumberOfCollections();
    }
}
