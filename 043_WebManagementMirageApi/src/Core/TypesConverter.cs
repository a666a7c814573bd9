using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Security;
using DocAttributes;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Management.MirageApi.Faults;
using Web.Management.MirageApi.Query;
using Web.Management.MirageApi.Types;
using AssignmentStatus = Ralsalia.Common.SerializedObjects.AssignmentStatus;
using AssignmentType = Ralsalia.Common.SerializedObjects.AssignmentType;
using ImageVersion = Web.Management.MirageApi.Types.ImageVersion;
using TaskName = Ralsalia.Common.SerializedObjects.TaskName;

namespace Web.Management.MirageApi.Core
{
    /// <summary>
    /// Converts between the API's types and the management server's: query filters to filter
    /// expressions, server records to API details, validation results and exceptions to
    /// operation results and faults.
    /// </summary>
    public static class TypesConverter
    {
        private const string QueryDefinitionArgument = "queryDefinition";

        /// <summary>
        /// The server field each API filter field filters on.
        /// </summary>
        private static readonly Dictionary<FilterField, ElementProperties> Fields = new Dictionary<FilterField, ElementProperties>
        {
            { FilterField.VOLUME_ID, ElementProperties.VOLUME_ID },
            { FilterField.VOLUME_NAME, ElementProperties.VOLUME_NAME },
            { FilterField.VOLUME_PATH, ElementProperties.VOLUME_PATH },
            { FilterField.DEVICE_ID, ElementProperties.CONTAINER_ID },
            { FilterField.DEVICE_NAME, ElementProperties.CONTAINER_MACHINE_NAME },
            { FilterField.DEVICE_USER_NAME, ElementProperties.CONTAINER_USERNAME },
            { FilterField.DEVICE_MODEL_NAME, ElementProperties.CONTAINER_MODEL },
            { FilterField.DEVICE_VENDOR_NAME, ElementProperties.CONTAINER_VENDOR },
            { FilterField.DEVICE_OS_VERSION, ElementProperties.CONTAINER_OS_VERSION },
            { FilterField.DEVICE_CONNECTION_STATE, ElementProperties.CONTAINER_CONNECTION_STATE },
            { FilterField.DEVICE_OS, ElementProperties.CONTAINER_OS_VERSION },
            { FilterField.CVD_ID, ElementProperties.CVD_ID },
            { FilterField.CVD_DEVICE_ID, ElementProperties.CVD_CONTAINER_ID },
            { FilterField.CVD_POLICY_ID, ElementProperties.CVD_POLICY_ID },
            { FilterField.CVD_NAME, ElementProperties.CVD_NAME },
            { FilterField.CVD_USER_NAME, ElementProperties.CVD_USERNAME },
            { FilterField.CVD_POLICY_NAME, ElementProperties.CVD_POLICY_NAME },
            { FilterField.CVD_DEVICE_CONNECTION_STATE, ElementProperties.CVD_CONTAINER_CONNECTION_STATE },
            { FilterField.CVD_DEVICE_CLIENT_STATUS, ElementProperties.CVD_CONTAINER_CLIENT_STATUS },
            { FilterField.CVD_CLIENT_STATE, ElementProperties.CVD_CONTAINER_CLIENT_STATUS },
            { FilterField.CVD_PROGRESS, ElementProperties.CVD_CONTAINER_OPERATION_PROGRESS },
            { FilterField.CVD_MACHINE_VERSION, ElementProperties.CVD_MACHINE_VERSION },
            { FilterField.CVD_DEVICE_OS, ElementProperties.CVD_OS_VERSION },
            { FilterField.POLICY_ID, ElementProperties.POLICY_ID },
            { FilterField.POLICY_NAME, ElementProperties.POLICY_NAME },
            { FilterField.BASE_IMAGE_LAYER_ID, ElementProperties.BASE_IMAGE_ID },
            { FilterField.BASE_IMAGE_LAYER_TYPE, ElementProperties.BASE_IMAGE_LAYER_TYPE },
            { FilterField.BASE_IMAGE_LAYER_NAME, ElementProperties.BASE_IMAGE_NAME },
            { FilterField.COLLECTION_ID, ElementProperties.COLLECTION_ID },
            { FilterField.COLLECTION_NAME, ElementProperties.COLLECTION_NAME },
            { FilterField.COLLECTION_DESCRIPTION, ElementProperties.COLLECTION_DESCRIPTION },
            { FilterField.DOWNLOAD_ONLY_MIGRATION_STATUS, ElementProperties.CVD_DOWNLOAD_STATUS },
            { FilterField.ASSIGNMENT_CVD_ID, ElementProperties.ASSIGNMENT_CVD_ID },
            { FilterField.ASSIGNMENT_CVD_NAME, ElementProperties.ASSIGNMENT_CVD_NAME },
            { FilterField.ASSIGNMENT_LAYER_NAME, ElementProperties.ASSIGNMENT_BASE_IMAGE_NAME },
            { FilterField.ASSIGNMENT_USERNAME, ElementProperties.ASSIGNMENT_USERNAME },
            { FilterField.ASSIGNMENT_STATUS, ElementProperties.ASSIGNMENT_STATUS },
            { FilterField.ASSIGNMENT_TYPE, ElementProperties.ASSIGNMENT_TYPE },
            { FilterField.ASSIGNMENT_TASK_NAME, ElementProperties.ASSIGNMENT_TASK_NAME },
            { FilterField.ASSIGNMENT_ID, ElementProperties.ASSIGNMENT_ID },
        };

