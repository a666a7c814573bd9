/*
 * Builds program-change reports for one inventory item by comparing program lists from an old and
 * a new image stack (a base image plus ordered app layers) against a CVD program list. The private
 * constructor tags each program with the image it came from. It then builds three lists: the
 * changeset of programs the new stack brings in, and flattened old and new program lists where
 * upper layers override lower ones. Every list is filtered before use. Run then compares these
 * lists with the CVD list and sends install, upgrade, downgrade and remove events to the report
 * sink, in a fixed order.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList
{
    public class ProgramListReporter
    {
        /// <summary>
        /// Raw lists tagged with their source image; they are never filtered, unlike the derived
        /// lists below.
        /// </summary>
        private readonly List<AddRemoveProgramExtended> oldBiProgramList;
        private readonly List<AddRemoveProgramExtended> newBiProgramList;

        /// <summary>
        /// One inner list per layer, kept at the same index as its BaseImage in
        /// oldLayerImages/newLayerImages.
        /// </summary>
        private readonly List<List<AddRemoveProgramExtended>> oldLayerProgramList;
        private readonly List<List<AddRemoveProgramExtended>> newLayerProgramList;

        /// <summary>
        /// Reassigned by CleanProgramLists, so none of these four lists contain entries rejected by
        /// ShouldIgnoreProgram.
        /// </summary>
        private List<AddRemoveProgramExtended> cvdProgramList;
        private List<AddRemoveProgramExtended> changesetProgramList;
        private List<AddRemoveProgramExtended> oldProgramList;
        private List<AddRemoveProgramExtended> newProgramList;

        private BaseImage oldBaseImage;
        private BaseImage newBaseImage;
        private IList<BaseImage> oldLayerImages;
        private IList<BaseImage> newLayerImages;

        private EnforceStatus enforced;

        private readonly IProgramListReport report;
        private readonly ProgramListItem inventoryItem;

        /// <summary>
        /// The old lists, layers and old base image may be null, and null program lists become
        /// empty lists. newBaseImage must be non-null whenever enforced is not Enforced or
        /// EnforcedWithMcleanup, because BuildChangesetForNotEnforced dereferences it.
        /// </summary>
        private ProgramListReporter(IProgramListReport report, ProgramListItem inventoryItem, List<AddRemoveProgram> oldBiProgramList, List<List<AddRemoveProgram>> oldLayerProgramList, List<AddRemoveProgram> newBiProgramList, List<List<AddRemoveProgram>> newLayerProgramList, List<AddRemoveProgram> cvdProgramList, BaseImage oldBaseImage, BaseImage newBaseImage, IList<BaseImage> oldLayerImages, IList<BaseImage> newLayerImages, EnforceStatus enforced)
        {
            this.report = report;
            this.enforced = enforced;
            this.inventoryItem = inventoryItem;

            // Fields must be set before the Build calls below, which read them. The CVD list gets
            // a null source image, so its entries carry no image.
            this.oldBiProgramList = ConvertToExtended(oldBiProgramList, oldBaseImage);
            this.oldLayerProgramList = ConvertToExtended(oldLayerProgramList, oldLayerImages);
            this.newBiProgramList = ConvertToExtended(newBiProgramList, newBaseImage);
            this.newLayerProgramList = ConvertToExtended(newLayerProgramList, newLayerImages);
            this.cvdProgramList = ConvertToExtended(cvdProgramList, null);
            this.oldBaseImage = oldBaseImage;
            this.newBaseImage = newBaseImage;
            this.oldLayerImages = oldLayerImages;
            this.newLayerImages = newLayerImages;

            BuildChangesetProgramList();
            BuildUnitedProgramList();
            // Runs after both builds, so filtered entries cannot hide matching entries of lower
            // layers during Superimpose. They are dropped only from the final lists.
            CleanProgramLists();
        }

        private void CleanProgramLists()
        {
            changesetProgramList = CleanList(changesetProgramList);
            newProgramList = CleanList(newProgramList);
            oldProgramList = CleanList(oldProgramList);
            cvdProgramList = CleanList(cvdProgramList);
        }

        /// <summary>
        /// Returns a new list and leaves the input untouched. An empty input gives an empty list.
        /// </summary>
        private List<AddRemoveProgramExtended> CleanList(List<AddRemoveProgramExtended> list)
        {
            List<AddRemoveProgramExtended> cleaned = new List<AddRemoveProgramExtended>();
            foreach (AddRemoveProgramExtended program in list)
            {
                if (ShouldIgnoreProgram(program))
                    continue;
                cleaned.Add(program);
            }
            return cleaned;
        }

        private static bool ShouldIgnoreProgram(AddRemoveProgramExtended program)
        {
            return program.Program.IsMirageClient() || program.Program.IsUpdate();
        }

        /// <summary>
        /// Flattens each stack, so the old and new lists each hold the effective program set of
        /// that stack.
        /// </summary>
        private void BuildUnitedProgramList()
        {
            oldProgramList = SuperimposeLayers(oldBiProgramList, oldLayerProgramList);
            newProgramList = SuperimposeLayers(newBiProgramList, newLayerProgramList);
        }

        /// <summary>
        /// Under enforcement the changeset is the whole new stack. Otherwise it holds only what
        /// differs from the old stack.
        /// </summary>
        private void BuildChangesetProgramList()
        {
            if (enforced == EnforceStatus.Enforced
                || enforced == EnforceStatus.EnforcedWithMcleanup)
            {
                BuildChangesetForEnforced();
                return;
            }

            BuildChangesetForNotEnforced();
        }

        private void BuildChangesetForEnforced()
        {
            changesetProgramList = SuperimposeLayers(newBiProgramList, newLayerProgramList);
        }

        /// <summary>
        /// Example: the old and new base have the same ID, the old layers are {5} and the new
        /// layers are {5, 7}. The base programs are skipped and only layer 7's programs are
        /// superimposed, so the changeset is exactly layer 7's programs.
        /// </summary>
        private void BuildChangesetForNotEnforced()
        {
            changesetProgramList = new List<AddRemoveProgramExtended>();

            // Same base and no new layer IDs means nothing changed, so the changeset stays empty.
            if (oldBaseImage != null
                && newBaseImage.ID == oldBaseImage.ID
                && !HasAppLayersInChangeset())
            {
                return;
            }

            if (oldBaseImage == null || newBaseImage.ID != oldBaseImage.ID)
            {
                changesetProgramList.AddRange(newBiProgramList);
            }

            if (newLayerImages == null)
                return;

            // Relies on newLayerProgramList having an entry for each index of newLayerImages.
            // Layers are applied in order, so a later new layer overrides earlier ones.
            for (int i = 0; i < newLayerImages.Count; i++)
            {
                if (oldLayerImages == null
                    || !IsInLayerList(oldLayerImages, newLayerImages[i].ID))
                {
                    changesetProgramList = Superimpose(changesetProgramList, newLayerProgramList[i]);
                }
            }
        }

        /// <summary>
        /// Returns true when some new layer ID is missing from the old layers, and false when there
        /// are no new layers. Removed layers alone do not count.
        /// </summary>
        private bool HasAppLayersInChangeset()
        {
            bool hasOldAppLayers = oldLayerImages != null && oldLayerImages.Count != 0;
            bool hasNewAppLayers = newLayerImages != null && newLayerImages.Count != 0;

            if (!hasNewAppLayers)
            {
                return false;
            }

            if (hasNewAppLayers && !hasOldAppLayers)
            {
                return true;
            }

            foreach(BaseImage i in newLayerImages)
            {
                if (!IsInLayerList(oldLayerImages, i.ID))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Matches on ID only. The list must be non-null.
        /// </summary>
        private bool IsInLayerList(IList<BaseImage> baseImages, int id)
        {
            foreach (BaseImage image in baseImages)
            {
                if (image.ID == id)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Applies the upper layers bottom to top onto a copy of lower. Neither input is modified,
        /// and a null upper returns just the copy.
        /// </summary>
        private List<AddRemoveProgramExtended> SuperimposeLayers(List<AddRemoveProgramExtended> lower, List<List<AddRemoveProgramExtended>> upper)
        {
            List<AddRemoveProgramExtended> baseImage = new List<AddRemoveProgramExtended>(lower);
            if (upper == null) return baseImage;
            foreach (List<AddRemoveProgramExtended> appImage in upper)
            {
                baseImage = Superimpose(baseImage, appImage);
            }
            return baseImage;
        }

        /// <summary>
        /// Result order: every upper entry first, then the lower entries that have no SameProgram
        /// match in upper. Example: lower [A v1, B] and upper [A v2, C] give [A v2, C, B]. Only
        /// upper is searched, so duplicates within lower both survive.
        /// </summary>
        private List<AddRemoveProgramExtended> Superimpose(List<AddRemoveProgramExtended> lower, List<AddRemoveProgramExtended> upper)
        {
            List<AddRemoveProgramExtended> newOldinLayer = new List<AddRemoveProgramExtended>(upper);
            List<AddRemoveProgramExtended> uppersBase = new List<AddRemoveProgramExtended>();
            foreach (AddRemoveProgramExtended program in lower)
            {
                if (FindSameProgram(newOldinLayer, program) != -1) continue;
                uppersBase.Add(program);
            }
            newOldinLayer.AddRange(uppersBase);
            return newOldinLayer;
        }

        /// <summary>
        /// Compares a PVD's previous image stack with its new one. Enforcement decides whether the
        /// changeset is the whole new stack or just the difference.
        /// </summary>
        public ProgramListReporter(IProgramListReport report, PvdId pvdId, string pvdName, BaseImage oldBaseLayer, IList<BaseImage> oldAppLayers, List<AddRemoveProgram> oldBiProgramList, List<List<AddRemoveProgram>> oldLayersProgramList, List<AddRemoveProgram> biProgramList, List<List<AddRemoveProgram>> newLayersProgramList, List<AddRemoveProgram> cvdProgramList, BaseImage newBaseImage, IList<BaseImage> newLayerImages, EnforceStatus enforced)
            : this(report,
                new ProgramListItem(pvdId, pvdName),
                oldBiProgramList,
                oldLayersProgramList,
                biProgramList,
                newLayersProgramList,
                cvdProgramList,
                oldBaseLayer,
                newBaseImage,
                oldAppLayers,
                newLayerImages,
                enforced)
        { }

        /// <summary>
        /// No old stack and NotEnforced: the old base is null and the old layers are an empty list,
        /// so the changeset becomes the new base plus every new layer. No old list exists, so
        /// ReportRemovedPrograms reports nothing.
        /// </summary>
        public ProgramListReporter(IProgramListReport report, ContainerId containerId, string machineName, List<AddRemoveProgram> newBiProgramList, List<List<AddRemoveProgram>> addedLayerProgramList, List<AddRemoveProgram> cvdProgramList, BaseImage newBaseImage, IList<BaseImage> newLayerImages)
            : this(report, new ProgramListItem(containerId, machineName),
            null,
            null,
            newBiProgramList,
            addedLayerProgramList,
            cvdProgramList,
            null,
            newBaseImage,
            new List<BaseImage>(),
            newLayerImages,
            EnforceStatus.NotEnforced)
        { }

        /// <summary>
        /// Base-image-only comparison: the old base image's program list doubles as the CVD list,
        /// and there are no layers. The item is identified by the old base image, which must
        /// therefore be non-null.
        /// </summary>
        public ProgramListReporter(IProgramListReport report, BaseImage newBaseImage, BaseImage oldBaseImage, List<AddRemoveProgram> newBiProgramList, List<AddRemoveProgram> oldBiProgramList)
            : this(report,
                new ProgramListItem(oldBaseImage.GetImageIdentifier(), oldBaseImage.Name),
                oldBiProgramList,
                null,
                newBiProgramList,
                null,
                oldBiProgramList,
                oldBaseImage,
                newBaseImage,
                new List<BaseImage>(),
                new List<BaseImage>(),
                EnforceStatus.NotEnforced)
        { }

        private List<AddRemoveProgramExtended> ConvertToExtended(IEnumerable<AddRemoveProgram> addRemovePrograms, BaseImage layerToBlame)
        {
            List<AddRemoveProgramExtended> res = new List<AddRemoveProgramExtended>();
            if (addRemovePrograms == null)
                return res;

            foreach (AddRemoveProgram p in addRemovePrograms)
            {
                res.Add(new AddRemoveProgramExtended(p, layerToBlame));
            }
            return res;
        }

        /// <summary>
        /// layersToBlame is indexed in step with addRemovePrograms and must have at least as many
        /// entries whenever addRemovePrograms is non-null.
        /// </summary>
        private List<List<AddRemoveProgramExtended>> ConvertToExtended(IList<List<AddRemoveProgram>> addRemovePrograms, IList<BaseImage> layersToBlame)
        {
            List<List<AddRemoveProgramExtended>> res = new List<List<AddRemoveProgramExtended>>();
            if (addRemovePrograms == null)
                return res;

            for (int i = 0; i < addRemovePrograms.Count; i++)
            {
                res.Add(ConvertToExtended(addRemovePrograms[i], layersToBlame[i]));
            }
            return res;
        }

        /// <summary>
        /// Order of the report events: changed, removed, installed, then removals by cleanup. Each
        /// private method reads only the lists built in the constructor.
        /// </summary>
        public void Run()
        {
            ReportChangedPrograms();
            ReportRemovedPrograms();
            ReportInstalledManagedPrograms();
            ReportRemovedProgramsByMcleanup();
        }

        /// <summary>
        /// A changeset program with no SameProgram match in the CVD is reported as a managed
        /// install with no previous program.
        /// </summary>
        private void ReportInstalledManagedPrograms()
        {
            foreach (AddRemoveProgramExtended program in changesetProgramList)
            {
                if (FindSameProgram(cvdProgramList, program) < 0) //if new install
                {
                    report.InstalledManagedProgram(inventoryItem, program.Program, ProgramListOperation.Install, null, program.SourceImage);
                }
            }
        }

        /// <summary>
        /// Only under EnforcedWithMcleanup: CVD programs absent from the changeset are reported as
        /// removed user programs, carrying no source image.
        /// </summary>
        private void ReportRemovedProgramsByMcleanup()
        {
            if (enforced != EnforceStatus.EnforcedWithMcleanup)
            {
                return;
            }

            foreach (AddRemoveProgramExtended program in cvdProgramList)
            {
                if (FindSameProgram(changesetProgramList, program) < 0)
                {
                    report.RemovedUserProgram(inventoryItem, null, ProgramListOperation.Remove, program.Program, null);
                }
            }
        }

        /// <summary>
        /// A program present in the old stack but gone from the new one is reported only if the CVD
        /// still has it. If the CVD version equals the old version, it is a managed removal; if
        /// not, the user had changed it, so it is a user removal. Programs already gone from the
        /// CVD produce no event.
        /// </summary>
        private void ReportRemovedPrograms()
        {
            foreach (AddRemoveProgramExtended program in oldProgramList)
            {
                if (FindSameProgram(newProgramList, program) >= 0) //if entitlement equals
                    continue;

                int cvdProgramKey = FindSameProgram(cvdProgramList, program);
                if (cvdProgramKey >= 0) //if program is not part of the leftover 
                {
                    AddRemoveProgramExtended cvdProgram = cvdProgramList[cvdProgramKey];

                    CompareVersions.Result result = CompareVersions.Compare(cvdProgram.Program.DisplayVersion, program.Program.DisplayVersion);

                    if (result == CompareVersions.Result.Equal)
                    {
                        report.RemovedManagedProgram(inventoryItem, null, ProgramListOperation.Remove, cvdProgram.Program, program.SourceImage);
                    }
                    else
                    {
                        report.RemovedUserProgram(inventoryItem, null, ProgramListOperation.Remove, cvdProgram.Program, program.SourceImage);
                    }
                }
            }
        }

        /// <summary>
        /// Only programs the CVD already has at a different version reach ReportCvdProgramChange.
        /// Programs missing from the CVD are left to ReportInstalledManagedPrograms.
        /// </summary>
        private void ReportChangedPrograms()
        {
            foreach (AddRemoveProgramExtended program in changesetProgramList)
            {
                int cvdProgramKey = FindSameProgram(cvdProgramList, program);
                if (cvdProgramKey < 0)
                    continue;

                AddRemoveProgramExtended cvdProgram = cvdProgramList[cvdProgramKey];
                                
                CompareVersions.Result result = CompareVersions.Compare(cvdProgram.Program.DisplayVersion, program.Program.DisplayVersion);
                if (result == CompareVersions.Result.Equal)
                    continue;

                ReportCvdProgramChange(program, cvdProgram);
            }
        }

        /// <summary>
        /// The CVD copy is treated as managed only if the old stack had it at the same version. If
        /// the old stack lacked it or had another version, it is treated as a user program.
        /// </summary>
        private void ReportCvdProgramChange(AddRemoveProgramExtended changesetProgram, AddRemoveProgramExtended cvdProgram)
        {
            int oldProgramIndex = FindSameProgram(oldProgramList, cvdProgram);
            if (oldProgramIndex < 0)
            {
                ReportChangedUserProgram(cvdProgram, changesetProgram);
                return;
            }

            AddRemoveProgramExtended oldProgram = oldProgramList[oldProgramIndex];

            CompareVersions.Result result = CompareVersions.Compare(cvdProgram.Program.DisplayVersion, oldProgram.Program.DisplayVersion);
            if (result == CompareVersions.Result.Equal)
            {
                ReportChangedManagedProgram(cvdProgram, changesetProgram);
                return;
            }
            ReportChangedUserProgram(cvdProgram, changesetProgram);
        }

        /// <summary>
        /// The operation runs from the CVD version to the changeset version. Only upgrades and
        /// downgrades produce events. CalculateInstallOperation never returns Remove, and returns
        /// Install only for a null current program.
        /// </summary>
        private void ReportChangedManagedProgram(AddRemoveProgramExtended oldProgram, AddRemoveProgramExtended changesetProgram)
        {
            ProgramListOperation operation = CalculateInstallOperation(oldProgram.Program, changesetProgram.Program);

            switch (operation)
            {
                case ProgramListOperation.Unchanged:
                    break;
                case ProgramListOperation.Install:
                    break;
                case ProgramListOperation.Upgrade:
                case ProgramListOperation.MajorUpgrade:
                    report.UpgradedManagedProgram(inventoryItem, changesetProgram.Program, operation, oldProgram.Program, changesetProgram.SourceImage);
                    break;
                case ProgramListOperation.Remove:
                    break;
                case ProgramListOperation.Downgrade:
                case ProgramListOperation.MajorDowngrade:
                    report.DowngradedManagedProgram(inventoryItem, changesetProgram.Program, operation, oldProgram.Program, changesetProgram.SourceImage);
                    break;
            }
        }

        /// <summary>
        /// Same mapping as ReportChangedManagedProgram, but sent to the user-program callbacks.
        /// </summary>
        private void ReportChangedUserProgram(AddRemoveProgramExtended userProgram, AddRemoveProgramExtended changesetProgram)
        {
            ProgramListOperation operation = CalculateInstallOperation(userProgram.Program, changesetProgram.Program);

            switch (operation)
            {
                case ProgramListOperation.Unchanged:
                    break;
                case ProgramListOperation.Install:
                    break;
                case ProgramListOperation.Upgrade:
                case ProgramListOperation.MajorUpgrade:
                    report.UpgradedUserProgram(inventoryItem, changesetProgram.Program, operation, userProgram.Program, changesetProgram.SourceImage);
                    break;
                case ProgramListOperation.Remove:
                    break;
                case ProgramListOperation.Downgrade:
                case ProgramListOperation.MajorDowngrade:
                    report.DowngradedUserProgram(inventoryItem, changesetProgram.Program, operation, userProgram.Program, changesetProgram.SourceImage);
                    break;
            }
        }

        /// <summary>
        /// A null currentProgram means Install. Otherwise each CompareVersions result maps to the
        /// operation of the same name, and any other result throws.
        /// </summary>
        private static ProgramListOperation CalculateInstallOperation(AddRemoveProgram currentProgram, AddRemoveProgram newProgram)
        {
            if (currentProgram == null)
                return ProgramListOperation.Install;

            CompareVersions.Result compareResult = CompareVersions.Compare(currentProgram.DisplayVersion,
                newProgram.DisplayVersion);

            switch (compareResult)
            {
                case CompareVersions.Result.Equal:
                    return ProgramListOperation.Unchanged;
                case CompareVersions.Result.Upgrade:
                    return ProgramListOperation.Upgrade;
                case CompareVersions.Result.MajorUpgrade:
                    return ProgramListOperation.MajorUpgrade;
                case CompareVersions.Result.Downgrade:
                    return ProgramListOperation.Downgrade;
                case CompareVersions.Result.MajorDowngrade:
                    return ProgramListOperation.MajorDowngrade;
            }
            throw new System.Exception("Unknown compare result");
        }

        /// <summary>
        /// Linear scan that returns the index of the first entry whose program SameProgram-matches,
        /// or -1. Callers test only whether the result is below zero and never compare indexes.
        /// </summary>
        private static int FindSameProgram(List<AddRemoveProgramExtended> programList, AddRemoveProgramExtended program)
        {
            for (int i = 0; i < programList.Count; i++)
            {
                if (programList[i].Program.SameProgram(program.Program))
                    return i;
            }
            return -1;
        }
    }
}
