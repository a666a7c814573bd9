namespace Ralsalia.Server.Common.Stores
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using NHibernate;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
    using Ralsalia.Server.Common.Database;
    using Ralsalia.Server.Common.Entities;
    using Ralsalia.Server.Common.Environments;
    using Ralsalia.Server.Common.Management.Server.Server;
    using Ralsalia.Server.Common.Management.Server.Server.Modules;
    using Ralsalia.Server.Common.MessageQueue;

    /// <summary>
    /// Base and app layers and their assignment to CVDs. An assignment sets the CVD's pending
    /// layers and BI rules, records a pending assignment per layer under the administrator's task,
    /// and queues the work task that brings the layers to the CVDs (AssignBi for base layers by
    /// layer, AssignLayers for a layer update); the CVDs' servers apply them. Captures and caching
    /// and download cancellations go to the servers through the work queue and the message queue.
    /// </summary>
    public class BaseImagesStore : IBaseImagesStore
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BaseImagesStore));

        private readonly IServerCommonEnvironment environment;
        private readonly IManagementEnvironment management;
        private readonly ICloneBaseImagesStore cloneStore;
        private readonly ElementNameUtil names;

        public BaseImagesStore(IServerCommonEnvironment environment, IManagementEnvironment management, ICloneBaseImagesStore cloneStore)
        {
            this.environment = environment;
            this.management = management;
            this.cloneStore = cloneStore;
            names = new ElementNameUtil(environment);
        }

        private IStorage Storage
        {
            get { return environment.Storage; }
        }

        private IManagementStorageOperations Operations
        {
            get { return environment.ManagementStorageOperations; }
        }

        private ICommonStorageOperations CommonOperations
        {
            get { return environment.CommonStorageOperations; }
        }

        private ITaskCreator TaskCreator
        {
            get { return management.CreateTaskCreator(); }
        }

        public bool CloneBiIfNeeded(IList<ImageIdentifier> layers, Volume volume)
        {
            return cloneStore.CloneBiIfNeeded(layers, volume);
        }

        public bool CloneBiIfNeeded(IList<BaseImage> layers, Volume volume)
        {
            return cloneStore.CloneBiIfNeeded(layers, volume);
        }

        /// <summary>
        /// The CVDs are set to get their layers again as they are now (after a cleanup of the
        /// machine area with mCleanup).
        /// </summary>
        public void EnforceBaseImage(ISession session, IList<Pvd> cvds, TaskId taskId, bool mCleanup, AssignBiFlags assignBiFlags)
        {
            foreach (Pvd cvd in cvds)
            {
                BaseImage baseImage = cvd.PendingBaseImage ?? cvd.ActualBaseImage;
                IList<BaseImage> layers = cvd.PendingBaseImage != null ? CommonOperations.GetCvdPendingAppLayers(session, cvd.PvdId) : CommonOperations.GetCvdActualAppLayers(session, cvd.PvdId);
                Operations.SetCvdPendingLayers(session, cvd, baseImage, layers, cvd.ActualBiRulesId, assignBiFlags);
                cvd.EnforceTimestamp = DateTime.UtcNow;
                if (baseImage != null)
                {
                    Operations.CreateAssignmentAndCancelPrevious(session, cvd.PvdId, baseImage.GetImageIdentifier(), taskId, AssignmentStatus.Pending);
                }
            }
            QueueAssignBi(taskId, cvds.Where(c => (c.PendingBaseImage ?? c.ActualBaseImage) != null)
                                      .Select(c => new KeyValuePair<Pvd, BaseImage>(c, c.PendingBaseImage ?? c.ActualBaseImage)), null,
                          mCleanup ? AssignBiType.EnforceBiWithMCleanup : AssignBiType.EnforceBi, assignBiFlags);
        }

        public void AssignBi(ISession session, IEnumerable<AssignmentPair> assignmentPairs, BIRulesId biRulesId, TaskId taskId, AssignBiFlags assignmentFlags)
        {
            QueueAssignBi(taskId, SetPendingBaseImages(session, assignmentPairs, biRulesId, taskId, assignmentFlags), null, AssignBiType.AssignBi, assignmentFlags);
        }

        public void MigrateWithCore(ISession session, IEnumerable<AssignmentPair> assignmentPairs, BIRulesId biRulesId, TaskId taskId, IList<DomainInfo> domainInfos, AssignBiFlags migrateFlags)
        {
            var pairs = SetPendingBaseImages(session, assignmentPairs, biRulesId, taskId, migrateFlags);
            Operations.ResetCvdsDomainInfoForMultiCvdAction(session, pairs.Select((p, i) => new KeyValuePair<Pvd, DomainInfo>(p.Key, DomainInfoAt(domainInfos, i))).ToList(), migrateFlags);
            Operations.SetCvdsPendingMigration(pairs.Select(p => p.Key), migrateFlags);
            QueueAssignBi(taskId, pairs, domainInfos, AssignBiType.Migration, migrateFlags);
        }

        public void DeviceProvisioning(ISession session, IEnumerable<AssignmentPair> assignmentPairs, BIRulesId biRulesId, TaskId taskId, IList<DomainInfo> domainInfos, AssignBiFlags migrateFlags)
        {
            var pairs = SetPendingBaseImages(session, assignmentPairs, biRulesId, taskId, migrateFlags);
            Operations.ResetCvdsDomainInfoForMultiCvdAction(session, pairs.Select((p, i) => new KeyValuePair<Pvd, DomainInfo>(p.Key, DomainInfoAt(domainInfos, i))).ToList(), migrateFlags);
            foreach (var group in pairs.GroupBy(p => p.Value.ID))
            {
                Operations.SetCvdsPendingProvisioning(group.Select(p => p.Key), group.First().Value.ByteCount, migrateFlags);
            }
            QueueAssignBi(taskId, pairs, domainInfos, AssignBiType.Provisioning, migrateFlags);
        }

        private static DomainInfo DomainInfoAt(IList<DomainInfo> domainInfos, int index)
        {
            return domainInfos != null && index < domainInfos.Count ? domainInfos[index] : null;
        }

        private IList<KeyValuePair<Pvd, BaseImage>> SetPendingBaseImages(ISession session, IEnumerable<AssignmentPair> assignmentPairs, BIRulesId biRulesId, TaskId taskId, AssignBiFlags flags)
        {
            var pairs = new List<KeyValuePair<Pvd, BaseImage>>();
            foreach (AssignmentPair pair in assignmentPairs)
            {
                IList<BaseImage> layers = pair.Cvd.PendingBaseImage != null ? CommonOperations.GetCvdPendingAppLayers(session, pair.Cvd.PvdId)
                                                                            : CommonOperations.GetCvdActualAppLayers(session, pair.Cvd.PvdId);
                Operations.SetCvdPendingLayers(session, pair.Cvd, pair.BaseImage, layers, biRulesId, flags);
                Operations.CreateAssignmentAndCancelPrevious(session, pair.Cvd.PvdId, pair.BaseImage.GetImageIdentifier(), taskId, AssignmentStatus.Pending);
                pairs.Add(new KeyValuePair<Pvd, BaseImage>(pair.Cvd, pair.BaseImage));
            }
            return pairs;
        }

        /// <summary>
        /// One assignment data per base layer, naming its CVDs (and, when given, the domain each
        /// joins, in the order of the pairs).
        /// </summary>
        private void QueueAssignBi(TaskId taskId, IEnumerable<KeyValuePair<Pvd, BaseImage>> pairs, IList<DomainInfo> domainInfos, AssignBiType type, AssignBiFlags flags)
        {
            var indexed = pairs.Select((p, i) => new { Pair = p, Domain = DomainInfoAt(domainInfos, i) }).ToList();
            if (indexed.Count == 0)
            {
                return;
            }
            var data = indexed.GroupBy(p => p.Pair.Value.ID).Select(g => new AssignmentData
                {
                    biid = g.Key,
                    cvdIds = g.Select(p => p.Pair.Key.PvdId).ToList(),
                    domainInfos = domainInfos == null ? null : g.Select(p => p.Domain).ToList()
                }).ToList();
            TaskCreator.AssignBi(taskId, data, type, flags);
        }

        /// <summary>
        /// The CVDs are set to get the given base layer (or keep theirs) and their app layers with
        /// the added ones and without the removed ones; each layer the change brings gets a pending
        /// assignment.
        /// </summary>
        public void UpdateLayers(ISession session, FullAssignmentData assignmentData, BIRulesId biRulesId, TaskId taskId, bool enforce, AssignBiFlags assignmentFlags)
        {
            IList<ICvdAssignmentData> cvds = GetCvdAssignmentData(session, assignmentData.Cvds, assignmentData.BaseImage, assignmentData.AddedLayers, assignmentData.RemovedLayers);
            foreach (ICvdAssignmentData cvd in cvds)
            {
                Operations.SetCvdPendingLayers(session, cvd.Cvd, cvd.DesiredBaseImage, cvd.DesiredLayers, biRulesId, assignmentFlags);
                if (enforce)
                {
                    cvd.Cvd.EnforceTimestamp = DateTime.UtcNow;
                }
                if (cvd.DesiredBaseImage != null && !cvd.PassiveBaseLayer)
                {
                    Operations.CreateAssignmentAndCancelPrevious(session, cvd.Cvd.PvdId, cvd.DesiredBaseImage.GetImageIdentifier(), taskId, AssignmentStatus.Pending);
                }
                foreach (BaseImage layer in cvd.EffectiveAddedLayers.Concat(cvd.EffectiveRemovedLayers))
                {
                    Operations.CreateAssignmentAndCancelPrevious(session, cvd.Cvd.PvdId, layer.GetImageIdentifier(), taskId, AssignmentStatus.Pending);
                }
            }
            var data = new AssignmentDataV2
                {
                    cvdPairs = assignmentData.Cvds.Select(c => new CvdIdDomainInfoPair { PvdId = c.Cvd.PvdId, DomainInfo = c.DomainInfo }).ToList(),
                    biid = assignmentData.BaseImage == null ? 0 : assignmentData.BaseImage.ID,
                    addedLayers = (assignmentData.AddedLayers ?? new List<BaseImage>()).Select(l => l.ID).ToList(),
                    removedLayers = (assignmentData.RemovedLayers ?? new List<BaseImage>()).Select(l => l.ID).ToList()
                };
            TaskCreator.AssignLayers(taskId, data, enforce ? AssignBiType.EnforceBi : AssignBiType.AssignBi, assignmentFlags);
        }

        /// <summary>
        /// The CVD is set to get the layers under the rules to test; the test task runs them.
        /// </summary>
        public void AssignBiForTestBiRules(ISession session, Pvd cvd, BaseImage baseImage, IList<BaseImage> layers, BIRulesId biRulesId, TaskId taskId)
        {
            Operations.SetCvdPendingLayers(session, cvd, baseImage, layers, biRulesId, new AssignBiFlags());
            Operations.CreateAssignmentAndCancelPrevious(session, cvd.PvdId, baseImage.GetImageIdentifier(), taskId, AssignmentStatus.Pending);
        }

        /// <summary>
        /// Every server stops caching the layers for its devices.
        /// </summary>
        public void CancelBiCaching(IEnumerable<ImageIdentifier> biIdentifierList)
        {
            IList<ImageIdentifier> layers = biIdentifierList.ToList();
            Storage.RunUpdate(s =>
                {
                    foreach (ServerNode server in CommonOperations.GetServerList(s))
                    {
                        foreach (ImageIdentifier layer in layers)
                        {
                            CommonOperations.EnqueueMessage(s, MessageType.CancelBiCaching, server.ID, layer.ToString());
                        }
                    }
                });
        }

        /// <summary>
        /// The server of each CVD's device stops the device's download.
        /// </summary>
        public void CancelBiDownload(ISession s, IEnumerable<Pvd> cvds)
        {
            foreach (Pvd cvd in cvds.Where(c => c.Container != null && c.Container.ServerID.HasValue))
            {
                CommonOperations.EnqueueMessage(s, MessageType.CancelDownload, cvd.Container.ServerID.Value, cvd.Container.ContainerId.ToString());
            }
        }

        /// <summary>
        /// The layer's row is made at once, invisible until the capture task has it on the storage;
        /// without a layer id it is a new layer, else a new version of that layer.
        /// </summary>
        public Task CaptureLayer(PvdId pvdId, int? biId, string name, string description, ImageVersion version, LayerType layerType, IList<LicenseKey> licenseKeys)
        {
            return Storage.RunUpdate(s =>
                {
                    Pvd cvd = CommonOperations.GetCvdWithContainer(s, pvdId);
                    Task task = management.GetTaskMonitor().CreateTask(name, TaskName.CaptureBI);
                    var layer = new BaseImage
                        {
                            BIID = biId ?? Operations.GetNextBaseImageId(s),
                            MajorVersion = version.Major,
                            MinorVersion = version.Minor,
                            Name = name,
                            Description = description,
                            LayerType = layerType,
                            Invisible = true,
                            CaptureDate = DateTime.UtcNow,
                            OsVersion = cvd == null ? 0 : cvd.OSVersion,
                            MachineName = cvd == null || cvd.Container == null ? null : cvd.Container.MachineName
                        };
                    layer = AddBaseImage(s, layer, null, licenseKeys, task.TaskId.Id);
                    TaskCreator.CaptureBi(layer.GetImageIdentifier(), pvdId, name, task);
                    return task;
                });
        }

        public void CancelLayerAssignments(ISession session, IList<Assignment> assignments)
        {
            CommonOperations.CancelAssignments(session, assignments);
            CommonOperations.HandleAssignmentCancellation(session, assignments);
        }

        /// <summary>
        /// A CVD whose cancelled assignments were to join a domain keeps no domain to join, unless
        /// another assignment of its own is still live.
        /// </summary>
        public void ClearDomainInfoIfNeeded(ISession session, IList<Assignment> assignments)
        {
            var cvds = assignments.Where(a => a.Pvd != null && !string.IsNullOrEmpty(a.Pvd.DomainInfo))
                                  .Select(a => a.Pvd).GroupBy(p => p.PvdId.Id).Select(g => g.First())
                                  .Where(p => CommonOperations.GetCurrentAssignments(session, p).All(a => assignments.Any(c => c.ID == a.ID)))
                                  .Select(p => p.PvdId).ToList();
            if (cvds.Count > 0)
            {
                CommonOperations.ClearDomainInfo(session, cvds);
            }
        }

        public void MarkCvdArchive(IEnumerable<Pvd> cvds)
        {
            foreach (Pvd cvd in cvds)
            {
                CommonOperations.StoreArchiveInfo(cvd);
            }
        }

        /// <summary>
        /// The device's CVD records the app layer the administrator installs on it.
        /// </summary>
        public Task StartAppLayerCapture(Container container)
        {
            Task task = management.GetTaskMonitor().CreateTask(names.CvdDetails(container.Pvd.PvdId, container.Pvd), TaskName.CaptureAppLayer);
            TaskCreator.CaptureAppLayer(container.Pvd.PvdId, task);
            return task;
        }

        public BaseImage AddBaseImage(BaseImage baseImage, IList<string> upgradeCodes, IList<LicenseKey> licenseKeys, int taskId)
        {
            return Storage.RunUpdate(s => AddBaseImage(s, baseImage, upgradeCodes, licenseKeys, taskId));
        }

        private BaseImage AddBaseImage(ISession session, BaseImage baseImage, IList<string> upgradeCodes, IList<LicenseKey> licenseKeys, int taskId)
        {
            BaseImage added = Operations.AddBaseImage(session, baseImage, licenseKeys);
            if (upgradeCodes != null && upgradeCodes.Count > 0)
            {
                Operations.AddUpgradeCodesToBaseImage(session, added, upgradeCodes);
            }
            Operations.AddTaskBiExtension(session, added, taskId);
            logger.DebugFormat("Layer {0} added under task {1}", added.GetImageIdentifier(), taskId);
            return added;
        }

        public IList<ICvdAssignmentData> GetCvdAssignmentData(ISession session, IList<FullAssignmentData.CvdAssignmentInfo> cvds, BaseImage newBaseImage,
                                                              IList<BaseImage> addedLayers, IList<BaseImage> removedLayers)
        {
            return cvds.Select(c => (ICvdAssignmentData)new CvdAssignmentData(c.Cvd, CommonOperations.GetCvdActualAppLayers(session, c.Cvd.PvdId),
                                                                              CommonOperations.GetCvdPendingAppLayers(session, c.Cvd.PvdId),
                                                                              newBaseImage, addedLayers, removedLayers)).ToList();
        }

        /// <summary>
        /// The CVDs end up with exactly the forced app layers.
        /// </summary>
        public IList<ICvdAssignmentData> GetCvdAssignmentData(ISession session, IList<FullAssignmentData.CvdAssignmentInfo> cvds, BaseImage newBaseImage,
                                                              IList<BaseImage> newForcedLayers)
        {
            var result = new List<ICvdAssignmentData>();
            foreach (FullAssignmentData.CvdAssignmentInfo info in cvds)
            {
                IList<BaseImage> actual = CommonOperations.GetCvdActualAppLayers(session, info.Cvd.PvdId);
                IList<BaseImage> pending = CommonOperations.GetCvdPendingAppLayers(session, info.Cvd.PvdId);
                IList<BaseImage> current = info.Cvd.PendingBaseImage != null || pending.Any() ? pending : actual;
                result.Add(new CvdAssignmentData(info.Cvd, actual, pending, newBaseImage, newForcedLayers, current.Except(newForcedLayers).ToList()));
            }
            return result;
        }

        public Task StartVirtualDiskAppLayerCapture(string virtualDiskPath, string appLayerName, int volumeId, string[] licenseKeys)
        {
            Task task = management.GetTaskMonitor().CreateTask(appLayerName, TaskName.VirtulDiskAppCapture);
            TaskCreator.CaptureVirtualDiskAppLayer(task, virtualDiskPath, appLayerName, volumeId, licenseKeys);
            return task;
        }

        /// <summary>
        /// Once the task's layers are applied, the download-only assignments its CVDs had before are
        /// no longer live.
        /// </summary>
        public void UpdateRemoveDownloadOnlyAssignments(TaskId taskId)
        {
            Storage.RunUpdate(s =>
                {
                    foreach (long cvdId in Operations.GetTaskAssignments(s, taskId).Select(a => a.PvdId).Distinct())
                    {
                        CommonOperations.SetPeviousDownloadOnlyAssignmentsAsObsolete(s, new PvdId(cvdId));
                    }
                });
        }
    }
}