        /// <summary>
        /// An image id filters on two server fields: the id and the version.
        /// </summary>
        private static readonly Dictionary<FilterField, ElementProperties[]> ImageFields = new Dictionary<FilterField, ElementProperties[]>
        {
            { FilterField.POLICY_IMAGEID, new[] { ElementProperties.POLICY_ID, ElementProperties.POLICY_VERSION } },
            { FilterField.BASE_IMAGE_LAYER_IMAGEID, new[] { ElementProperties.BASE_IMAGE_ID, ElementProperties.BASE_IMAGE_VERSION } },
            { FilterField.CVD_POLICY_IMAGEID, new[] { ElementProperties.CVD_POLICY_ID, ElementProperties.CVD_POLICY_VERSION } },
        };

        /// <summary>
        /// The message for a string the API does not list, by the class that lists the strings.
        /// </summary>
        private static readonly Dictionary<Type, string> StringErrors = new Dictionary<Type, string>
        {
            { typeof(ClientStateStrings), Strings.ClientStateNotAllowed },
            { typeof(OsVersionStrings), Strings.InvalidOs },
            { typeof(DownloadOnlyMigrationStatus), Strings.InvalidDownloadOnlyMigrationStatus },
            { typeof(Types.AssignmentStatus), Strings.AssignmentStatusNotAllowed },
            { typeof(Types.AssignmentType), Strings.AssignmentTypeNotAllowed },
            { typeof(Types.TaskName), Strings.TaskNameNotAllowed },
        };

        private static readonly Dictionary<MigrationDownloadOnlyStatusTypes, string> DownloadStatuses = new Dictionary<MigrationDownloadOnlyStatusTypes, string>
        {
            { MigrationDownloadOnlyStatusTypes.Completed, DownloadOnlyMigrationStatus.COMPLETE },
            { MigrationDownloadOnlyStatusTypes.Failed, DownloadOnlyMigrationStatus.FAILED },
            { MigrationDownloadOnlyStatusTypes.Downloading, DownloadOnlyMigrationStatus.DOWNLOADING },
        };

