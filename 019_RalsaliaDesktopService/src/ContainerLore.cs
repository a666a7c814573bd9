/*
 * Answers yes/no questions about a container by comparing its local and server PVD descriptions,
 * testing their action flag bits, and reading the shared marquee state of any download or upload
 * in flight. Most predicates are small comparisons of identifiers, machine versions or single
 * flags, and many build on one another; for example, restore needs rest on PVD id and machine
 * version changes. GetOperationMajorCode walks these predicates in a fixed priority order to pick
 * the major event code that names the current work. The class keeps no state of its own: the
 * marquee, configuration and manifest catalog are fetched on every call, so each answer reflects
 * the moment it is asked.
 */
using System;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using static Ralsalia.Desktop.Common.EventCodes;

namespace Ralsalia.Desktop.Service
{
    public static class ContainerLore
    {
        /// <summary>
        /// Returns true when the server's PVD id differs from the local one or the server's machine
        /// version is newer. A server machine version equal to ImageVersionOne returns false first,
        /// whatever has changed.
        /// </summary>
        public static bool NeedRestore(IContainer container)
        {
            // Workaround until the server returns PVD for image version one.
            if (container.ServerCvd.MachineVersion == PvdInfo.ImageVersionOne)
            {
                return false;
            }

            return PvdHasChanged(container);
        }

        public static bool PvdHasChanged(IContainer container)
        {
            // Either condition is enough; for example, an unchanged PVD id with local version 3
            // and server version 4 gives true.
            return NewServerPvd(container) || NewServerMachineVersion(container);
        }

        public static bool NewServerPvd(IContainer container)
        {
            // Equals is called on the local id, so LocalCvd.PvdId must be non-null for this to
            // return a result.
            return !container.LocalCvd.PvdId.Equals(container.ServerCvd.PvdId);
        }

        public static bool NewServerMachineVersion(IContainer container)
        {
            // Only a strictly newer server version counts; an older one is reported separately by
            // OldServerMachineVersion.
            return container.LocalCvd.MachineVersion < container.ServerCvd.MachineVersion;
        }

        public static bool NeedRestoreUserData(IContainer container)
        {
            return HasActionFlag(container.ServerCvd, ActionFlags.InPlaceUserRestore);
        }

        public static bool OldServerMachineVersion(IContainer container)
        {
            // True only when the PVD id is unchanged and the server version is lower. For example,
            // local 5 and server 4 with the same id gives true; differing ids give false whatever
            // the versions are.
            return container.LocalCvd.PvdId.Equals(container.ServerCvd.PvdId) &&
                container.ServerCvd.MachineVersion < container.LocalCvd.MachineVersion;
        }

        public static bool ServerHasImage(IContainer container)
        {
            // Either a pending base image identifier other than the invalid marker, or at least
            // one pending layer, counts as an image on the server.
            return ServerHasBi(container) || ServerHasLayers(container);
        }

        public static bool ServerHasBi(IContainer container)
        {
            return container.ServerCvd.PendingBaseImageIdentifier != PvdInfo.InvalidImageIdentifier;
        }

        private static bool ServerHasLayers(IContainer container)
        {
            // A null layer array and an empty one are both treated as having no layers.
            return container.ServerCvd.PendingLayers != null && container.ServerCvd.PendingLayers.Length > 0;
        }

        public static bool NeedToDownloadImage(IContainer container)
        {
            // A pending migration on the server suppresses the download need even when layer
            // changes would otherwise apply.
            if (IsPendingMigration(container.ServerCvd))
            {
                return false;
            }

            return T.Self.ShouldPerformLayerChanges(container);
        }

        public static bool NeedLayerRecording(IContainer container)
        {
            // Both the LayersRecord flag and the server's Reference value must be true.
            return HasActionFlag(container.ServerCvd, ActionFlags.LayersRecord) && container.ServerCvd.Reference;
        }

