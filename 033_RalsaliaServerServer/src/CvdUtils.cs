/*
 * Runs server-side operations on a CVD. These are committing uploaded versions to the files and
 * the database, scheduling flattening, opening manifests, mounting a CVD's volume into an
 * accessor, reconciling the version a device reports with a pending upload commit, and thin
 * wrappers that update assignment status. The environment is cast to IServerDatabaseEnvironment
 * and IPureDatabaseEnvironment on use, so the object passed in must implement both. SyncVersions
 * ties the pieces together: a matching version leads to CommitCvdFiles, a counter refresh from the
 * manifest, then CommitCvdDb. Any other version only clears the pending commit.
 */
namespace Ralsalia.Server.Server
{
    using System;
    using System.Collections.Generic;

    using Ralsalia.Common;
    using Ralsalia.Common.Dedup;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.Manifest;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Server.Common;
    using Ralsalia.Server.Common.BackRunner;
    using Ralsalia.Server.Common.Database;
    using Ralsalia.Server.Common.Environments;
    using Ralsalia.Server.Common.Server;
    using Ralsalia.Server.Server.BackRunner;
    using Ralsalia.Server.Server.Database;

    public class CvdUtils : ICvdUtils
    {
        private readonly IServerEnvironment serverEnvironment;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CvdUtils));

        public CvdUtils(IServerEnvironment serverEnvironment)
        {
            this.serverEnvironment = serverEnvironment;
        }

        /// <summary>
        /// The version update and the pending-commit removal run as separate RunUpdate calls, with
        /// commit passed as true.
        /// </summary>
        public void CommitCvdDb(Pvd pvd, ImageVersion version)
        {
            Storage.RunUpdate(session => this.ServerStorageOperations.UpdatePvd(session, pvd, version));
            this.RemovePendingCommit(pvd, true);
        }

        /// <summary>
        /// The archive mark comes before Commit, so it records cvd.MachineVersion as it stands
        /// before moving to postVersion. Flattening is scheduled after the files are committed.
        /// </summary>
        public void CommitCvdFiles(IServerConnector context, ImageVersion postVersion)
        {
            var commonEnv = this.serverEnvironment.ServerCommonEnvironment;

            var cvd = context.CvdAccesses.Info;
            var canArchive = commonEnv.ServerCvdUtils.CanArchive(commonEnv, cvd);

            // Create Archive if appropriate
            if (PossibleToCreateArchiveMark(cvd, canArchive) && ActualBaseImageChangeOnCommit(cvd))
            {
                context.CvdAccesses.MachineFileSystem.MarkAsArchive(new ArchiveInfo(cvd.MachineVersion, SafeGetLastUploadTime(cvd)), context.ConfigEnvironmentSupplier.ConfigEnvironment);
            }

            context.CvdAccesses.MachineFileSystem.Commit(postVersion, context.ConfigEnvironmentSupplier.ConfigEnvironment, canArchive);

            this.ScheduleFlattening(context.CvdAccesses);
        }

        /// <summary>
        /// True only when the upload commit names a valid actual base image that differs from the
        /// stored one. Example: stored null and commit image X gives true; stored X and commit X
        /// gives false.
        /// </summary>
        private static bool ActualBaseImageChangeOnCommit(Pvd cvd)
        {
            return cvd.UploadCommit != null && cvd.UploadCommit.GetActualBaseImage() != null &&
                   !(cvd.UploadCommit.GetActualBaseImage().Equals(ImageIdentifier.InvalidImageIdentifier)) &&
                   (cvd.ActualBaseImage == null || !cvd.UploadCommit.GetActualBaseImage().Equals(cvd.ActualBaseImage.GetImageIdentifier()));
        }

        /// <summary>
        /// Falls back to the current UTC time when no upload time is set. In CommitCvdFiles,
        /// PossibleToCreateArchiveMark has already required a non-null upload time.
        /// </summary>
        private static DateTime SafeGetLastUploadTime(Pvd cvd)
        {
            return cvd.LastUploadTime != null ? cvd.LastUploadTime.Value : DateTime.UtcNow;
        }

        /// <summary>
        /// Needs archiving allowed, a machine version other than the default, and a recorded upload
        /// time.
        /// </summary>
        private static bool PossibleToCreateArchiveMark(Pvd cvd, bool canArchive)
        {
            return canArchive && !cvd.MachineVersion.Equals(ImageVersion.DefaultVersion) && cvd.LastUploadTime != null;
        }

        public void ClearPendingCommit(Pvd pvd)
        {
            this.RemovePendingCommit(pvd, false);
        }

        /// <summary>
        /// Skips only when more than one flattening task is counted. With 0 or 1 counted a new task
        /// is still enqueued, so up to two can be counted at once.
        /// </summary>
        public void ScheduleFlattening(ICvdAccessor cvdAccesses)
        {
            logger.TraceFormat("Scheduling flattening for CVD {0}", cvdAccesses.Info.PvdId);
            var flatteningsInQueue = ((IServerDatabaseEnvironment)this.serverEnvironment).ServerStorageAdapter.CountFlatteningTasks(cvdAccesses.Info.PvdId);
            if (flatteningsInQueue > 1)
            {
                logger.TraceFormat("Flattening for CVD {0} already scheduled", cvdAccesses.Info.PvdId);
                return;
            }

            this.serverEnvironment.WorkQueue.EnqueueTask(
                new FlattenTask(cvdAccesses.MachineFileSystem, cvdAccesses.Info.PvdId, ((IServerDatabaseEnvironment)this.serverEnvironment).ServerStorageAdapter, this.serverEnvironment.ServerCommonEnvironment),
                new List<PvdId> { cvdAccesses.Info.PvdId });
        }

        /// <summary>
        /// Reads the manifest named "manifest" through the layered opener. The overload below reads
        /// it from a given archive, and the writable one writes into the temp file system.
        /// </summary>
        public IStreamingManifest CreateManifestStream(ICvdAccessor cvdAccess)
        {
            return BinaryStreamingManifest.GetBinaryStreamingManifest(cvdAccess.MachineFileSystem.GetLayeredFileOpener(), "manifest");
        }

        public IStreamingManifest CreateManifestStream(ICvdAccessor cvdAccess, ArchiveInfo archiveInfo)
        {
            return BinaryStreamingManifest.GetBinaryStreamingManifest(cvdAccess.MachineFileSystem.GetArchiveOpener(archiveInfo), "manifest");
        }

        public IStreamingWriteManifest CreateWritableManifestStream(ICvdAccessor cvdAccess)
        {
            return new BinaryStreamingWriteManifest(cvdAccess.MachineFileSystem.GetTempFileSystem(), "manifest");
        }

        public ICvdAccessor CreateCvdAccessor(Pvd cvd)
        {
            return this.CreateCvdAccessor(cvd, true);
        }

        /// <summary>
        /// fallThrough goes only to MountDedupFileSystem; the one-argument overload passes true.
        /// </summary>
        public ICvdAccessor CreateCvdAccessor(Pvd cvd, bool fallThrough)
        {
            var volume = ((IServerDatabaseEnvironment)this.serverEnvironment).ServerStorageAdapter.GetCvdVolume(cvd);

            IFileSystem fileSystem = this.serverEnvironment.VolumeMounter.MountDedupFileSystem(volume, fallThrough);
            IDedupIndex dedupeIndex = this.serverEnvironment.VolumeMounter.MountDedupIndex(volume);

            return this.serverEnvironment.ServerCommonEnvironment.CvdAccessorCreator.CreateCvdAccessor(cvd, volume, fileSystem, dedupeIndex);
        }

        public void SyncVersions(IServerConnector context, ImageVersion version)
        {
            var cvdAccess = context.CvdAccesses;
            if (version == null)
            {
                logger.TraceFormat("Version not supplied by device, no changes pending");
                return;
            }

            ImageVersion cvdVersion = null;
            long? pendingCommitId;

            // A single update reads the current machine version into the captured cvdVersion and
            // returns the pending upload commit id, or null.
            pendingCommitId = this.Storage.RunUpdate(session =>
                {
                    var pvd = session.Get<Pvd>(cvdAccess.Info.PvdId.Id);
                    session.Lock(pvd, NHibernate.LockMode.None);
                    cvdVersion = pvd.MachineVersion;

                    return pvd.UploadCommit != null
                               ? pvd.UploadCommit.ID
                               : (long?)null;
                });

            // no pending commit
            if (pendingCommitId == null)
            {
                logger.TraceFormat("No pending changes found for version {0}", version);
                return;
            }

            // can only support +1 version change
            var isExpectedVersion = cvdVersion != null && version.Major == cvdVersion.Major && version.Minor == cvdVersion.Minor + 1;
            if (isExpectedVersion)
            {
                logger.InfoFormat("Delayed commit for version {0}", version);
                this.CommitCvdFiles(context, version);

                // Counters are read from the newly committed manifest and set on cvdAccess.Info
                // before CommitCvdDb passes that same object to UpdatePvd.
                IStreamingManifest stream = this.CreateManifestStream(cvdAccess);

                cvdAccess.Info.PvdByteCount = (long)stream.TotalFileSize;
                cvdAccess.Info.PvdEfsByteCount = (long)stream.TotalEncryptedFileSize;
                cvdAccess.Info.PvdEfsFileCount = (long)stream.TotalEncryptedFileCount;
                cvdAccess.Info.PvdFileCount = (long)stream.TotalFileCount;

                this.CommitCvdDb(cvdAccess.Info, version);
            }
            else
            {
                // Rollback leaves the stored version unchanged and discards the pending commit
                // through RemovePendingCommit with commit false.
                logger.InfoFormat("Rollback, staying at version {0}", cvdVersion);
                this.ClearPendingCommit(cvdAccess.Info);
            }
        }

        public void RemovePendingLayers(Pvd pvd)
        {
            this.Storage.RunUpdate(session => this.CommonStorageOperations.RemovePendingLayers(session, pvd.PvdId));
        }

        public void SetAssignmentOperationalStatus(Pvd pvd, AssignmentStatus status)
        {
            this.Storage.RunUpdate(s => this.CommonStorageOperations.SetAssignmentStatusForAllCvdAssignments(s, pvd.PvdId, status));
        }

        public void SetAssignmentStatus(Pvd pvd, EndPointImageInfo imageInfo, AssignmentType? type, AssignmentStatus status)
        {
            this.Storage.RunUpdate(s => this.CommonStorageOperations.SetAssignmentStatus(s, pvd.PvdId, imageInfo, type, status));
        }

        public void SetLayerAssignmentStatus(Pvd pvd, ImageIdentifier layerId, AssignmentType? type, AssignmentStatus status)
        {
            this.Storage.RunUpdate(s => this.CommonStorageOperations.SetLayerAssignmentStatus(s, pvd.PvdId, layerId, type, status));
        }

        public void UpdateCvdUsers(Pvd cvd, UserProfile[] userProfiles)
        {
            ((IServerDatabaseEnvironment)this.serverEnvironment).ServerStorageAdapter.UpdateCvdUsers(cvd.PvdId, userProfiles);
        }

        /// <summary>
        /// These properties cast the environment on each access and do not cache the result.
        /// </summary>
        private IServerStorageOperations ServerStorageOperations => ((IServerDatabaseEnvironment)this.serverEnvironment).ServerStorageOperations;

        private IStorage Storage => ((IPureDatabaseEnvironment)this.serverEnvironment).Storage;

        private ICommonStorageOperations CommonStorageOperations => ((IPureDatabaseEnvironment)this.serverEnvironment).CommonStorageOperations;

        /// <summary>
        /// The reset returns the upload commit it detached, or null. A non-null one is deleted in a
        /// second, separate update. The commit flag is true from CommitCvdDb and false from
        /// ClearPendingCommit.
        /// </summary>
        private void RemovePendingCommit(Pvd aPvd, bool commit)
        {
            var renewedUploadCommit = this.Storage.RunUpdate(session => this.ServerStorageOperations.ResetCvdPendingCommit(session, aPvd, commit));
            if (renewedUploadCommit != null)
            {
                this.Storage.RunUpdate(session => this.ServerStorageOperations.DeletePendingCommit(session, renewedUploadCommit));
            }
        }
    }
}