        /// <summary>
        /// The client state of each desktop state a device reports.
        /// </summary>
        private static readonly Dictionary<DesktopState, ClientState> ClientStates = new Dictionary<DesktopState, ClientState>
        {
            { DesktopState.Idle, ClientState.Idle },
            { DesktopState.PendingReboot, ClientState.PendingReboot },
            { DesktopState.ForcedReboot, ClientState.ForceReboot },
            { DesktopState.PendingUpgrade, ClientState.PendingUpgrade },
            { DesktopState.PvdPending, ClientState.PendingRestore },
            { DesktopState.PvdNotAssigned, ClientState.PendingAssignment },
            { DesktopState.Suspended, ClientState.Suspended },
            { DesktopState.Malfunction, ClientState.WaitingForService },
            { DesktopState.Throttled, ClientState.Throttled },
            { DesktopState.PendingUserAuthentication, ClientState.PendingUserAuthentication },
            { DesktopState.Snoozed, ClientState.Snoozed },
            { DesktopState.BranchReflectorIsBusy, ClientState.BranchReflectorIsBusy },
            { DesktopState.ProvisioningBiClonePending, ClientState.WaitingDeviceProvisioning },
            { DesktopState.RecordingLayer, ClientState.RecordingAppLayer },
            { DesktopState.NoPotentialBranchReflectors, ClientState.NoPotentialBranchReflectors },
            { DesktopState.BranchReflectorIsCaching, ClientState.BranchReflectorIsCaching },
            { DesktopState.PendingUserAuthentication_Gateway, ClientState.PendingGatewayLogin },
            { DesktopState.PendingRebootStreaming, ClientState.PendingRebootStreaming },
        };

        /// <summary>
        /// Each desktop action with its client state while running, initializing and finalizing.
        /// </summary>
        private static readonly object[][] ActionStates =
        {
            new object[] { DesktopState.UploadChanges, ClientState.Uploading, ClientState.UploadInitializing, ClientState.UploadChangesFinalizing },
            new object[] { DesktopState.Restore, ClientState.RestorePrefetch, ClientState.RestoreInitializing, ClientState.RestorePrefetchFinalizing },
            new object[] { DesktopState.Streaming, ClientState.RestoreStreaming, ClientState.RestoreStreamingInitializing, ClientState.RestoreStreamingFinalizing },
            new object[] { DesktopState.DownloadImage, ClientState.UpdateLayers, ClientState.UpdateLayersInitializing, ClientState.UpdateLayersFinalizing },
            new object[] { DesktopState.Rebase, ClientState.RebasePrefetching, ClientState.RebasePrefetchInitializing, ClientState.RebasePrefetchFinalizing },
            new object[] { DesktopState.Migration, ClientState.Migration, ClientState.MigrationInitializing, ClientState.MigrationFinalizing },
            new object[] { DesktopState.SetDriverLibrary, ClientState.DriverLibraryUpdate, ClientState.DriverLibraryUpdateInitializing, ClientState.DriverLibraryUpdateFinalizing },
            new object[] { DesktopState.RestoreUserData, ClientState.RestoreUserData, ClientState.RestoreUserDataInitializing, ClientState.RestoreUserDataFinalizing },
            new object[] { DesktopState.Provisioning, ClientState.DeviceProvisioning, ClientState.DeviceProvisoningInitializing, ClientState.DeviceProvisioningFinalizing },
            new object[] { DesktopState.PreLayerRecording, ClientState.AppLayerRecording, ClientState.AppLayerRecordingInitializing, ClientState.AppLayerRecordingFinalizing },
            new object[] { DesktopState.PostLayerRecording, ClientState.AppLayerCapture, ClientState.AppLayerCaptureInitializing, ClientState.AppLayerCaptureFinalizing },
            new object[] { DesktopState.EmptyUpload, ClientState.Synchronizing, ClientState.SynchronizingInitializing, ClientState.SynchronizingFinalizing },
        };

        static TypesConverter()
        {
            foreach (var action in ActionStates)
            {
                var desktopState = (DesktopState)action[0];
                ClientStates[desktopState] = (ClientState)action[1];
                ClientStates[desktopState | DesktopState.Initializing] = (ClientState)action[2];
                ClientStates[desktopState | DesktopState.Finalizing] = (ClientState)action[3];
            }
        }

        #region Query filters

