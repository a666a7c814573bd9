using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ralsalia.Common;
using Ralsalia.Common.Time;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Collection = Ralsalia.Common.SerializedObjects.Collection;
using EventInfo = Ralsalia.Management.Common.EventInfo;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// Turns the stored entities the admin API logic returns into the info objects its callers
    /// receive. A property of the info takes the entity's property of the same name (any case)
    /// where the value fits, with nullable, enum and number values converted; the rest is set by
    /// name below. The CVD forms run inside the caller's storage session, which loads the CVD's
    /// device, policy and layers.
    /// </summary>
    public static class Translate
    {
        #region Copying by name

        private static T Copy<T>(object source) where T : new()
        {
            var target = new T();
            CopyInto(source, target);
            return target;
        }

        private static void CopyInto(object source, object target)
        {
            if (source == null)
            {
                return;
            }
            PropertyInfo[] sourceProperties = source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo to in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!to.CanWrite || to.GetSetMethod() == null || to.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                PropertyInfo from = sourceProperties.FirstOrDefault(p => p.Name == to.Name)
                                    ?? sourceProperties.FirstOrDefault(p => string.Equals(p.Name, to.Name, StringComparison.OrdinalIgnoreCase));
                if (from == null || !from.CanRead || from.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                object value;
                if (TryConvert(from.GetValue(source, null), to.PropertyType, out value))
                {
                    to.SetValue(target, value, null);
                }
            }
        }

        private static bool TryConvert(object value, Type type, out object result)
        {
            result = null;
            Type underlying = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null)
            {
                return !type.IsValueType || underlying != type;
            }
            if (type.IsInstanceOfType(value))
            {
                result = value;
                return true;
            }
            Type valueType = value.GetType();
            if ((valueType.IsEnum || valueType.IsPrimitive) && (underlying.IsEnum || underlying.IsPrimitive) && underlying != typeof(bool))
            {
                object number = valueType.IsEnum ? Convert.ChangeType(value, Enum.GetUnderlyingType(valueType)) : value;
                result = underlying.IsEnum
                             ? Enum.ToObject(underlying, number)
                             : Convert.ChangeType(number, underlying);
                return true;
            }
            return false;
        }

        private static QueryPage<TOut> ToPage<TIn, TOut>(IQueryPage<TIn> page, Func<TIn, TOut> convert)
        {
            return new QueryPage<TOut>(page.Elements.Select(convert).ToList(), page.PageCount, page.PageIndex,
                                       page.TotalElements, page.NextPageAvailable);
        }

        private static ContainerServiceStatusInfo ToStatusInfo(ContainerServiceStatus status)
        {
            return status == null ? null : new ContainerServiceStatusInfo { State = (int)status.State, VerifyingDownload = status.VerifyingDownload };
        }

        private static FilterExpression ToFilter(string filter)
        {
            return string.IsNullOrEmpty(filter) ? null : FilterExpressionSerializer.Deserialize(filter);
        }

        #endregion

        public static QueryPage<T> ToQueryPage<T>(this IQueryPage<T> page)
        {
            return page as QueryPage<T> ?? ToPage(page, x => x);
        }

        #region Tasks and work queue

        public static TaskInfo ToTaskInfo(this Task task)
        {
            return task == null ? null : Copy<TaskInfo>(task);
        }

        public static IList<TaskInfo> ToTaskInfoList(this IEnumerable<Task> tasks)
        {
            return tasks.Select(ToTaskInfo).ToList();
        }

        public static QueryPage<TaskInfo> ToTaskInfoQueryPage(this IQueryPage<Task> page)
        {
            return ToPage(page, ToTaskInfo);
        }

        public static IList<WorkQueueEntityInfo> ToWorkQueueEnityInfo(this IEnumerable<WorkQueueEntity> entities)
        {
            return entities.Select(e =>
                {
                    var info = Copy<WorkQueueEntityInfo>(e);
                    info.PvdId = e.Pvds == null ? new List<PvdId>() : e.Pvds.Select(p => p.PvdId).ToList();
                    return info;
                }).ToList();
        }

        #endregion

        #region Devices

        public static ContainerInfo ToContainerInfo(this Container container)
        {
            if (container == null)
            {
                return null;
            }
            var info = Copy<ContainerInfo>(container);
            info.Status = ToStatusInfo(container.Status);
            info.VerifyingDownload = container.Status != null && container.Status.VerifyingDownload;
            info.PvdRef = container.Pvd != null && container.Pvd.Reference;
            info.BranchReflectorId = container.BranchReflectorId.HasValue ? new ContainerId(container.BranchReflectorId.Value) : null;
            info.BranchReflectorName = container.BranchReflector == null ? null : container.BranchReflector.MachineName;
            info.Server = container.ServerNode == null ? null : container.ServerNode.Server;
            return info;
        }

        public static IList<ContainerInfo> ToContainerInfoList(this IEnumerable<Container> containers)
        {
            return containers.Select(ToContainerInfo).ToList();
        }

        public static QueryPage<ContainerInfo> ToContainerInfoQueryPage(this IQueryPage<Container> page)
        {
            return ToPage(page, ToContainerInfo);
        }

        public static IList<AdGroupInfo> ToAdGroupsInfo(this IEnumerable<AdGroup> groups)
        {
            return groups.Select(g => new AdGroupInfo(g.Name, g.FullName, g.OrganizationalUnit, g.FullOrganizationalUnit, g.Domain)).ToList();
        }

        #endregion

        #region CVDs

        public static ManagementCvdInfo ToManagementCvdInfo(IStorage storage, Pvd pvd)
        {
            if (pvd == null)
            {
                return null;
            }
            var info = new ManagementCvdInfo();
            Container container = pvd.Container;
            CopyInto(container, info);
            CopyInto(pvd, info);
            info.PvdId = pvd.PvdId;
            info.DriveLetters = pvd.PvdDriveLetters;
            info.VendorName = pvd.MachineVendorName;
            info.PolicyName = pvd.Policy == null ? null : pvd.Policy.Name;
            info.ImageManagementOnly = pvd.Policy != null && pvd.Policy.NoUploads;
            info.ActualBaseImageIdentifier = pvd.ActualBaseImage == null ? null : pvd.ActualBaseImage.GetImageIdentifier();
            info.ActualBaseImage = pvd.ActualBaseImage == null ? null : pvd.ActualBaseImage.Name;
            info.PendingBaseImageIdentifier = pvd.PendingBaseImage == null ? null : pvd.PendingBaseImage.GetImageIdentifier();
            info.PendingBaseImage = pvd.PendingBaseImage == null ? null : pvd.PendingBaseImage.Name;
            info.Volume = pvd.Volume == null ? null : pvd.Volume.Name;
            info.VolumeId = pvd.Volume == null ? 0 : pvd.Volume.Id;
            if (container != null)
            {
                info.ContainerId = container.ContainerId;
                info.ContainerState = (int)container.State;
                info.Status = ToStatusInfo(container.Status);
                info.ContainerVersion = container.MachineVersion;
                info.ContainerModelName = container.MachineModelName;
                info.DevicePending = (int)container.PendingState;
                info.BranchReflectorId = container.BranchReflectorId.HasValue ? new ContainerId(container.BranchReflectorId.Value) : null;
                info.BranchReflectorName = container.BranchReflector == null ? null : container.BranchReflector.MachineName;
            }
            return info;
        }

        public static IList<ManagementCvdInfo> ToManagementCvdInfoList(IStorage storage, IEnumerable<Pvd> pvds)
        {
            return pvds.Select(p => ToManagementCvdInfo(storage, p)).ToList();
        }

        public static QueryPage<ManagementCvdInfo> ToManagementCvdInfoQueryPage(IStorage storage, IQueryPage<Pvd> page)
        {
            return ToPage(page, p => ToManagementCvdInfo(storage, p));
        }

        public static QueryPage<UserCvdQuickSearchInfo> ToUserCvdQuickSearchQueryPage(IStorage storage, IQueryPage<Pvd> page)
        {
            return ToPage(page, p => new UserCvdQuickSearchInfo
                {
                    Cvd = ToManagementCvdInfo(storage, p),
                    DeviceId = p.Container == null ? null : p.Container.ContainerId,
                    User = new UserInfo { FullName = p.LastUser }
                });
        }

        public static QueryPage<CvdMigrationDownloadStatusInfo> ToCvdMigrationDownloadStatusInfoQueryPage(IStorage storage, IQueryPage<CvdMigrationDownloadStatusView> page)
        {
            return ToPage(page, v => new CvdMigrationDownloadStatusInfo
                {
                    CvdId = new PvdId(v.Id),
                    DownloadStatus = (MigrationDownloadOnlyStatusTypes)v.MigrationDownloadOnlyStatus
                });
        }

        public static QueryPage<PvdId> ToManagementPvdidQueryPage(this IQueryPage<Pvd> page)
        {
            return ToPage(page, p => p.PvdId);
        }

        public static QueryPage<CvdAppLayerInfo> ToCvdBaseImagesQueryPage(this IQueryPage<Pvd> page)
        {
            return ToPage(page, p =>
                {
                    var info = new CvdAppLayerInfo();
                    CopyInto(p.Container, info);
                    CopyInto(p, info);
                    info.ActualBaseImageIdentifier = p.ActualBaseImage == null ? null : p.ActualBaseImage.GetImageIdentifier();
                    info.BaseImages = p.AppLayers == null ? new ImageIdentifier[0] : p.AppLayers.Where(l => l.Layer != null).Select(l => l.Layer.GetImageIdentifier()).ToArray();
                    if (p.Container != null)
                    {
                        info.ContainerId = p.Container.ContainerId;
                        info.Status = ToStatusInfo(p.Container.Status);
                    }
                    return info;
                });
        }

        public static IList<CvdHistoryEventInfo> ToCvdHistoryEventInfoList(this IEnumerable<CvdHistoryEvent> events)
        {
            return events.Select(Copy<CvdHistoryEventInfo>).ToList();
        }

        #endregion

        #region Layers

        public static BaseImageInfo ToBaseImageInfo(this BaseImage baseImage)
        {
            if (baseImage == null)
            {
                return null;
            }
            var info = Copy<BaseImageInfo>(baseImage);
            info.BiIdentifier = baseImage.GetImageIdentifier();
            info.DriveLetters = baseImage.BiDriveLetters;
            return info;
        }

        public static BaseImageInfo ToBaseImageInfo(this BaseImageWithCvdCount baseImage)
        {
            var info = Copy<BaseImageInfo>(baseImage);
            info.BiIdentifier = baseImage.GetImageIdentifier();
            info.DriveLetters = baseImage.BiDriveLetters;
            info.NumOfCvds = baseImage.CvdsCount;
            info.NumOfPendingCvds = baseImage.PendingCvdsCount;
            return info;
        }

        public static IList<BaseImageInfo> ToBiInfoList(this IEnumerable<BaseImage> baseImages)
        {
            return baseImages.Select(b => b.ToBaseImageInfo()).ToList();
        }

        public static IList<BaseImageInfo> ToBiInfoList(this IEnumerable<BaseImage> baseImages, LayerStatus layerStatus)
        {
            var infos = baseImages.ToBiInfoList();
            foreach (var info in infos)
            {
                info.LayerStatus = layerStatus;
            }
            return infos;
        }

        public static IList<BaseImageInfo> ToBiInfoList(this IEnumerable<BaseImageWithCvdCount> baseImages)
        {
            return baseImages.Select(b => b.ToBaseImageInfo()).ToList();
        }

        public static QueryPage<BaseImageInfo> ToBIInfoQueryPage(this IQueryPage<BaseImageWithCvdCount> page)
        {
            return ToPage(page, b => b.ToBaseImageInfo());
        }

        public static IList<LayerGroupInfo> ToLayerGroupInfoList(this IEnumerable<LayerGroup> groups)
        {
            return groups.Select(g =>
                {
                    var info = Copy<LayerGroupInfo>(g);
                    info.Layers = g.Layers == null ? new List<BaseImageInfo>() : g.Layers.ToBiInfoList();
                    return info;
                }).ToList();
        }

        /// <summary>
        /// A page row names its base layer by name and version only.
        /// </summary>
        public static QueryPage<LayerGroupInfo> ToLayerGroupInfoQueryPage(this IQueryPage<LayerGroupWithBaseLayer> page)
        {
            return ToPage(page, g =>
                {
                    var info = Copy<LayerGroupInfo>(g);
                    info.Layers = new List<BaseImageInfo>();
                    if (g.BaseLayerId.HasValue)
                    {
                        var version = new ImageVersion(g.BaseLayerMajorVersion ?? 0, g.BaseLayerMinorVersion ?? 0);
                        info.Layers.Add(new BaseImageInfo
                            {
                                Name = g.BaseLayerName,
                                LayerType = LayerType.Base,
                                BiIdentifier = new ImageIdentifier(g.BaseLayerId.Value, version)
                            });
                    }
                    return info;
                });
        }

        /// <summary>
        /// The imported groups' layers are the stored layers of the same identifiers.
        /// </summary>
        public static IList<LayerGroup> ToLayerGroupList(IStorage storage, IEnumerable<LayerGroupInfo> groups)
        {
            var operations = ManagementEnvironment.GetCommonStorageOperations();
            return storage.RunQuery<IList<LayerGroup>>(s => groups.Select(g => new LayerGroup
                {
                    Name = g.Name,
                    Description = g.Description,
                    Layers = (g.Layers ?? new List<BaseImageInfo>())
                        .Select(l => operations.GetBaseImageByBiIdentifier(s, l.BiIdentifier, false)).ToList()
                }).ToList());
        }

        #endregion

        #region Collections, policies and rules

        private static CollectionInfo ToCollectionInfo(object collection, string filter, long cvdCount)
        {
            var info = Copy<CollectionInfo>(collection);
            info.Filter = ToFilter(filter);
            info.NumOfCVDs = (int)cvdCount;
            return info;
        }

        public static IList<CollectionInfo> ToCollectionInfoList(this IEnumerable<Collection> collections)
        {
            return collections.Select(c => ToCollectionInfo(c, c.Filter, c.Cvds == null ? 0 : c.Cvds.Count)).ToList();
        }

        public static IList<CollectionInfo> ToCollectionInfoList(this IEnumerable<CollectionWithCount> collections)
        {
            return collections.Select(c => ToCollectionInfo(c, c.Filter, c.CvdCount)).ToList();
        }

        public static IList<CollectionInfo> ToCollectionInfoList(this IEnumerable<CollectionWithCvdCount> collections)
        {
            return collections.Select(c => ToCollectionInfo(c, c.Filter, c.CvdCount)).ToList();
        }

        public static QueryPage<CollectionInfo> ToCollectionInfoQueryPage(this IQueryPage<CollectionWithCount> page)
        {
            return ToPage(page, c => ToCollectionInfo(c, c.Filter, c.CvdCount));
        }

        public static QueryPage<CollectionInfo> ToCollectionInfoQueryPage(this IQueryPage<CollectionWithCvdCount> page)
        {
            return ToPage(page, c => ToCollectionInfo(c, c.Filter, c.CvdCount));
        }

        public static PolicyInfo ToPolicyInfo(this PolicyWithCvdCount policy)
        {
            var info = Copy<PolicyInfo>(policy);
            info.PolicyIdentifier = new PolicyIdentifier(policy.ID, policy.PolicyId, new ImageVersion(policy.MajorVersion, policy.MinorVersion),
                                                         new ImageVersion(policy.FactoryVersion, 0));
            info.NumOfCVDs = policy.CvdsCount;
            info.ImageManagementOnly = policy.NoUploads;
            return info;
        }

        public static IList<PolicyInfo> ToPolicyInfoList(this IEnumerable<PolicyWithCvdCount> policies)
        {
            return policies.Select(ToPolicyInfo).ToList();
        }

        public static QueryPage<PolicyInfo> ToPolicyInfoQueryPage(this IQueryPage<PolicyWithCvdCount> page)
        {
            return ToPage(page, ToPolicyInfo);
        }

        public static IList<BIRulesDetailsInfo> ToBiRulesDetailsInfoList(this IEnumerable<BiRulesDetails> rules)
        {
            return rules.Select(Copy<BIRulesDetailsInfo>).ToList();
        }

        public static QueryPage<BIRulesDetailsInfo> ToBiRulesDetailsInfoQueryPage(this IQueryPage<BiRulesDetails> page)
        {
            return ToPage(page, Copy<BIRulesDetailsInfo>);
        }

        public static AssignmentInfo ToAssignmentInfo(Assignment assignment)
        {
            var info = Copy<AssignmentInfo>(assignment);
            info.PvdId = new PvdId(assignment.PvdId);
            if (assignment.Pvd != null)
            {
                info.PvdName = assignment.Pvd.Name;
                info.VendorName = assignment.Pvd.MachineVendorName;
                info.OSVersion = assignment.Pvd.OSVersion;
            }
            if (assignment.BaseImage != null)
            {
                info.BaseImageIdentifier = assignment.BaseImage.GetImageIdentifier();
                info.BaseImageName = assignment.BaseImage.Name;
            }
            if (assignment.Task != null)
            {
                info.TaskId = assignment.Task.TaskId;
                info.TaskName = assignment.Task.Name;
                info.StartTime = assignment.Task.StartTime;
                info.Username = assignment.Task.User;
                info.Progress = assignment.Task.Percentage;
            }
            return info;
        }

        public static IList<AssignmentInfo> ToAssignmentInfoList(this IEnumerable<Assignment> assignments)
        {
            return assignments.Select(ToAssignmentInfo).ToList();
        }

        public static QueryPage<AssignmentInfo> ToAssignmentInfoQueryPage(this IQueryPage<Assignment> page)
        {
            return ToPage(page, ToAssignmentInfo);
        }

        #endregion

        #region Events, alarms and transactions

        private static EventInfo ToEventInfo(Event e)
        {
            var info = Copy<EventInfo>(e);
            info.Id = e.EventId;
            info.Type = (sbyte)e.EventType;
            info.ShortDescriptionCode = e.ShortDescription;
            info.LongDescriptionCode = e.LongDescription;
            info.LongDescriptionParams = Event.DeserializeParams(e.LongDescriptionParams) ?? new string[0];
            return info;
        }

        public static IList<EventInfo> ToEventInfoList(this IEnumerable<Event> events)
        {
            return events.Select(ToEventInfo).ToList();
        }

        public static QueryPage<EventInfo> ToEventInfoQueryPage(this IQueryPage<Event> page)
        {
            return ToPage(page, ToEventInfo);
        }

        private static AuditEventInfo ToAuditEventInfo(AuditEvent e)
        {
            var info = Copy<AuditEventInfo>(e);
            info.OperationCode = e.Operation;
            return info;
        }

        public static IList<AuditEventInfo> ToAuditEventInfoList(this IEnumerable<AuditEvent> events)
        {
            return events.Select(ToAuditEventInfo).ToList();
        }

        public static QueryPage<AuditEventInfo> ToAuditEventInfoQueryPage(this IQueryPage<AuditEvent> page)
        {
            return ToPage(page, ToAuditEventInfo);
        }

        public static AlarmInfo ToAlarmInfo(this Alarm alarm)
        {
            return alarm == null ? null : Copy<AlarmInfo>(alarm);
        }

        public static IList<AlarmInfo> ToAlarmInfoList(this IEnumerable<Alarm> alarms)
        {
            return alarms.Select(ToAlarmInfo).ToList();
        }

        public static QueryPage<AlarmInfo> ToAlarmInfoQueryPage(this IQueryPage<Alarm> page)
        {
            return ToPage(page, ToAlarmInfo);
        }

        private static TransactionInfo ToTransactionInfo(DataTransaction transaction)
        {
            var info = Copy<TransactionInfo>(transaction);
            BaseImage baseImage = transaction.BaseImage;
            info.BaseImageName = baseImage == null ? null : baseImage.Name;
            info.BaseImageIdentifier = baseImage == null ? null : baseImage.GetImageIdentifier();
            info.MachineVersion = new ImageVersion(transaction.MajorVersion, transaction.MinorVersion);
            info.TotalSize = transaction.TotalDataSize;
            info.ActualSize = transaction.ActualTransferSize;
            info.Duration = transaction.EndTime.HasValue ? transaction.EndTime.Value - transaction.StartTime : TimeSpan.Zero;
            info.TransferDuration = TimeSpan.FromMilliseconds(transaction.TransferDuration);
            return info;
        }

        public static IList<TransactionInfo> ToTransactionInfoList(this IEnumerable<DataTransaction> transactions)
        {
            return transactions.Select(ToTransactionInfo).ToList();
        }

        public static QueryPage<TransactionInfo> ToTransactionInfoQueryPage(this IQueryPage<DataTransaction> page)
        {
            return ToPage(page, ToTransactionInfo);
        }

        public static IList<SubTransactionInfo> ToSubTransactionInfoList(this IEnumerable<SubTransaction> transactions)
        {
            return transactions.Select(t =>
                {
                    var info = Copy<SubTransactionInfo>(t);
                    info.BaseImageName = t.BaseImage == null ? null : t.BaseImage.Name;
                    info.BaseImageIdentifier = t.BaseImage == null ? null : t.BaseImage.GetImageIdentifier();
                    info.MachineVersion = new ImageVersion(t.MajorVersion, t.MinorVersion);
                    info.TotalSize = t.TotalDataSize;
                    info.ActualSize = t.ActualTransferSize;
                    info.TransactionId = t.DataTransaction == null ? 0 : t.DataTransaction.ID;
                    info.TotalFiles = t.TotalFileCount;
                    info.Server = t.Server == null ? null : t.Server.Server;
                    return info;
                }).ToList();
        }

        #endregion

        #region Reports, security, drivers and servers

        private static ReportInfo ToReportInfo(Report report)
        {
            return Copy<ReportInfo>(report);
        }

        public static IList<ReportInfo> ToReportInfoList(this IEnumerable<Report> reports)
        {
            return reports.Select(ToReportInfo).ToList();
        }

        public static QueryPage<ReportInfo> ToReportInfoQueryPage(this IQueryPage<Report> page)
        {
            return ToPage(page, ToReportInfo);
        }

        public static IList<RoleInfo> ToRoleInfoList(this IEnumerable<Role> roles, bool loadPermissions)
        {
            return roles.Select(r =>
                {
                    var info = Copy<RoleInfo>(r);
                    info.IsFixedRole = r.FixedRole;
                    if (loadPermissions)
                    {
                        info.PermissionsList = new PermissionsListInfo();
                        foreach (Permission permission in r.Permissions)
                        {
                            info.PermissionsList.SetPermission(permission.Name, true);
                        }
                    }
                    return info;
                }).ToList();
        }

        public static IList<GroupInfo> ToDomainGroupInfo(this IEnumerable<DomainGroup> groups)
        {
            return groups.Select(Copy<GroupInfo>).ToList();
        }

        public static QueryPage<GroupInfo> ToGroupInfoQueryPage(this IQueryPage<DomainGroup> page)
        {
            return ToPage(page, Copy<GroupInfo>);
        }

        private static DriverInfo ToDriverInfo(Driver driver)
        {
            var info = Copy<DriverInfo>(driver);
            info.LogicalId = driver.LogicalId == null ? null : driver.LogicalId.ToString();
            return info;
        }

        public static IList<DriverInfo> ToDriverInfoList(this IEnumerable<Driver> drivers)
        {
            return drivers.Select(ToDriverInfo).ToList();
        }

        public static QueryPage<DriverInfo> ToDriverInfoQueryPage(this IQueryPage<Driver> page)
        {
            return ToPage(page, ToDriverInfo);
        }

        /// <summary>
        /// Also names the folders that hold the driver.
        /// </summary>
        public static DriverInfo ToDriverInfoWithFolders(IDatabaseEnvironment environment, Driver driver)
        {
            var info = ToDriverInfo(driver);
            info.Folders = environment.Storage.RunQuery(s => environment.ManagementStorageOperations.ListFolders(s)
                .Where(f => f.Drivers != null && f.Drivers.Any(d => Equals(d.DriverId, driver.DriverId)))
                .Select(f => f.Name).ToArray());
            return info;
        }

        public static IList<FolderInfo> ToFolderInfoList(this IEnumerable<Folder> folders)
        {
            return folders.Select(Copy<FolderInfo>).ToList();
        }

        private static ProfileInfo ToProfileInfo(Profile profile)
        {
            var info = Copy<ProfileInfo>(profile);
            info.Filter = ToFilter(profile.Filter);
            return info;
        }

        public static IList<ProfileInfo> ToProfileInfoList(this IEnumerable<Profile> profiles)
        {
            return profiles.Select(ToProfileInfo).ToList();
        }

        public static QueryPage<ProfileInfo> ToProfileInfoQueryPage(this IQueryPage<Profile> page)
        {
            return ToPage(page, ToProfileInfo);
        }

        public static IList<MongoServerNodeInfo> ToMongoServerNodeInfoList(this IEnumerable<MongoServerNode> nodes)
        {
            return nodes.Select(Copy<MongoServerNodeInfo>).ToList();
        }

        /// <summary>
        /// A capture task with the layers it captures.
        /// </summary>
        public static AppCaptureTaskInfo ToAppCaptureTaskInfo(TaskBaseImageInfo task)
        {
            return new AppCaptureTaskInfo
            {
                TaskInfo = task.ToTaskInfo(),
                BiExtensions = (task.BiExtensions ?? new List<TaskBiExtension>()).Select(e => new AppCaptureBiExtension
                {
                    ImageId = new ImageIdentifier(e.BIID, new ImageVersion(e.MajorVersion, e.MinorVersion)),
                    BiStatus = e.Status,
                    BiName = e.Name
                }).ToList()
            };
        }

        /// <summary>
        /// The limit with the rates the servers last measured under it, summed over servers.
        /// </summary>
        public static SubnetBandwidthLimitInfoWithUsage ToSubnetBandwidthLimitInfoWithUsage(SubnetBandwidthLimit limit)
        {
            var allocations = ManagementEnvironment.Storage.RunQuery(s => ManagementEnvironment.GetCommonStorageOperations().GetAllBandwidthAllocations(s))
                                                   .Where(a => a.RuleId == limit.Id).ToList();
            Func<Enums.LinkDirection, long> rate = direction => allocations.Where(a => a.Direction == direction).Sum(a => a.LastAverageUsage ?? 0);
            return new SubnetBandwidthLimitInfoWithUsage(limit.SubnetMaskV4.HasValue ? NetUtils.DecodeSubnetMaskV4(limit.SubnetMaskV4.Value) : null,
                                                         limit.Site, limit.DownloadLimit, limit.UploadLimit, limit.StartTime, limit.EndTime,
                                                         DaysOfWeekUtility.ToDaysOfWeekString(limit.DaysOfWeek),
                                                         rate(Enums.LinkDirection.Incoming), rate(Enums.LinkDirection.Outgoing));
        }

        /// <summary>
        /// The subnet and the days come as text and are stored encoded, as the limits are read back.
        /// </summary>
        public static SubnetBandwidthLimit ToSubnetBandwitdhLimit(this SubnetBandwidthLimitInfo limit)
        {
            var converted = Copy<SubnetBandwidthLimit>(limit);
            converted.SubnetMaskV4 = NetUtils.CreateSubnetMaskV4(limit.SubnetMaskV4);
            converted.DaysOfWeek = limit.DaysOfWeek == null ? (byte)0 : (byte)DaysOfWeekUtility.DaysOfWeekFromString(limit.DaysOfWeek);
            return converted;
        }

        #endregion

        #region Timeline

        public static TimelineInfo ToTimelineInfo(AuditEvent auditEvent)
        {
            return new TimelineAuditEventInfo
            {
                Type = TimelineType.AuditEvent,
                StartTime = auditEvent.Time,
                Id = auditEvent.ID,
                OperationCode = auditEvent.Operation,
                Details = auditEvent.Details
            };
        }

        public static TimelineInfo ToTimelineInfo(Entities.Event e)
        {
            return new TimelineEventInfo
            {
                Type = TimelineType.Event,
                StartTime = e.StartTime,
                EndTime = e.LastTime,
                Id = e.EventId,
                EventType = (sbyte)e.EventType,
                Severity = (sbyte)e.Severity,
                ShortDescriptionCode = e.ShortDescription,
                LongDescriptionCode = e.LongDescription,
                Counter = e.Counter
            };
        }

        public static TimelineInfo ToTimelineInfo(Assignment assignment)
        {
            return new TimelineAssignmentInfo
            {
                Type = TimelineType.Assignment,
                StartTime = assignment.Task.StartTime,
                EndTime = assignment.EndTime,
                Id = assignment.ID,
                TaskId = assignment.Task.TaskId,
                Status = assignment.Status,
                Progress = (int)assignment.Task.Percentage,
                AssignmentType = assignment.Type,
                Name = assignment.BaseImage.Name
            };
        }

        public static TimelineInfo ToTimelineInfo(Task task)
        {
            return new TimelineTaskInfo
            {
                Type = TimelineType.Task,
                StartTime = task.StartTime,
                EndTime = task.Complete ? task.EndTime : (DateTime?)null,
                TaskId = task.TaskId,
                Name = task.Name,
                Status = task.Status,
                StatusCode = task.StatusCode,
                Progress = (int)task.Percentage
            };
        }

        /// <summary>
        /// A transaction that has ended is complete; one still running shows no progress.
        /// </summary>
        public static TimelineInfo ToTimelineInfo(DataTransaction transaction)
        {
            return new TimelineDataTransactionInfo
            {
                Type = TimelineType.DataTransaction,
                StartTime = transaction.StartTime,
                EndTime = transaction.EndTime,
                TransactionId = transaction.ID,
                MachineVersion = new ImageVersion(transaction.MajorVersion, transaction.MinorVersion),
                Status = transaction.Status,
                TransactionType = transaction.TransactionType,
                TotalFileCount = transaction.TotalFileCount,
                TotalDataSize = transaction.TotalDataSize,
                ActualTransferSize = transaction.ActualTransferSize,
                Progress = transaction.EndTime.HasValue ? 100 : 0
            };
        }

        public static TimelineInfo ToTimelineInfo(Alarm alarm)
        {
            return new TimelineAlarmInfo
            {
                Type = TimelineType.Alarm,
                StartTime = alarm.OpenTime,
                EndTime = alarm.CloseTime,
                AlarmId = alarm.AlarmId,
                PvdId = alarm.PvdId,
                AlarmType = alarm.AlarmType,
                Obsolete = alarm.Obsolete,
                Details = alarm.Details,
                Description = alarm.Description,
                CloseReason = alarm.CloseReason
            };
        }

        /// <summary>
        /// Each snapshot of the CVD at the time it was taken.
        /// </summary>
        public static IList<TimelineInfo> ToTimelineInfo(this IEnumerable<ArchiveInfo> archives)
        {
            return archives.Select(a => (TimelineInfo)new TimelineSnapshotInfo
            {
                Type = TimelineType.Snapshot,
                StartTime = a.ArchiveTime,
                MachineVersion = a.Version
            }).ToList();
        }

        #endregion
    }
}