        public static bool NeedDayZero(IContainer container)
        {
            // While day zero is already under way this returns false, so the same work is not
            // requested twice.
            if (DayZeroInProgress(container))
            {
                return false;
            }

            return container.ServerCvd.MachineVersion == PvdInfo.ImageVersionOne;
        }

        public static bool NeedResumeDownloadImage(IContainer container)
        {
            return DownloadImageInProgress(container);
        }

        public static bool NeedResumeMigration(IContainer container)
        {
            return MigrationInProgress(container);
        }

        public static bool NeedsMigration(IContainer container)
        {
            return IsPendingMigration(container.ServerCvd);
        }

        public static bool NeedsProvisioning(IContainer container)
        {
            return IsPendingProvisioning(container.ServerCvd);
        }
        
        public static bool NeedsPartitioning(IContainer container)
        {
            return IsPendingPartitioning(container.ServerCvd);
        }

        public static bool NeedForceUpload(this IContainer container)
        {
            // The raw integer flags are cast to ActionFlags so that ActionFlagsUtility can do the
            // test.
            ActionFlags flags = (ActionFlags)container.ServerCvd.ActionFlags;
            return ActionFlagsUtility.IsForceUploadSet(flags);
        }

        public static bool NeedPendingRebootStreaming()
        {
            IMarquee marquee = T.Self.GetMarquee();

            // engaged?
            if ((marquee.State & DesktopState.PendingReboot) == 0)
            {
                return false;
            }

            bool pendingRebootStreamingEnabled = T.Self.GetConfiguration().GetConfigBool("pendingRebootStreamingEnabled");
            if (!pendingRebootStreamingEnabled)
            {
                return false;
            }

            // skip streaming resume in case we've completed downloading the image
            if (marquee.State == DesktopState.PendingReboot)
            {
                return false;
            }

            // no file manifests --> no anticipatory files --> no streaming
            return T.Self.GetManifestCatalog().StreamingManifest != null;
        }

        public static bool NeedPendingRebootVerification()
        {
            IMarquee marquee = T.Self.GetMarquee();

            // engaged?
            if ((marquee.State & DesktopState.PendingReboot) == 0)
            {
                return false;
            }

            // skip streaming resume in case we've completed downloading the image
            if (marquee.State == DesktopState.PendingReboot)
            {
                return false;
            }

            // image is not a partial image (as this would have been taken care of by NeedPendingRebootStreaming)?
            if (marquee.PendingBootCommitOperation != CommitOperation.DownloadImage &&
                marquee.PendingBootCommitOperation != CommitOperation.Restore)
            {
                return false;
            }

            return T.Self.GetVerisimilitude().ShouldVerifyDownloadDuringPendingBoot();
        }

        public static bool CaptureInProgress(this IContainer container)
        {
            return HasActionFlag(container.ServerCvd, ActionFlags.CaptureInProgress);
        }

        public static bool SystemOnlyRestoreNeeded(IContainer container)
        {
            return HasActionFlag(container.ServerCvd, ActionFlags.SystemOnlyRestore);
        }

        public static bool MachineCleanupNeeded(IContainer container)
        {
            return HasActionFlag(container.ServerCvd, ActionFlags.MachineCleanup);
        }

        public static bool DriverLibraryNeeded(IContainer container)
        {
            return HasActionFlag(container.ServerCvd, ActionFlags.DriverLibrary);
        }

        public static bool LayersWarmupNeeded(IContainer container)
        {
            return HasActionFlag(container.ServerCvd, ActionFlags.LayersWarmup);
        }

        public static bool ShouldForgetNewBi(this IContainer container)
        {
            // Unlike most flag checks in this class, this one reads the local description rather
            // than the server's.
            return HasActionFlag(container.LocalCvd, ActionFlags.ForceMachineCleanup);
        }

        public static bool InMidstOfMigration(IContainer container)
        {
            // The InMidstOf checks read LocalCvd, while their Needs counterparts read ServerCvd.
            // Used together, they catch an operation that the server has asked for as well as one
            // already recorded locally.
            return IsPendingMigration(container.LocalCvd);
        }