        /// <summary>
        /// Null for no filter. And and Or filters convert each of their filters.
        /// </summary>
        public static FilterExpression ToFilterExpression(QueryFilter filter)
        {
            if (filter == null)
            {
                return null;
            }

            var container = filter as IQueryFilterContainer;
            if (container != null)
            {
                var expressions = container.Filters.Select(ToFilterExpression).ToList();
                return filter is QueryFilterOr
                    ? (FilterExpression)FilterExpressions.Or(new FilterDescription[0], expressions)
                    : FilterExpressions.And(new FilterDescription[0], expressions);
            }

            var valueFilter = (IQueryValueFilter)filter;
            ElementProperties[] imageFields;
            if (ImageFields.TryGetValue(valueFilter.Field, out imageFields))
            {
                var imageId = valueFilter.Value as ImageId;
                if (imageId == null || imageId.Id == null || imageId.Version == null)
                {
                    throw new ArgumentException(Strings.IdAndVersionCanNotBeNull, QueryDefinitionArgument);
                }

                var id = new FilterDescription(imageFields[0], valueFilter.Operator, ToIdValue(imageId.Id, typeof(int)));
                var version = new FilterDescription(imageFields[1], valueFilter.Operator, CommonUtil.ToImageVersion(imageId.Version));
                // Not equal to an image is a different id or a different version.
                return valueFilter.Operator.Equals(QueryFilterOperator.Neq)
                    ? (FilterExpression)FilterExpressions.Or(id, version)
                    : FilterExpressions.And(id, version);
            }

            ElementProperties field;
            if (!Fields.TryGetValue(valueFilter.Field, out field))
            {
                throw new ArgumentException(string.Format(Strings.UnknownField, valueFilter.Field), QueryDefinitionArgument);
            }

            return FilterExpressions.Single(new FilterDescription(field, valueFilter.Operator, ToFilterValue(valueFilter.Field, valueFilter.Value)));
        }

        /// <summary>
        /// The value as the server compares it, checked against the field's expected value type.
        /// </summary>
        private static object ToFilterValue(FilterField field, object value)
        {
            var member = typeof(FilterField).GetField(field.ToString());
            var expected = member.GetCustomAttribute<ExpectedFilterValueTypeAttribute>();
            if (value == null)
            {
                if (expected.AllowNull == ValueAllowNull.Nullable)
                {
                    return null;
                }
                throw new ArgumentException(Strings.FilterValueCannotBeNull, QueryDefinitionArgument);
            }

            if ((expected.ValueType == typeof(int) || expected.ValueType == typeof(long)) && value is IConvertible && !(value is string))
            {
                value = Convert.ChangeType(value, expected.ValueType);
            }
            if (!expected.ValueType.IsInstanceOfType(value))
            {
                throw new ArgumentException(string.Format(Strings.InvalidFilterValueType, field), QueryDefinitionArgument);
            }

            var strings = member.GetCustomAttribute<ExpectedFilterValueStringsAttribute>();
            if (strings != null)
            {
                return FromApiString(strings.StringValueType, (string)value);
            }

            var boolean = member.GetCustomAttribute<BooleanValueConversion>();
            if (boolean != null)
            {
                return (bool)value ? boolean.TrueValue : boolean.FalseValue;
            }

            var id = value as Id;
            if (id != null)
            {
                var idType = member.GetCustomAttribute<ExpectedIdValueTypeAttribute>();
                return ToIdValue(id, idType != null ? idType.ExpectedIdValueType : typeof(long));
            }

            var version = value as ImageVersion;
            if (version != null)
            {
                return CommonUtil.ToImageVersion(version);
            }

            if (value is ClientState)
            {
                return ToContainerStatus((ClientState)value);
            }

            if (value is OsVersion)
            {
                return (int)(OsVersion)value;
            }

            return value;
        }

        private static object ToIdValue(Id id, Type idType)
        {
            if (idType != typeof(int))
            {
                return id.IdValue;
            }
            if (id.IdValue < int.MinValue || id.IdValue > int.MaxValue)
            {
                throw new ArgumentException(Strings.IdValueShouldBeInt32, QueryDefinitionArgument);
            }
            return (int)id.IdValue;
        }

