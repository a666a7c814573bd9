/*
 * Persists the server's changes through NHibernate sessions supplied by the caller. It updates a
 * Pvd after an upload, holds and resolves pending upload commits, and records container connection
 * status, transfer progress, hourly network traffic totals and server node statistics. Cvd,
 * container and base image lookups go through the ICommonStorageOperations given at construction.
 * Commits follow an order: AddPendingCommit saves an UploadCommit and attaches it to the stored
 * Cvd, ResetCvdPendingCommit detaches it and, when committing, applies its actual images and
 * clears flags, and DeletePendingCommit removes the record. Most methods change loaded entities
 * without an explicit save and rely on the session's change tracking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Stat;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Server.Database
{
    /// <summary>
    /// Server operations on storage - Storing and retrieving data to and from the DB
    /// </summary>
    public class ServerStorageOperations : BaseStorageOperations, IServerStorageOperations
    {
        #region Members
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ServerStorageOperations));

        /// <summary>
        /// Holds the Common part of the operations. Allows the Server to use the common operations
        /// </summary>
        private ICommonStorageOperations CommonStorageOperations
        {
            get; 
            set;
        }
        #endregion


        #region Constructors

        /// <summary>
        /// Constructs new instance of ServerStorageOperations
        /// </summary>
        /// <param name="commonStorageOperations">Holds the Common part of the operations. Allows the Server to use the common operations</param>
        public ServerStorageOperations(ICommonStorageOperations commonStorageOperations)
        {
            // The serializer is assigned on the UploadCommit type, not on an instance, so each
            // construction of this class sets it for all UploadCommit use in the process.
            this.CommonStorageOperations = commonStorageOperations;
            // The pending upload commits saved and read here keep their data in this form.
            UploadCommit.SimpleSerializer = new Ralsalia.Server.Common.SimpleSerializer();
        }

        #endregion

        /// <summary>
        /// Updates the Pvd's machine attributes according with the machine attributes input.
        /// </summary>
        /// <param name="s">NHibernate session</param>
        /// <param name="aPvd">Holds the new machine attributes</param>
        /// <param name="version">The new machine version</param>
        /// <exception cref="ArgumentException">Thrown if the Pvd was not found</exception>
        public void UpdatePvd(ISession s, Pvd aPvd, ImageVersion version)
        {
            // The stored Pvd receives the new values, and aPvd only supplies them; a missing
            // record throws instead of being created.
            Pvd pvd = CommonStorageOperations.GetCvd(s, aPvd.PvdId, true);
            if (pvd == null)
            {
                throw new ArgumentException("UpdatePvdMachine failed. Pvd was not found.", aPvd.PvdId.ToString());
            }
            pvd.MachineVersion = version;
            pvd.LastUploadTime = DateTime.UtcNow;
            pvd.PvdFileCount = aPvd.PvdFileCount;
            pvd.PvdByteCount = aPvd.PvdByteCount;
            pvd.PvdEfsByteCount = aPvd.PvdEfsByteCount;
            pvd.PvdEfsFileCount = aPvd.PvdEfsFileCount;
            pvd.PvdDriveLetters = aPvd.PvdDriveLetters;
            pvd.Compliance = aPvd.Compliance;
            // Each upload drops any confirmed restore token held by the stored Pvd.
            pvd.ConfirmedRestoreToken = null;
            pvd.LastCvdUpdateProtocolVersion = 0; // reset once the pvd uploads

            // The caller's object gets the same version, so it agrees with the stored record after
            // the call.
            aPvd.MachineVersion = version;

            // Only whether the input has a MinimalSetTime matters; the stored value becomes this
            // upload's time and is not copied from aPvd.
            if (aPvd.MinimalSetTime != null)
            {
                pvd.MinimalSetTime = pvd.LastUploadTime;
            }
            
            // Without a linked container these fields keep their earlier values.
            if (pvd.Container != null)
            {
                // copy some mc fields into pvd fields
                pvd.OSVersion = pvd.Container.OSVersion;
                pvd.OSLicenseType = pvd.Container.OSLicenseType;
                pvd.Laptop = pvd.Container.Laptop;
                pvd.MachineVendorName = pvd.Container.MachineVendorName;
                pvd.Name = pvd.Container.MachineName;
                // When the container has no characteristics, the previously serialized security
                // products stay unchanged.
                if (pvd.Container.Characteristics != null)
                {
                    pvd.SecurityProducts = new SecurityProductsSerializer().Serialize(pvd.Container.Characteristics.SecurityProducts);
                }
            }

            logger.TraceFormat("Update pvd {0} MachineVersionMinor to {1}", pvd.PvdId, pvd.MachineVersionMinor);
            // The counter drops by one per upload and never goes below zero: 2 becomes 1, and 0
            // stays 0.
            if (pvd.UploadCounter > 0)
            {
                pvd.UploadCounter--;
            }
        }

        /// <summary>
        /// Saves a pending upload commit and attaches it to the Cvd
        /// </summary>
        /// <param name="aPvd">The updated Cvd</param>
        public void AddPendingCommit(ISession s, Pvd aPvd, EndPointImageInfo endPointImgInfo, bool isCommittingUpload)
        {
            // With no image info nothing is saved, and the Cvd keeps whatever commit it already
            // had.
            if (endPointImgInfo != null)
            {
                UploadCommit uploadCommit = new UploadCommit(endPointImgInfo.ActualBaseImageIdentifier, endPointImgInfo.ActualLayerIdentifiers, endPointImgInfo.EnforceTimestamp, isCommittingUpload);
                s.Save(uploadCommit);
                logger.DebugFormat("UploadCommit: {0}, added for Cvd-id: {1}", uploadCommit, aPvd.PvdId);                

                // If the Cvd is not found, the commit is still saved but is not attached, and
                // aPvd.UploadCommit is left as it was.
                Pvd toBeUpdatedCvd = CommonStorageOperations.GetCvd(s, aPvd.PvdId);
                if (toBeUpdatedCvd != null)
                {
                    toBeUpdatedCvd.UploadCommit = uploadCommit;
                    aPvd.UploadCommit = uploadCommit;
                }                
            }
        }

        /// <summary>
        /// Detaches the pending commit from both the stored Cvd and aCvd and returns it, or returns
        /// null when the Cvd or its commit is missing. With commit false the commit is only
        /// detached. With commit true its actual base image and layers are written to the Cvd and
        /// flags are cleared. The returned record is not deleted here.
        /// </summary>
        public UploadCommit ResetCvdPendingCommit(ISession s, Pvd aCvd, bool commit)
        {
            Pvd pvd = CommonStorageOperations.GetCvd(s, aCvd.PvdId, true);

            if (pvd == null || pvd.UploadCommit == null)
            {
                return null;
            }

            UploadCommit thisPendingCommit = pvd.UploadCommit;
            logger.DebugFormat("UploadCommit: {0}, extracted for Cvd-id: {1}", thisPendingCommit, aCvd.PvdId);
            
            pvd.UploadCommit = null;
            aCvd.UploadCommit = null;

            if (commit)
            {
                // When either flag is set, pending layers are removed and the commit's actual
                // identifiers are emptied before they are read below. The lookups then get a null
                // base image identifier and an empty layer list, and both flags are cleared.
                if (ActionFlagsUtility.IsForgetNewBiSet(pvd.ActionFlags)
                    || ActionFlagsUtility.IsIgnoreOldBiSet(pvd.ActionFlags))
                {
                    CommonStorageOperations.RemovePendingLayers(s, pvd);
                    ClearUploadCommitActualLayers(thisPendingCommit);
                    pvd.ActionFlags = ActionFlagsUtility.ClearFlags(pvd.ActionFlags,
                        ActionFlags.ACTION_FLAGS_FORGET_NEW_BI, ActionFlags.ACTION_FLAGS_IGNORE_OLD_BI);
                }
                BaseImage actualBaseImage = CommonStorageOperations.GetBaseImageByBiIdentifier(s, thisPendingCommit.GetActualBaseImage(),false);
                // One lookup per identifier, in the commit's order.
                IList<BaseImage> actualLayers = GetBaseImageByLayerIdentifier(s, thisPendingCommit.GetActualLayers());

                // The commit's desktop flag decides whether the enforce timestamp and the pending
                // base image and layers may be cleared.
                UpdateLayersOnCommit(s, pvd, actualBaseImage, actualLayers, thisPendingCommit.IsDesktopCommit(), thisPendingCommit.GetEnforceTimestamp());

                // Restore flags, the force-upload flag, the driver flag and domain info are cleared
                // only for a desktop commit, not for other commit types.
                if (thisPendingCommit.IsDesktopCommit())
                {
                    logger.Debug("Clearing flags on upload commit");
                    ClearRestoreActionFlagsOnCommit(pvd);
                    pvd.ActionFlags = ActionFlagsUtility.ClearFlags(pvd.ActionFlags, ActionFlags.FORCE_PVD_UPDATE);
                    ClearDriverLibraryFlagIfNoPendingBi(s, pvd, thisPendingCommit.GetActualDrivers());
                    ResetDomainInfo(pvd);
                }
            }
            return thisPendingCommit;
        }

        /// <summary>
        /// Called only when the uploaded images match the pending ones, so the sync and enumeration
        /// requests end together with the pending set.
        /// </summary>
        private static void ClearBiActionFlagsOnCommit(Pvd pvd)
        {
            pvd.ActionFlags = ActionFlagsUtility.ClearFlags(pvd.ActionFlags,
                ActionFlags.ACTION_FLAGS_BASE_IMAGE_SYNC,
                ActionFlags.ACTION_FLAGS_EFS_BASE_IMAGE_SYNC,
                ActionFlags.ACTION_FLAGS_FULL_TREE_ENUM,
                ActionFlags.ACTION_FLAGS_IGNORE_OLD_BI,
                ActionFlags.ACTION_FLAGS_FORGET_NEW_BI);
        }

        /// <summary>
        /// Used only for desktop commits.
        /// </summary>
        private static void ClearRestoreActionFlagsOnCommit(Pvd pvd)
        {
            pvd.ActionFlags = ActionFlagsUtility.ClearFlags(pvd.ActionFlags,
                ActionFlags.ACTION_FLAGS_OS_REFRESH,
                ActionFlags.ACTION_FLAGS_PROFILE_REFRESH,
                ActionFlags.ACTION_FLAGS_FORCE_REBOOT,
                ActionFlags.ACTION_FLAGS_ALLOW_REBOOT);
        }

        /// <summary>
        /// Adds whatever each lookup returns, keeping one entry per identifier in the same order.
        /// The list can therefore hold null entries, which LogSetActualLayers skips.
        /// </summary>
        private IList<BaseImage> GetBaseImageByLayerIdentifier(ISession s, IList<ImageIdentifier> ids)
        {
            List<BaseImage> result = new List<BaseImage>();
            foreach (ImageIdentifier imageIdentifier in ids)
            {
                BaseImage image = CommonStorageOperations.GetBaseImageByBiIdentifier(s, imageIdentifier, false);
                result.Add(image);
            }
            return result;
        }

        /// <summary>
        /// Keeps the driver sync flag while any base image or app layer is still pending. Otherwise
        /// the flag and PendingDrivers are cleared when there is no pending driver time or the
        /// uploaded time is at least the pending one. For example, pending 10:00 with actual 10:05
        /// clears them, while actual 09:55 or null keeps them.
        /// </summary>
        private void ClearDriverLibraryFlagIfNoPendingBi(ISession session, Pvd pvd, DateTime? actualDrivers)
        {
            bool hasPendingBi = IsPendingBaseImage(session, pvd);
            if (hasPendingBi)
            {
                // no need to remove the flag, the commit had not ended.
                return;
            }

            // && binds tighter than ||, so a null PendingDrivers clears the flag whatever
            // actualDrivers holds.
            if (pvd.PendingDrivers == null || actualDrivers != null && actualDrivers >= pvd.PendingDrivers)
            {
                // as of the concept that between drivers sync we can upload bi without flag, we need to check the time of the data library registry entry, 
                // so we don't remove the flag until LL-Desktop uploads with the newer version
                pvd.ActionFlags = ActionFlagsUtility.ClearFlags(pvd.ActionFlags, ActionFlags.ACTION_FLAGS_DRIVER_LIBRARY_SYNC);
                pvd.PendingDrivers = null;
            }
        }

        /// <summary>
        /// A Cvd counts as pending when it has a pending base image or at least one pending app
        /// layer; only the first layer is fetched from the sequence.
        /// </summary>
        private bool IsPendingBaseImage(ISession session, Pvd pvd)
        {
            IEnumerable<BaseImage> pendingAppLayers = CommonStorageOperations.GetCvdPendingAppLayers(session, pvd.PvdId);
            bool hasPendingBi = pvd.PendingBaseImage != null ||
                                pendingAppLayers.FirstOrDefault() != null;
            return hasPendingBi;
        }

        /// <summary>
        /// Domain info is kept while a pending migration or a layer warmup flag is set, and is also
        /// left alone when it is already null.
        /// </summary>
        private static void ResetDomainInfo(Pvd pvd)
        {
            if (pvd.DomainInfo != null && !ActionFlagsUtility.IsPendingMigrationSet(pvd.ActionFlags) && !ActionFlagsUtility.IsLayerWarmupSet(pvd.ActionFlags))
            {
                pvd.DomainInfo = null;
            }
        }

        /// <summary>
        /// The layers are set to an empty array rather than null, so readers of the commit still
        /// get a list.
        /// </summary>
        private static void ClearUploadCommitActualLayers(UploadCommit uploadCommit)
        {
            uploadCommit.SetActualBaseImage(null);
            uploadCommit.SetActualLayers(new ImageIdentifier[] { });
        }

        /// <summary>
        /// Builds one debug line. Null layer entries are skipped but keep their index, so layers
        /// [A, null, B] are logged as layer 0 and layer 2.
        /// </summary>
        private static void LogSetActualLayers(Pvd cvd, BaseImage actualBaseImage, IList<BaseImage> actualLayers)
        {
            StringBuilder message = new StringBuilder();
            message.Append("Setting actual base images for cvd ").Append(cvd.PvdId);
            if (actualBaseImage != null)
            {
                ImageIdentifier baseImageId = actualBaseImage.GetImageIdentifier();
                message.Append(", base image id ").Append(baseImageId.ID).Append(", version ").Append(baseImageId.Version);
            }
            else
            {
                message.Append(", base image not set");
            }
            for (int i = 0; i < actualLayers.Count; ++i)
            {
                if (actualLayers[i] != null)
                {
                    ImageIdentifier layerId = actualLayers[i].GetImageIdentifier();
                    message.Append(", layer ").Append(i).Append(" id ").Append(layerId.ID)
                        .Append(", version ").Append(layerId.Version);
                }
            }
            logger.DebugFormat(message.ToString());
        }

        /// <summary>
        /// Writes the actual images to the Cvd first, then reads the pending app layers for
        /// comparison. Only a desktop commit goes further. It drops the enforce timestamp when the
        /// commit acknowledges it. It also drops the pending set when the uploaded base image and
        /// layers match the pending ones.
        /// </summary>
        private void UpdateLayersOnCommit(ISession s, Pvd cvd, BaseImage actualBaseImage, IList<BaseImage> actualLayers, bool isCommittingUpload, DateTime? enforceTimestamp)
        {
            LogSetActualLayers(cvd, actualBaseImage, actualLayers);

            CommonStorageOperations.UpdateCvdActualLayers(s, cvd.PvdId, actualBaseImage, actualLayers);
            IList<BaseImage> pendingLayers = CommonStorageOperations.GetCvdPendingAppLayers(s, cvd.PvdId);

            if (isCommittingUpload)
            {
                // Cleared only when the uploaded timestamp equals the stored one. An older
                // acknowledgement leaves a newer enforcement in place.
                if (enforceTimestamp != null && enforceTimestamp == cvd.EnforceTimestamp)
                {
                    logger.DebugFormat("Removing enforce timestamp for cvd {0} - acknowledged for timestamp {1}", cvd.PvdId, enforceTimestamp);
                    cvd.EnforceTimestamp = null;
                }

                // When app layers without a base are allowed, a null actual base image passes the
                // first check, and it then has to equal a null pending base image.
                if (IsValidBaseImage(actualBaseImage) &&
                    object.Equals(actualBaseImage, cvd.PendingBaseImage) &&
                    CollectionAsserter.AreEquivalent(actualLayers, pendingLayers))
                {
                    logger.DebugFormat("Removing pending base image and layers for cvd {0}", cvd.PvdId);
                    // Pending layers become empty and the pending base image null, so
                    // IsPendingBaseImage reports nothing pending afterwards.
                    CommonStorageOperations.UpdateCvdPendingLayers(s, cvd.PvdId, null, new BaseImage[] { });

                    // The rules id that produced the pending set now describes the actual set.
                    cvd.ActualBiRulesId = cvd.PendingBiRulesId;
                    cvd.PendingBiRulesId = null;
                    ClearBiActionFlagsOnCommit(cvd);
                }
            }
        }

        private static bool IsValidBaseImage(BaseImage actualBaseImage)
        {
            if (IsAppWithoutBaseEnabled())
            {
                return true;
            }
            return actualBaseImage != null;
        }

        /// <summary>
        /// Reads appLayersRequireBaseLayer with a default of true and inverts it, so when the
        /// setting is absent a base image is required.
        /// </summary>
        private static bool IsAppWithoutBaseEnabled()
        {
            return ! ConfigEnvironment.GetConfigBool("appLayersRequireBaseLayer", true);
        }

        /// <summary>
        /// Deletes only the commit record; ResetCvdPendingCommit is what clears the references held
        /// by the Cvd and the caller's object.
        /// </summary>
        public void DeletePendingCommit(ISession s, UploadCommit uploadCommit)
        {
            s.Delete(uploadCommit);
        }


        /// <summary>
        /// Updates the connection attributes of the container record in the database.
        /// </summary>
        /// <param name="serverId">The id of the server the device is connected to</param>
        /// <returns>The updated container, or null if it was not found</returns>
        public Container UpdateDeviceConnectStatus(ISession s, ContainerId containerId, ContainerState attributes, int? serverId)
        {
            // A missing container returns null here, while the progress methods below throw
            // ArgumentException.
            var container = s.Get<Container>(containerId.Id);
            if (container == null)
            {
                return null;
            }

            container.Attributes = attributes;
            container.ConnectTime = DateTime.UtcNow;
            // A null server id stores no server for the container.
            container.ServerID = serverId;

            s.Save(container);

            return container;
        }


        /// <summary>
        /// Overwrites the totals for one direction only, and the other direction's counters keep
        /// their values. Overall progress is taken from the byte counts, not the file counts.
        /// </summary>
        public void UpdateTransferProgress(ISession session, ContainerId containerId, long totalFileDone, long totalFileCount, long totalByteDone, long totalByteCount, bool isUpload)
        {
            var container = session.Get<Container>(containerId.Id);
            if (container == null)
            {
                throw new ArgumentException("Container doesn't exists", containerId.ToString());       
            }
            if (isUpload)
            {
                container.UploadTotalCount = totalFileCount;
                container.UploadTotalDone = totalFileDone;
                container.UploadTotalByteCount = totalByteCount;
                container.UploadTotalByteDone = totalByteDone;
            }
            else
            {
                container.DownloadTotalCount = totalFileCount;
                container.DownloadTotalDone = totalFileDone;
                container.DownloadTotalByteCount = totalByteCount;
                container.DownloadTotalByteDone = totalByteDone;
            }
            container.OperationProgress = MathUtils.GetPercentage(totalByteDone, totalByteCount);
        }
        
        /// <summary>
        /// Zeroes the per-file and per-byte counters in both directions and stores the given
        /// progress as is. This form is used on state changes, where only a single progress value
        /// is known.
        /// </summary>
        public void UpdateTransferProgress(ISession session, ContainerId containerId, long progress)
        {
            var container = session.Get<Container>(containerId.Id);
            if (container == null)
            {
                throw new ArgumentException("Container doesn't exists", containerId.ToString());
            } 
            container.UploadTotalCount = 0;
            container.UploadTotalDone = 0;
            container.UploadTotalByteCount = 0;
            container.UploadTotalByteDone = 0;
            container.DownloadTotalCount = 0;
            container.DownloadTotalDone = 0;
            container.DownloadTotalByteCount = 0;
            container.DownloadTotalByteDone = 0;
            container.OperationProgress = progress;
        }

        public void UpdateContainerDownloadTime(ISession s, ContainerId containerId)
        {
            var container = s.Get<Container>(containerId.Id);
            if (container == null)
            {
                throw new ArgumentException("Container doesn't exists", containerId.ToString());
            }
            container.LastDownloadTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Loads all listed containers in one call. Ids with no stored container are skipped, and
        /// any returned container without an entry in infos is left unchanged.
        /// </summary>
        public void BatchUpdateCounters(ISession session, IDictionary<ContainerId, CounterInfo> infos)
        {
            ICollection<ContainerId> containerIds = infos.Keys;
            IList<Container> containers = CommonStorageOperations.GetContainers(session, containerIds);
            foreach (Container container in containers)
            {
                CounterInfo counterInfo;
                if (infos.TryGetValue(container.ContainerId, out counterInfo))
                {
                    IncrementContainerCounters(container, counterInfo);
                }
            }
        }

        /// <summary>
        /// Adds the batch sums to the done counters, capped at the totals. For example, done 90
        /// plus a sum of 20 against a total of 100 stores 100, not 110. Progress is then recomputed
        /// from the capped byte counts.
        /// </summary>
        private static void IncrementContainerCounters(Container container, CounterInfo info)
        {
            if (info.IsUpload)
            {
                container.UploadTotalDone = container.UploadTotalDone + info.FileCountSum > container.UploadTotalCount ? container.UploadTotalCount : container.UploadTotalDone + info.FileCountSum;
                container.UploadTotalByteDone = container.UploadTotalByteDone + info.ByteCountSum > container.UploadTotalByteCount ? container.UploadTotalByteCount : container.UploadTotalByteDone + info.ByteCountSum;
                container.OperationProgress = MathUtils.GetPercentage(container.UploadTotalByteDone, container.UploadTotalByteCount);
            }
            else
            {
                container.DownloadTotalDone = container.DownloadTotalDone + info.FileCountSum > container.DownloadTotalCount ? container.DownloadTotalCount : container.DownloadTotalDone + info.FileCountSum;
                container.DownloadTotalByteDone = container.DownloadTotalByteDone + info.ByteCountSum > container.DownloadTotalByteCount ? container.DownloadTotalByteCount : container.DownloadTotalByteDone + info.ByteCountSum;
                container.OperationProgress = MathUtils.GetPercentage(container.DownloadTotalByteDone, container.DownloadTotalByteCount);
            }
        }


        public void UpdateStatusAndTransferProgress(ISession session, ContainerId containerId, DesktopServiceStatus status)
        {
            var container = session.Get<Container>(containerId.Id);
            if (container == null)
            {
                throw new ArgumentException("Container doesn't exists", containerId.ToString());
            }
            // The state is read before Status is replaced, so that UpdateProgressIfNeeded can see
            // the transition.
            DesktopState previousState = container.Status.State;
            container.Status = new ContainerServiceStatus(status.state, status.verifyingDownload);
            UpdateProgressIfNeeded(session, containerId, previousState, status.state, status.progress);
        }

        /// <summary>
        /// While the new state is active, the agent's progress is stored and the per-direction
        /// counters are zeroed. When an active state ends, progress becomes 100 if the new state is
        /// Idle and 0 otherwise. A change between two inactive states leaves progress untouched.
        /// </summary>
        private void UpdateProgressIfNeeded(ISession session, ContainerId containerId, DesktopState oldState, DesktopState newState, DesktopTransferProgress progress)
        {
            if (StateUpdatesCounters(newState))
            {
                UpdateTransferProgress(session, containerId, progress.progress);
            }
            else if (StateUpdatesCounters(oldState))
            {
                int progressRefreshValue = (newState == DesktopState.Idle) ? 100 : 0;
                UpdateTransferProgress(session, containerId, progressRefreshValue);
            }
        }

        private static bool StateUpdatesCounters(DesktopState state)
        {
            // Bit flags; the state counts as active when the Action bit of an upload or download
            // is set.
            return (state & DesktopState.Action) != 0;
        }

        /// <summary>
        /// ActuallyConnected counts every id, but only positive ids get their reflector set. For
        /// example, [5, 0, 7] stores a count of 3 and updates containers 5 and 7.
        /// </summary>
        public void UpdateContainerConnectedClients(ISession session, ContainerId containerId, long[] connectedClients)
        {
            var container = session.Get<Container>(containerId.Id);
            if (container == null)
            {
                throw new ArgumentException("Container doesn't exists", containerId.ToString());
            }
            container.ActuallyConnected = connectedClients.Length;
            IList<Container> containers = CommonStorageOperations.GetContainers(session, ToContainerIds(connectedClients));
            foreach (Container cont in containers)
            {
                cont.BranchReflectorId = containerId.Id;
            }

        }

        /// <summary>
        /// Zero and negative ids are dropped and cannot reach the container lookup.
        /// </summary>
        private static IEnumerable<ContainerId> ToContainerIds(IEnumerable<long> clients)
        {
            List<ContainerId> result = new List<ContainerId>();
            foreach (long client in clients)
            {
                if (client > 0)
                {
                    result.Add(new ContainerId(client));
                }
            }
            return result;
        }

        

        /// <summary>
        /// Looks for a record of this type whose statTime lies within the hour ending at refTime.
        /// If none exists, it saves a new one stamped at refTime truncated to the hour, so 14:37
        /// gives 14:00. Otherwise it adds the counter to the first match. A later call at 14:50
        /// searches from 13:50 and so finds the 14:00 record.
        /// </summary>
        public NetTrafficStat UpdateNetTrafficStat(ISession session, CounterNames type, long counter, DateTime refTime)
        {
            NetTrafficStat stat;
            ICriteria netTrafficCriteria = session.CreateCriteria(typeof(NetTrafficStat))
                .Add(Restrictions.Eq("type", (int)type)).Add(Restrictions.Between("statTime", refTime - TimeSpan.FromHours(1), refTime));

            if (netTrafficCriteria.List().Count == 0)
            {
                stat = new NetTrafficStat()
                           {
                               ByteCount = counter,
                               StatTime = refTime.Date.AddHours(refTime.Hour),
                               Type = type
                           };
                session.Save(stat);
            }
            else
            {
                stat = (NetTrafficStat)netTrafficCriteria.List()[0];
                stat.ByteCount += counter;
                session.Update(stat);
            }

            return stat;
        }


        /// <summary>
        /// Passes straight through to the common operations.
        /// </summary>
        public void SetPendingState(ISession s, ContainerId containerId, PendingState newState)
        {
            CommonStorageOperations.SetPendingState(s, containerId, newState);
        }

        /// <summary>
        /// Updates the server statistics
        /// </summary>
        /// <param name="session">The nhibernate session object</param>
        /// <param name="serverId">The current server's id</param>
        /// <param name="serverName">The current server's name</param>
        /// <param name="uptime">The server's current uptime</param> 
        /// <param name="connections">The current server's number of connections</param>
        /// <param name="cpu">The server's current cpu </param>
        /// <param name="usedMemory">The server's current usages of memory </param>
        /// <param name="totalRAM">The server's total memory</param>
        public void UpdateServerStatistics(ISession session, int serverId, string serverName, long uptime, int connections, int cpu, long usedMemory, long totalRAM)
        {
            // A missing node is logged and ignored, with no exception and no new record.
            ServerNode serverNode = session.Get<ServerNode>(serverId);
            if (serverNode == null)
            {
                logger.ErrorFormat("UpdateServerStatistics - No Server Node record in the database for updating the statistics. Server ID {0}.", serverId);
                return;
            }

            logger.VerboseFormat("UpdateServerStatistics - updating statistics for Server ID {0}.", serverId);

            serverNode.Server = serverName;
            // The timestamp comes from GetSystemUtcTime through the session, not from the local
            // DateTime.UtcNow.
            serverNode.Time = CommonStorageOperations.GetSystemUtcTime(session);
            serverNode.UpTime = uptime;
            serverNode.Connections = connections;
            serverNode.Up = ServerNodeStatus.Up; //On every UpdateHello it updates the serverNode from OFF to ON.
            serverNode.Cpu = cpu;                // If needed, the monitoring service will mark them as OFF
            serverNode.UsedMemory = usedMemory;
            serverNode.TotalRAM = totalRAM;

            logger.TraceFormat("Statistics set: ServerName={0}, Time={1}, UpTime={2}, Connections={3}, Cpu={4}, UsedMemory={5}, TotalRam={6}",serverName, serverNode.Time, uptime, connections, cpu, usedMemory, totalRAM);
        }
    }
}