        public static bool InMidstOfProvisioning(IContainer container)
        {
            return IsPendingProvisioning(container.LocalCvd);
        }

        public static bool InMidstOfRestoreUser(IContainer container)
        {
            return IsPendingRestoreUser(container.LocalCvd);
        }

        public static bool HasOldBi(IContainer container)
        {
            // The server's LayersIgnoreClean flag hides an old base image and old layers alike.
            return DoesOldBiExist(container) && !IgnoreOldLayers(container);
        }

        public static bool HasOldLayers(IContainer container)
        {
            return DoOldLayersExist(container) && !IgnoreOldLayers(container);
        }

        public static bool IgnoreOldLayers(IContainer container)
        {
            return HasActionFlag(container.ServerCvd, ActionFlags.LayersIgnoreClean);
        }

        public static bool HasOldBiOrLayers(IContainer container)
        {
            return HasOldBi(container) || HasOldLayers(container);
        }

        public static bool IsPendingProvisioning(PvdInfo cvdInfo)
        {
            ActionFlags flags = (ActionFlags)cvdInfo.ActionFlags;
            return ActionFlagsUtility.IsDeviceProvisioning(flags);
        }

        public static bool IsPendingPartitioning(PvdInfo cvdInfo)
        {
            ActionFlags flags = (ActionFlags)cvdInfo.ActionFlags;
            return ActionFlagsUtility.IsDevicePartitioning(flags); 
        }

        public static MajorCode GetOperationMajorCode(IContainer container)
        {
            // Checks run in priority order and the first match wins. A warmup flag together with
            // provisioning gives PROVISIONING_WARMUP; a warmup flag alone gives MIGRATION_WARMUP,
            // even when no migration flag is set.
            if (LayersWarmupNeeded(container))
            {
                if (NeedsProvisioning(container))
                {
                    return MajorCode.PROVISIONING_WARMUP_OPERATION;
                }
                else
                {
                    return MajorCode.MIGRATION_WARMUP_OPERATION;
                }
            }

            if (NeedsProvisioning(container) || InMidstOfProvisioning(container))
            {
                return MajorCode.PROVISIONING_OPERATION;
            }

            if (NeedsMigration(container) || MigrationInProgress(container) || InMidstOfMigration(container))
            {
                return MajorCode.MIGRATION_OPERATION;
            }

            // A revert needs the local ForceMachineCleanup flag and a restore need. It is checked
            // before the plain restore cases so that it takes precedence over them.
            if (ShouldForgetNewBi(container) && NeedRestore(container))
            {
                return MajorCode.REVERT_OPERATION;
            }

            // A restore with an unchanged PVD id, meaning only the machine version moved forward,
            // returns RESTORE here. A restore with a new PVD id falls through, so the
            // SystemOnlyRestore flag can claim it first; otherwise it still reaches RESTORE at the
            // next restore check.
            if (NeedRestore(container) && !NewServerPvd(container))
            {
                // this scenario mainly exist to ease diagnostics
                return MajorCode.RESTORE_OPERATION;
            }

            if (SystemOnlyRestoreNeeded(container))
            {
                return MajorCode.REVERT_SYSTEM_ONLY_OPERATION;
            }

            if (NeedRestore(container))
            {
                return MajorCode.RESTORE_OPERATION;
            }

            if (NeedRestoreUserData(container) || InMidstOfRestoreUser(container))
            {
                return MajorCode.RESTORE_U_ONLY_OPERATION;
            }

            if (CaptureInProgress(container))
            {
                return MajorCode.CAPTURE_LAYER_OPERATION;
            }

            // A new download need or a matching download already in flight both map to
            // LAYER_ASSIGNMENT. When nothing above matches, CLIENT_PROGRESS is returned.
            if (NeedToDownloadImage(container) || NeedResumeDownloadImage(container) || DownloadImageInProgress(container))
            {
                return MajorCode.LAYER_ASSIGNMENT_OPERATION;
            }

            return MajorCode.CLIENT_PROGRESS;
        }