        /// <summary>
        /// The server value of one of the strings an API class lists.
        /// </summary>
        private static object FromApiString(Type stringsType, string value)
        {
            var listed = stringsType.GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.IsDefined(typeof(StringMemberAttribute), false))
                .FirstOrDefault(f => (string)f.GetValue(null) == value);
            if (listed != null)
            {
                if (stringsType == typeof(ClientStateStrings))
                {
                    return ToContainerStatus((ClientState)Enum.Parse(typeof(ClientState), value));
                }
                if (stringsType == typeof(OsVersionStrings))
                {
                    return (int)Enum.GetValues(typeof(OSVersion)).Cast<OSVersion>().First(os => ToOsString((int)os) == value);
                }
                if (stringsType == typeof(DownloadOnlyMigrationStatus))
                {
                    return (int)DownloadStatuses.First(s => s.Value == value).Key;
                }
                if (stringsType == typeof(Types.AssignmentStatus))
                {
                    return (int)Enum.Parse(typeof(AssignmentStatus), value);
                }
                if (stringsType == typeof(Types.AssignmentType))
                {
                    return (int)Enum.Parse(typeof(AssignmentType), value);
                }
                TaskName taskName;
                if (stringsType == typeof(Types.TaskName) && Enum.TryParse(value, out taskName))
                {
                    return (byte)taskName;
                }
            }
            throw new ArgumentException(string.Format(StringErrors[stringsType], value), QueryDefinitionArgument);
        }

        /// <summary>
        /// The device status the server filters client states on.
        /// </summary>
        private static ContainerServiceStatusInfo ToContainerStatus(ClientState state)
        {
            var desktopStates = ClientStates.Where(s => s.Value == state).Select(s => s.Key).ToList();
            if (!desktopStates.Any())
            {
                throw new ArgumentException(string.Format(Strings.ClientStateNotAllowed, state), QueryDefinitionArgument);
            }
            return new ContainerServiceStatusInfo { State = (int)desktopStates[0], VerifyingDownload = false };
        }

        #endregion

        #region Query results

        /// <summary>
        /// The page's records as API details. The server counts pages from 1, the API from 0.
        /// </summary>
        public static QueryResult ParseQueryPage<T>(QueryPage<T> queryPage)
        {
            return new QueryResult
            {
                Elements = queryPage.Elements.Select(e => ParseElement(e)).ToArray(),
                PageIndex = queryPage.PageIndex - 1,
                PageCount = queryPage.PageCount,
                TotalElements = queryPage.TotalElements,
                NextPageAvailable = queryPage.NextPageAvailable
            };
        }

