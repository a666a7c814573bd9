/*
 * Collects the results of comparing programs against a target set of image layers into seven
 * sorted tables. The tables are split by user versus managed programs and by install, upgrade,
 * downgrade or removal. Each recording method wraps its arguments in a ProgramListAction and adds
 * it to a ProgramListRow that ProgramRow finds or creates, so several actions for the same program
 * key merge into one row. The constructor fixes the report's name, user, creation date, type and
 * OS mismatch flag, while the layer and enforcement properties stay settable. Callers read the
 * results through the dictionary properties.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList
{
    public class ProgramListReport : IProgramListReport
    {
        /// <summary>
        /// Each of these properties returns the backing SortedDictionary itself, not a copy. Rows
        /// added later by the recording methods therefore appear in it, and a caller holding it can
        /// also change it.
        /// </summary>
        public IDictionary<AddRemoveProgram, IProgramListRow> UpgradedUserPrograms
        {
            get { return upgradedUserPrograms; }
        }

        public IDictionary<AddRemoveProgram, IProgramListRow> DowngradedUserPrograms
        {
            get { return downgradedUserPrograms; }
        }

        public IDictionary<AddRemoveProgram, IProgramListRow> RemovedUserPrograms
        {
            get { return removedUserPrograms; }
        }

        public IDictionary<AddRemoveProgram, IProgramListRow> InstalledManagedPrograms
        {
            get { return installedManagedPrograms; }
        }

        public IDictionary<AddRemoveProgram, IProgramListRow> UpgradedManagedPrograms
        {
            get { return upgradedManagedPrograms; }
        }

        public IDictionary<AddRemoveProgram, IProgramListRow> DowngradedManagedPrograms
        {
            get { return downgradedManagedPrograms; }
        }

        public IDictionary<AddRemoveProgram, IProgramListRow> RemovedManagedPrograms
        {
            get { return removedManagedPrograms; }
        }

        /// <summary>
        /// Layer and enforcement data stay publicly settable after construction, unlike the
        /// properties below, whose setters are private.
        /// </summary>
        public BaseImage TargetBaseLayer { get; set; }

        public BaseImage[] AddedLayers { get; set; }

        public BaseImage[] RemovedLayers { get; set; }

        public EnforceStatus Enforced { get; set; }

        public string Name { get; private set; }

        public string User { get; private set; }

        public DateTime CreationDate { get; private set; }

        public ProgramListReportType ReportType { get; private set; }

        public bool OsMismatch { get; private set; }

        /// <summary>
        /// Unlike the upgrade, downgrade and install methods, this one files the row under
        /// currentVersion instead of program, so all removals of the same installed version share
        /// one row.
        /// </summary>
        public void RemovedUserProgram(IProgramListItem pvd, AddRemoveProgram program,
            ProgramListOperation operation, AddRemoveProgram currentVersion, BaseImage layerToBlame)
        {
            IProgramListRow programListRow = ProgramRow(RemovedUserPrograms, currentVersion);
            programListRow.Add(new ProgramListAction(pvd, program, operation, currentVersion, layerToBlame));
        }

        /// <summary>
        /// Files the row under program. Two calls with equal program keys add both actions to one
        /// row, where a later action replaces an earlier one that came from an inventory item with
        /// the same name.
        /// </summary>
        public void UpgradedUserProgram(IProgramListItem pvd, AddRemoveProgram program,
            ProgramListOperation operation, AddRemoveProgram currentVersion, BaseImage layerToBlame)
        {
            IProgramListRow programListRow = ProgramRow(UpgradedUserPrograms, program);
            programListRow.Add(new ProgramListAction(pvd, program, operation, currentVersion, layerToBlame));
        }

        public void InstalledManagedProgram(IProgramListItem pvd, AddRemoveProgram program,
            ProgramListOperation operation, AddRemoveProgram currentVersion, BaseImage layerToBlame)
        {
            IProgramListRow programListRow = ProgramRow(InstalledManagedPrograms, program);
            programListRow.Add(new ProgramListAction(pvd, program, operation, currentVersion, layerToBlame));
        }

        public void DowngradedUserProgram(IProgramListItem pvd, AddRemoveProgram program,
            ProgramListOperation operation, AddRemoveProgram currentVersion, BaseImage layerToBlame)
        {
            IProgramListRow programListRow = ProgramRow(DowngradedUserPrograms, program);
            programListRow.Add(new ProgramListAction(pvd, program, operation, currentVersion, layerToBlame));
        }

        public void UpgradedManagedProgram(IProgramListItem pvd, AddRemoveProgram program,
            ProgramListOperation operation, AddRemoveProgram currentVersion, BaseImage layerToBlame)
        {
            IProgramListRow programListRow = ProgramRow(UpgradedManagedPrograms, program);
            programListRow.Add(new ProgramListAction(pvd, program, operation, currentVersion, layerToBlame));
        }

        public void DowngradedManagedProgram(IProgramListItem pvd, AddRemoveProgram program,
            ProgramListOperation operation, AddRemoveProgram currentVersion, BaseImage layerToBlame)
        {
            IProgramListRow programListRow = ProgramRow(DowngradedManagedPrograms, program);
            programListRow.Add(new ProgramListAction(pvd, program, operation, currentVersion, layerToBlame));
        }

        /// <summary>
        /// Like RemovedUserProgram, this keys by currentVersion, so removal rows are grouped by the
        /// version installed now.
        /// </summary>
        public void RemovedManagedProgram(IProgramListItem pvd, AddRemoveProgram program,
            ProgramListOperation operation, AddRemoveProgram currentVersion, BaseImage layerToBlame)
        {
            IProgramListRow programListRow = ProgramRow(RemovedManagedPrograms, currentVersion);
            programListRow.Add(new ProgramListAction(pvd, program, operation, currentVersion, layerToBlame));
        }
        
        /// <summary>
        /// SortedDictionary keeps rows ordered by the AddRemoveProgram key using its default
        /// comparer. Enumerating a table yields programs in that order, and keys that compare equal
        /// share one entry.
        /// </summary>
        private readonly SortedDictionary<AddRemoveProgram, IProgramListRow> upgradedUserPrograms =
            new SortedDictionary<AddRemoveProgram, IProgramListRow>();

        private readonly SortedDictionary<AddRemoveProgram, IProgramListRow> downgradedUserPrograms =
            new SortedDictionary<AddRemoveProgram, IProgramListRow>();
        
        private readonly SortedDictionary<AddRemoveProgram, IProgramListRow> removedUserPrograms =
            new SortedDictionary<AddRemoveProgram, IProgramListRow>();

        private readonly SortedDictionary<AddRemoveProgram, IProgramListRow> installedManagedPrograms =
            new SortedDictionary<AddRemoveProgram, IProgramListRow>();
        
        private readonly SortedDictionary<AddRemoveProgram, IProgramListRow> upgradedManagedPrograms =
            new SortedDictionary<AddRemoveProgram, IProgramListRow>();

        private readonly SortedDictionary<AddRemoveProgram, IProgramListRow> downgradedManagedPrograms =
            new SortedDictionary<AddRemoveProgram, IProgramListRow>();

        private readonly SortedDictionary<AddRemoveProgram, IProgramListRow> removedManagedPrograms =
            new SortedDictionary<AddRemoveProgram, IProgramListRow>();

        /// <summary>
        /// Stores every argument as given, without validation. The seven tables start empty and are
        /// filled only through the recording methods.
        /// </summary>
        public ProgramListReport(BaseImage targetBaseLayer, BaseImage[] addedLayers, BaseImage[] removedLayers,
            EnforceStatus enforced, string name, string user, DateTime creationDate, ProgramListReportType reportType,
            bool osMismatch)
        {
            TargetBaseLayer = targetBaseLayer;
            AddedLayers = addedLayers;
            RemovedLayers = removedLayers;
            Enforced = enforced;
            Name = name;
            User = user;
            CreationDate = creationDate;
            ReportType = reportType;
            OsMismatch = osMismatch;
        }

        /// <summary>
        /// Get-or-create: the first time a key appears, a new empty ProgramListRow is stored, and
        /// the stored row is returned in either case. For example, two UpgradedUserProgram calls
        /// with the same program create the row on the first call and add to that same row on the
        /// second.
        /// </summary>
        private static IProgramListRow ProgramRow(IDictionary<AddRemoveProgram, IProgramListRow> programs,
            AddRemoveProgram index)
        {
            if (!programs.ContainsKey(index))
                programs[index] = new ProgramListRow();

            return programs[index];
        }

        public int NumberOfCollections()
        {
            return 0;
        }
    }
}