        /// <summary>
        /// Returns false if the PVD id changed or the local version is not ImageVersionOne.
        /// Otherwise it returns true if the container should commit, any upload is active, or a
        /// matching download is in flight.
        /// </summary>
        private static bool DayZeroInProgress(IContainer container)
        {
            if (NewServerPvd(container))
            {
                return false;
            }

            if (container.LocalCvd.MachineVersion != PvdInfo.ImageVersionOne)
            {
                return false;
            }

            return container.ShouldCommit || UploadInProgress() || DownloadImageInProgress(container);
        }

        private static bool DownloadImageInProgress(IContainer container)
        {
            IMarquee marquee = T.Self.GetMarquee();

            // With no current download recorded in the marquee, nothing can be in progress.
            if (marquee.CurrentDownloadCvdInfo == null)
            {
                return false;
            }

            return SameDownloadImage(marquee.CurrentDownloadCvdInfo, container.ServerCvd);
        }

        private static bool MigrationInProgress(IContainer container)
        {
            IMarquee marquee = T.Self.GetMarquee();

            if (marquee.CurrentDownloadCvdInfo == null)
            {
                return false;
            }

            // In addition to the image match, both the in-flight description and the server
            // description must carry the pending migration flag.
            return SameDownloadImage(marquee.CurrentDownloadCvdInfo, container.ServerCvd) &&
                IsPendingMigration(marquee.CurrentDownloadCvdInfo) && IsPendingMigration(container.ServerCvd);
        }

        /// <summary>
        /// Two descriptions match when their enforce timestamps, pending base image identifiers and
        /// pending layer lists are all equal. Two null lists count as equal, but a null list
        /// against an empty array does not.
        /// </summary>
        private static bool SameDownloadImage(PvdInfo x, PvdInfo y)
        {
            // here we don't use the PVD GUID comparison because the FLM will manipulate it in case of custom media
            if (x.EnforceTimestamp != y.EnforceTimestamp)
            {
                return false;
            }

            if (x.PendingBaseImageIdentifier != y.PendingBaseImageIdentifier)
            {
                return false;
            }

            if (x.PendingLayers == null && y.PendingLayers == null)
            {
                return true;
            }

            if (x.PendingLayers == null || y.PendingLayers == null)
            {
                return false;
            }

            if (x.PendingLayers.Length != y.PendingLayers.Length)
            {
                return false;
            }

            // Layers are compared by position, so [A, B] and [B, A] do not match.
            for (int i = 0; i < x.PendingLayers.Length; i++)
            {
                if (x.PendingLayers[i] != y.PendingLayers[i])
                {
                    return false;
                }
            }

            return true;
        }

        private static bool UploadInProgress()
        {
            IMarquee marquee = T.Self.GetMarquee();

            // Any upload type other than None counts as an upload in progress.
            return marquee.CurrentUploadType != UploadType.None;
        }

        private static bool DoOldLayersExist(IContainer container)
        {
            // The old image is read from the server's Actual fields, not its Pending ones.
            return container.ServerCvd.ActualLayers != null && container.ServerCvd.ActualLayers.Length > 0;
        }

        private static bool DoesOldBiExist(IContainer container)
        {
            return !ImageIdentifier.IsInvalidOrNull(container.ServerCvd.ActualBaseImageIdentifier);
        }

        private static bool HasActionFlag(PvdInfo pvdInfo, ActionFlags flag)
        {
            // Every bit of the given flag must be set, so a multi-bit flag that is only partly set
            // gives false. A zero flag always gives true.
            return ((int)pvdInfo.ActionFlags & (int)flag) == (int)flag;
        }

        private static bool IsPendingMigration(PvdInfo cvdInfo)
        {
            ActionFlags flags = (ActionFlags)cvdInfo.ActionFlags;
            return ActionFlagsUtility.IsPendingMigrationSet(flags);
        }

        private static bool IsPendingRestoreUser(PvdInfo cvdInfo)
        {
            return HasActionFlag(cvdInfo, ActionFlags.InPlaceUserRestore);
        }
    }
}