        private static object ParseElement(object element)
        {
            switch (element)
            {
                case VolumeWithCvdCount volume:
                    return new VolumeDetails { Id = Id.ForVolume(volume), Name = volume.Name, Path = volume.Path };
                case ContainerInfo device:
                    return new DeviceDetails
                    {
                        Id = Id.ForContainer(device.ContainerId),
                        Name = device.MachineName,
                        UserName = device.Username,
                        OsVersion = Enum.IsDefined(typeof(OsVersion), device.OsVersion) ? (OsVersion)device.OsVersion : OsVersion.OTHER,
                        Os = ToOsString(device.OsVersion),
                        VendorName = device.MachineVendorName,
                        ModelName = device.MachineModelName,
                        Connected = (ContainerState)(int)device.Attributes == ContainerState.Connected,
                        LastConnectedTime = device.ConnectTime,
                        OperationTime = device.OperationTime
                    };
                case PolicyInfo policy:
                    return new PolicyDetails { ImageId = ToImageId(policy.PolicyIdentifier), Name = policy.Name };
                case BaseImageInfo layer:
                    return new LayerDetails { ImageId = ToImageId(layer.BiIdentifier), Name = layer.Name };
                case CollectionInfo collection:
                    return new CollectionDetails { Id = Id.ForCollection(collection.CollectionId), Name = collection.Name, Description = collection.Description };
                case CvdAppLayerInfo cvd:
                    var details = ToCvdDetails(cvd.PvdId, cvd.ContainerId, cvd.PolicyIdentifier, cvd.Attributes, cvd.Status, cvd.OsVersion);
                    details.Name = cvd.Name;
                    details.UserName = cvd.Username;
                    details.OperationProgress = cvd.OperationProgress;
                    details.BaseImageId = ToImageId(cvd.ActualBaseImageIdentifier);
                    details.LastConnectedTime = cvd.ConnectTime;
                    details.LastUploadTime = cvd.LastUploadTime;
                    details.MachineVersion = ToImageVersion(cvd.MachineVersion);
                    details.AppLayerImageIds = cvd.BaseImages != null ? cvd.BaseImages.Select(ToImageId).ToArray() : new ImageId[0];
                    return details;
                case ManagementCvdInfo cvd:
                    details = ToCvdDetails(cvd.PvdId, cvd.ContainerId, cvd.PolicyIdentifier, cvd.Attributes, cvd.Status, cvd.OsVersion);
                    details.Name = cvd.Name;
                    details.UserName = cvd.Username;
                    details.OperationProgress = cvd.OperationProgress;
                    details.BaseImageId = ToImageId(cvd.ActualBaseImageIdentifier);
                    details.LastConnectedTime = cvd.ConnectTime;
                    details.LastUploadTime = cvd.LastUploadTime;
                    details.MachineVersion = ToImageVersion(cvd.MachineVersion);
                    return details;
                case CvdMigrationDownloadStatusInfo migration:
                    string status;
                    return new CvdDownloadOnlyMigrationDetails
                    {
                        CvdId = Id.ForCvd(migration.CvdId),
                        DownloadOnlyMigrationStatus = DownloadStatuses.TryGetValue(migration.DownloadStatus, out status) ? status : null
                    };
                case AssignmentInfo assignment:
                    return new AssignmentDetails
                    {
                        Id = new Id { IdValue = assignment.Id },
                        CvdId = Id.ForCvd(assignment.PvdId),
                        CvdName = assignment.PvdName,
                        LayerId = ToImageId(assignment.BaseImageIdentifier),
                        LayerName = assignment.BaseImageName,
                        UserName = assignment.Username,
                        Status = ToApiString(typeof(Types.AssignmentStatus), ((AssignmentStatus)assignment.Status).ToString()),
                        Type = ToApiString(typeof(Types.AssignmentType), ((AssignmentType)assignment.Type).ToString()),
                        Progress = assignment.Progress,
                        TaskName = ToApiString(typeof(Types.TaskName), assignment.TaskName.ToString())
                    };
                default:
                    throw new NotSupportedException(Strings.UnknownTypeToConvert);
            }
        }

        private static CvdDetails ToCvdDetails(PvdId cvdId, ContainerId deviceId, PolicyIdentifier policy, long attributes, ContainerServiceStatusInfo status, int os)
        {
            ClientState state;
            if (status == null || !ClientStates.TryGetValue((DesktopState)status.State, out state))
            {
                state = ClientState.Others;
            }
            return new CvdDetails
            {
                Id = Id.ForCvd(cvdId),
                DeviceId = Id.ForContainer(deviceId),
                PolicyId = Id.ForPolicy(policy),
                PolicyImageId = ToImageId(policy),
                Connected = deviceId != null && (ContainerState)(int)attributes == ContainerState.Connected,
                State = state,
                ClientState = state.ToString(),
                Os = ToOsString(os)
            };
        }

        /// <summary>
        /// The name when the API class lists it, else Others.
        /// </summary>
        private static string ToApiString(Type stringsType, string name)
        {
            var field = stringsType.GetField(name, BindingFlags.Public | BindingFlags.Static);
            return field != null && field.IsDefined(typeof(StringMemberAttribute), false) ? name : "Others";
        }

        /// <summary>
        /// The OsVersionStrings value of an OS code; unknown codes are OTHER.
        /// </summary>
        private static string ToOsString(int os)
        {
            return Enum.IsDefined(typeof(OSVersion), (short)os)
                ? ((OSVersion)os).ToString().Replace("Embedded", "_Embedded").ToUpperInvariant()
                : OsVersionStrings.OTHER;
        }

        private static ImageId ToImageId(IDVersionIdentifier identifier)
        {
            return identifier == null ? null : new ImageId { Id = new Id { IdValue = identifier.ID }, Version = ToImageVersion(identifier.Version) };
        }

        private static ImageVersion ToImageVersion(Ralsalia.Common.SerializedObjects.ImageVersion version)
        {
            return version == null ? null : new ImageVersion { Major = version.Major, Minor = version.Minor };
        }

