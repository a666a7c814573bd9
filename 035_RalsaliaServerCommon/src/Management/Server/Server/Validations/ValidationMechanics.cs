using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    /// <summary>
    /// Runs the checks of one flow: the regulator names the validator types, the smith forges
    /// them, the fetching station reads the data they need and the operator runs them. Each
    /// validated CVD or device gets one result naming it. A verifying instance runs only the
    /// validators that block (or that ask to run anyway) and stops at the first problem.
    /// </summary>
    public class ValidationMechanics : IValidationMechanics
    {
        private readonly IRegulator regulator;
        private readonly IValidationSmith smith;
        private readonly IFetchingStation fetchingStation;
        private readonly IValidationsOperator validationsOperator;
        private readonly IDriveLetterValidator driveLetterValidator;
        private readonly bool verification;

        public ValidationMechanics(IRegulator regulator, IValidationSmith smith, IFetchingStation fetchingStation,
                                   IValidationsOperator validationsOperator, IDriveLetterValidator driveLetterValidator, bool verification)
        {
            this.regulator = regulator;
            this.smith = smith;
            this.fetchingStation = fetchingStation;
            this.validationsOperator = validationsOperator;
            this.driveLetterValidator = driveLetterValidator;
            this.verification = verification;
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateSetDriverLibrary(IList<PvdId> cvdIds)
        {
            return CvdResults(regulator.GetSetDriverLibraryValidations(), Cvds(cvdIds, null, null, null));
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateLayersAssignment(IList<PvdId> cvdIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers,
                                                                                 IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly)
        {
            var data = Cvds(cvdIds, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers);
            data.DownloadOnlyAssignment = downloadOnly;
            return CvdResults(regulator.GetLayersAssignmentValidations(), data);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateBaseLayerEnforcement(IList<PvdId> cvdIds)
        {
            return CvdResults(regulator.GetBaseLayerEnforcementValidations(), Cvds(cvdIds, null, null, null));
        }

        /// <summary>
        /// The migrated CVDs get a new system, so their present app layers are not carried over.
        /// </summary>
        public IList<AssignmentCompatibilityValidationResult> ValidateMigration(IList<CvdIdDomainInfoPair> migrationPairs, ImageIdentifier biIdentifier,
                                                                          IList<ImageIdentifier> addedLayerIdentifiers, bool verifyApplyMigration)
        {
            var data = new ValidationDataIn
                       {
                           IgnorePreviousAppLayers = true,
                           Info = migrationPairs.Select(x => new ValidationRequestInfo
                                                             {
                                                                 CvdId = x.PvdId,
                                                                 DomainInfo = x.DomainInfo,
                                                                 BaseImageIdentifier = biIdentifier,
                                                                 AddedAppLayersIdentifiers = addedLayerIdentifiers,
                                                                 CustomValidationFlags = verifyApplyMigration ? CustomValidationFlags.ApplyMigration : CustomValidationFlags.None
                                                             }).ToList()
                       };
            return CvdResults(regulator.GetOsMigrationValidations(), data);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateLayersAssignmentToDevice(IList<ContainerId> deviceIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers)
        {
            return DeviceResults(regulator.GetLayersAssignmentToDeviceValidations(), Devices(deviceIds.Select(x => Device(x, null)), biIdentifier, layerIdentifiers));
        }

        public AssignmentCompatibilityValidationResult ValidateLayersAssignmentToEntitlement(ContainerId sourceVmDeviceIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers)
        {
            return DeviceResults(regulator.GetLayersAssignmentToEntitlementValidations(),
                                 Devices(new[] { Device(sourceVmDeviceIds, null) }, biIdentifier, layerIdentifiers)).Single();
        }

        public AssignmentCompatibilityValidationResult ValidateDomainInfoForEntitlement(DomainInfo domainInfo)
        {
            var data = new ValidationDataIn { Info = new List<ValidationRequestInfo> { new ValidationRequestInfo { DomainInfo = domainInfo } } };
            return Results(regulator.GetDomainInfoForEntitlementValidations(), data, (info, request) => new AssignmentCompatibilityValidationResult()).Single();
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateRebase(PvdId cvdId, ContainerId deviceId, ImageIdentifier baseImage, IList<ImageIdentifier> addedAppLayers,
                                                                              IList<ImageIdentifier> removedAppLayers, DomainInfo domainInfo)
        {
            return WithDrives(regulator.GetRebaseValidations(), Rebase(cvdId, deviceId, baseImage, addedAppLayers, removedAppLayers, domainInfo));
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateUserDataRestore(PvdId cvdId, ContainerId deviceId, DomainInfo domainInfo)
        {
            var request = new ValidationRequestInfo { CvdId = cvdId, ContainerId = deviceId, DomainInfo = domainInfo, CustomValidationFlags = CustomValidationFlags.RestoreUserData };
            return WithDrives(regulator.GetRestoreUserDataValidations(), request);
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateForceUpload(PvdId cvdId, ContainerId container)
        {
            return WithDrives(regulator.GetForceUploadValidations(), new ValidationRequestInfo { CvdId = cvdId, ContainerId = container });
        }

        public AssignmentCompatibilityValidationResult ValidateRebaseAssignment(PvdId cvdId, ContainerId container, ImageIdentifier baseImage, IList<ImageIdentifier> addedAppLayers,
                                                                                IList<ImageIdentifier> removedAppLayers, DomainInfo domainInfo)
        {
            return CvdResults(regulator.GetRebaseValidations(), Single(Rebase(cvdId, container, baseImage, addedAppLayers, removedAppLayers, domainInfo))).Single();
        }

        public AssignmentCompatibilityValidationResult ValidateRestore(PvdId cvdId, ContainerId container)
        {
            return CvdResults(regulator.GetRestoreValidations(), Single(new ValidationRequestInfo { CvdId = cvdId, ContainerId = container })).Single();
        }

        public AssignmentCompatibilityValidationResult ValidateStartAppLayerCapture(ContainerId deviceId)
        {
            return DeviceResults(regulator.GetStartAppLayerCaptureValidations(), Single(Device(deviceId, null))).Single();
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateDeviceProvisioning(IList<ContainerId> deviceIds, ImageIdentifier biIdentifier, DomainInfo domainInfo)
        {
            return DeviceResults(regulator.GetBaseImageProvisioningValidations(), Devices(deviceIds.Select(x => Device(x, domainInfo)), biIdentifier, null));
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateDeviceProvisioningWithLayers(IList<ContainerId> deviceIds, ImageIdentifier biIdentifier,
                                                                                             IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo)
        {
            return DeviceResults(regulator.GetBaseImageWithLayersProvisioningValidations(),
                                 Devices(deviceIds.Select(x => Device(x, domainInfo)), biIdentifier, appLayerIdentifiers));
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateDeviceProvisioningWithLayers(IList<ContainerIdDomainInfoPair> devPairs, ImageIdentifier biIdentifier,
                                                                                             IList<ImageIdentifier> appLayerIdentifiers)
        {
            return DeviceResults(regulator.GetBaseImageWithLayersProvisioningValidations(),
                                 Devices(devPairs.Select(x => Device(x.ContainerId, x.DomainInfo)), biIdentifier, appLayerIdentifiers));
        }

        private static ValidationRequestInfo Rebase(PvdId cvdId, ContainerId deviceId, ImageIdentifier baseImage, IList<ImageIdentifier> addedAppLayers,
                                                    IList<ImageIdentifier> removedAppLayers, DomainInfo domainInfo)
        {
            return new ValidationRequestInfo
                   {
                       CvdId = cvdId,
                       ContainerId = deviceId,
                       BaseImageIdentifier = baseImage,
                       AddedAppLayersIdentifiers = addedAppLayers,
                       RemovedAppLayersIdentifiers = removedAppLayers,
                       DomainInfo = domainInfo
                   };
        }

        private static ValidationDataIn Cvds(IEnumerable<PvdId> cvdIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> added, IList<ImageIdentifier> removed)
        {
            return new ValidationDataIn
                   {
                       Info = cvdIds.Select(x => new ValidationRequestInfo
                                                 {
                                                     CvdId = x,
                                                     BaseImageIdentifier = biIdentifier,
                                                     AddedAppLayersIdentifiers = added,
                                                     RemovedAppLayersIdentifiers = removed
                                                 }).ToList()
                   };
        }

        private static ValidationRequestInfo Device(ContainerId deviceId, DomainInfo domainInfo)
        {
            return new ValidationRequestInfo { ContainerId = deviceId, DomainInfo = domainInfo };
        }

        private static ValidationDataIn Devices(IEnumerable<ValidationRequestInfo> requests, ImageIdentifier biIdentifier, IList<ImageIdentifier> added)
        {
            var info = requests.ToList();
            foreach (var request in info)
            {
                request.BaseImageIdentifier = biIdentifier;
                request.AddedAppLayersIdentifiers = added;
            }
            return new ValidationDataIn { Info = info };
        }

        private static ValidationDataIn Single(ValidationRequestInfo request)
        {
            return new ValidationDataIn { Info = new List<ValidationRequestInfo> { request } };
        }

        private IList<AssignmentCompatibilityValidationResult> CvdResults(IList<ValidatorType> types, ValidationDataIn data)
        {
            return Results(types, data, (info, request) => Result(new CvdProblemSource(info, request.CvdId)));
        }

        private IList<AssignmentCompatibilityValidationResult> DeviceResults(IList<ValidatorType> types, ValidationDataIn data)
        {
            return Results(types, data, (info, request) => Result(new DeviceProblemSource(info, request.ContainerId)));
        }

        private static AssignmentCompatibilityValidationResult Result<TObject>(IProblemSourceExtractor<TObject> source) where TObject : class
        {
            return new AssignmentCompatibilityValidationResult(source.ElementId(), source.ElementName(), source.ElementUsername(), source.ElementMachineModel());
        }

        private IList<AssignmentCompatibilityValidationResult> Results(IList<ValidatorType> types, ValidationDataIn data,
                                                                 Func<ValidationDataInfo, ValidationRequestInfo, AssignmentCompatibilityValidationResult> createResult)
        {
            ValidationDataOut fetched;
            return Validate(types, data, createResult, out fetched);
        }

        private IList<AssignmentCompatibilityValidationResult> Validate(IList<ValidatorType> types, ValidationDataIn data,
                                                                  Func<ValidationDataInfo, ValidationRequestInfo, AssignmentCompatibilityValidationResult> createResult,
                                                                  out ValidationDataOut fetched)
        {
            var specific = smith.ForgeSpecificValidators(types).Where(ShouldRun).ToList();
            var generic = smith.ForgeGenericValidators(types).Where(ShouldRun).ToList();

            fetched = fetchingStation.FetchData(specific.Cast<IValidator>().Concat(generic).ToList(), data);
            var problems = validationsOperator.Validate(generic, specific, fetched, verification);

            var results = new List<AssignmentCompatibilityValidationResult>();
            for (var i = 0; i < fetched.Info.Count; i++)
            {
                var result = createResult(fetched.Info[i], data.Info[i]);
                List<ValidationProblem> itemProblems;
                result.ValidationProblems = problems.TryGetValue(fetched.Info[i], out itemProblems) ? itemProblems.ToArray() : new ValidationProblem[0];
                results.Add(result);
            }
            return results;
        }

        /// <summary>
        /// While verifying, warnings are skipped unless their validator asks to run anyway.
        /// </summary>
        private bool ShouldRun(IValidator validator)
        {
            return !verification || validator.IsBlocking || validator.GetType().IsDefined(typeof(ShouldRunOnVerifyDespiteBeingWarningAttribute), true);
        }

        /// <summary>
        /// Adds the check of the CVD's drives against the device's, made when the CVD's inventory
        /// was read.
        /// </summary>
        private AssignmentAndDriveCompatibilityValidationResult WithDrives(IList<ValidatorType> types, ValidationRequestInfo request)
        {
            ValidationDataOut fetched;
            var result = Validate(types, Single(request), (info, r) => Result(new CvdProblemSource(info, r.CvdId)), out fetched).Single();
            var info0 = fetched.Info.Single();

            var drives = new DriveCompatibilityValidationResult();
            if (info0.Cvd != null && info0.CvdMachineInventory != null && info0.Device != null && info0.Device.Characteristics != null)
            {
                drives.ValidationProblem = driveLetterValidator.ValidateByCvdDrives(info0.Cvd, info0.CvdMachineInventory, info0.Device.Characteristics);
                if (!drives.Valid)
                {
                    drives.SourceByteCount = info0.Cvd.PvdByteCount;
                    drives.SourceDrives = driveLetterValidator.GetOnlyBackedUpDrives(info0.Cvd.PvdDriveLetters, info0.CvdMachineInventory.FixedDrives);
                    if (info0.Device.Characteristics.MachineInventory != null)
                    {
                        drives.TargetDrives = info0.Device.Characteristics.MachineInventory.FixedDrives;
                    }
                }
            }

            return new AssignmentAndDriveCompatibilityValidationResult { AssignmentCompatibilityValidationResult = result, DriveCompatibilityValidationResult = drives };
        }

        /// <summary>
        /// Names a CVD result after the CVD and the device it sits on; an unknown CVD keeps only its
        /// requested id.
        /// </summary>
        private class CvdProblemSource : IProblemSourceExtractor<Pvd>
        {
            private readonly Pvd cvd;
            private readonly Container device;
            private readonly PvdId cvdId;

            public CvdProblemSource(ValidationDataInfo info, PvdId cvdId)
            {
                cvd = info.Cvd;
                device = info.Device ?? (cvd == null ? null : cvd.Container);
                this.cvdId = cvdId;
            }

            public Pvd ProblemSource()
            {
                return cvd;
            }

            public long ElementId()
            {
                return cvd != null ? cvd.PvdId.Id : cvdId == null ? 0 : cvdId.Id;
            }

            public string ElementName()
            {
                return cvd == null ? null : cvd.Name;
            }

            public string ElementUsername()
            {
                return cvd == null ? null : cvd.LastUser;
            }

            public string ElementMachineModel()
            {
                return device == null ? null : device.MachineModelName;
            }
        }

        private class DeviceProblemSource : IProblemSourceExtractor<Container>
        {
            private readonly Container device;
            private readonly ContainerId deviceId;

            public DeviceProblemSource(ValidationDataInfo info, ContainerId deviceId)
            {
                device = info.Device;
                this.deviceId = deviceId;
            }

            public Container ProblemSource()
            {
                return device;
            }

            public long ElementId()
            {
                return device != null ? device.ContainerId.Id : deviceId == null ? 0 : deviceId.Id;
            }

            public string ElementName()
            {
                return device == null ? null : device.MachineName;
            }

            public string ElementUsername()
            {
                return device == null ? null : device.Username;
            }

            public string ElementMachineModel()
            {
                return device == null ? null : device.MachineModelName;
            }
        }
    }
}