        /// <summary>
        /// A device event of one of the two types the API reports.
        /// </summary>
        public static ClientEvent ParseEvent(Ralsalia.Management.Common.EventInfo info)
        {
            var type = (ClientEventType)info.Type;
            return new ClientEvent
            {
                EventId = Id.ForEvent(info.Id),
                CvdId = Id.ForCvd(info.CvdId),
                DeviceId = Id.ForContainer(info.ContainerId),
                Source = info.Source,
                Counter = info.Counter,
                StartTime = info.StartTime,
                LastTime = info.LastTime,
                Type = type,
                EventType = type == ClientEventType.JOIN_DOMAIN ? EventTypeString.JoinDomain : EventTypeString.ClientProgress
            };
        }

        #endregion

        #region Operation arguments and results

        public static DomainInfo ParseMigrationDomain(MachineIdentityInfo identityInfo)
        {
            return new DomainInfo
            {
                MachineName = identityInfo.MachineName,
                DomainMember = identityInfo.DomainMember,
                DomainName = identityInfo.DomainOrWorkgroupName,
                User = identityInfo.User,
                Password = identityInfo.Password,
                OU = identityInfo.OU
            };
        }

        public static ImageIdentifier ParseMigrationImageId(ImageId imageId)
        {
            return new ImageIdentifier((int)imageId.Id.IdValue, CommonUtil.ToImageVersion(imageId.Version));
        }

        public static CvdIdDomainInfoPair ParseMigrationTarget(MigrationTarget target)
        {
            return new CvdIdDomainInfoPair { PvdId = new PvdId(target.CvdId.IdValue), DomainInfo = ParseMigrationDomain(target.IdentityInfo) };
        }

        /// <summary>
        /// Passed and ignored problems succeed, blocking ones fail, and warnings fail unless
        /// ignoreWarnings; a failure carries the problems' description.
        /// </summary>
        public static OperationResult ParseValidateMigrationResult(AssignmentCompatibilityValidationResult validation, bool ignoreWarnings)
        {
            var status = validation.Status;
            var success = status == AssignmentCompatibilityValidationResult.ValidationCode.Passed
                          || status == AssignmentCompatibilityValidationResult.ValidationCode.Ignored
                          || (status == AssignmentCompatibilityValidationResult.ValidationCode.Warn && ignoreWarnings);
            return new OperationResult
            {
                Success = success,
                Result = validation.ElementId,
                Fault = success ? null : new MethodFault(validation.Description)
            };
        }

        /// <summary>
        /// Why each failed assignment failed, one sentence each.
        /// </summary>
        public static string ToAssignmentFaultDescription(IEnumerable<AssignmentInfo> failedAssignments)
        {
            return string.Join(" ", failedAssignments.Select(a =>
                a.Status == (int)AssignmentStatus.Rejected ? Strings.RejectAssignment
                : a.Status == (int)AssignmentStatus.Blocked ? Strings.BlockedAssignment
                : Strings.CannelAssignment));
        }

        /// <summary>
        /// The typed fault a client receives for an exception that no operation turned into one.
        /// </summary>
        public static MethodFault ToMethodFault(Exception error)
        {
            var serverFault = error as FaultException<ManagementServerFaultCode>;
            if (serverFault != null)
            {
                return new ManagementFault(Strings.ServerError + " " + serverFault.Detail.MinorCodeString,
                    (long)serverFault.Detail.MajorCode, (long)serverFault.Detail.MinorCode);
            }
            if (error is SessionNotAuthenticatedException)
            {
                return new NotAuthenticated();
            }
            if (error is SecurityAccessDeniedException || error is UnauthorizedAccessException)
            {
                return new AccessDenied();
            }
            var argument = error as ArgumentException;
            if (argument != null)
            {
                // The message without the parameter line the exception appends.
                return new InvalidArgument(argument.ParamName, argument.Message.Split('\n')[0].TrimEnd('\r'));
            }
            if (error is NotSupportedException)
            {
                return new NotSupportedFault(error.Message);
            }
            return new RuntimeFault();
        }

        #endregion
    }
}
