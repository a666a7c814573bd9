using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server.Validations;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// Checks whether a device and a CVD (or a layer) go together before an assignment: the CVD's
    /// encrypted files need EFS certificates of its users, a domain to join must answer with its OU,
    /// and a restore limited to the system does not cross operating systems. Validate* hand the
    /// result back; VerifyAction (and the Verify* that use it) fail the operation with the given
    /// event codes when a result has a blocking problem.
    /// </summary>
    public class AssignmentCompatibilityVerifier : IAssignmentCompatibilityVerifier
    {
        private readonly ICvdObjectsValidation cvdObjectsValidation;
        private readonly ICredentialsValidation credentialsValidation;
        private readonly IValidationMechanics validation;

        public AssignmentCompatibilityVerifier(ICvdObjectsValidation cvdObjectsValidation, ICredentialsValidation credentialsValidation, IValidationMechanics validation)
        {
            this.cvdObjectsValidation = cvdObjectsValidation;
            this.credentialsValidation = credentialsValidation;
            this.validation = validation;
        }

        private static AssignmentCompatibilityValidationResult Result(Container container, IEnumerable<ValidationProblem> problems)
        {
            return new AssignmentCompatibilityValidationResult(container.ContainerId.Id, container.MachineName, container.Username, container.MachineModelName)
                {
                    ValidationProblems = problems.ToArray()
                };
        }

        private IEnumerable<ValidationProblem> DomainProblems(DomainInfo domainInfo)
        {
            if (domainInfo == null || !domainInfo.DomainMember || string.IsNullOrEmpty(domainInfo.DomainName))
            {
                return new ValidationProblem[0];
            }
            return credentialsValidation.ValidateDomainAndOu(domainInfo.DomainName, domainInfo.OU);
        }

        private static IEnumerable<ValidationProblem> OsMismatch(int cvdOs, int deviceOs, bool blocking, ValidationProblemCode code)
        {
            if (cvdOs == 0 || deviceOs == 0 || cvdOs == deviceOs)
            {
                return new ValidationProblem[0];
            }
            return new[] { new ValidationProblem { Code = code, Blocking = blocking, TitleKey = "OsMismatchRestoreDescription", ErrorKey = "OsMismatchRestoreResolution" } };
        }

        public AssignmentCompatibilityValidationResult ValidateBiLessRebase(Pvd pvd, Container container, DomainInfo domainInfo, CertificateBundle certificateBundle)
        {
            return Result(container, cvdObjectsValidation.ValidateEfsCertificates(certificateBundle, pvd).Concat(DomainProblems(domainInfo)));
        }

        /// <summary>
        /// blockCrossOs (a restore of the system only) makes a CVD of another operating system a
        /// blocking problem; the caller's own problems are judged together with these.
        /// </summary>
        public AssignmentCompatibilityValidationResult ValidateRestore(Pvd pvd, Container container, DomainInfo domainInfo, bool blockCrossOs, CertificateBundle certificateBundle,
                                                                       bool isRevert, params ValidationProblem[] newValidationProblems)
        {
            var problems = new List<ValidationProblem>(newValidationProblems ?? new ValidationProblem[0]);
            problems.AddRange(cvdObjectsValidation.ValidateEfsCertificates(certificateBundle, pvd));
            problems.AddRange(DomainProblems(domainInfo));
            if (blockCrossOs)
            {
                problems.AddRange(OsMismatch(pvd.OSVersion, container.OSVersion, true, ValidationProblemCode.BlockOnCvdDeviceOsMismatchUOnly));
            }
            return Result(container, problems);
        }

        /// <summary>
        /// The device's own system is uploaded into the CVD: a CVD of another operating system is a
        /// warning.
        /// </summary>
        public AssignmentCompatibilityValidationResult ValidateForceUploadPendingAssignmentDevice(Pvd pvd, Container container, CertificateBundle certificateBundle)
        {
            return Result(container, OsMismatch(pvd.OSVersion, container.OSVersion, false, ValidationProblemCode.BlockOnCvdDeviceOsMismatchUOnly));
        }

        /// <summary>
        /// A reference CVD made from a base layer is restored to the device, so both run the same
        /// operating system.
        /// </summary>
        public AssignmentCompatibilityValidationResult ValidateCreateReferenceCvdFromBi(BaseImage baseImage, Container container)
        {
            return Result(container, OsMismatch(baseImage.OsVersion, container.OSVersion, true, ValidationProblemCode.BlockOnCvdDeviceOsMismatchUOnly));
        }

        /// <summary>
        /// An app layer is recorded on a device that passes the app layer capture checks; a base
        /// layer can be captured from any device.
        /// </summary>
        public AssignmentCompatibilityValidationResult ValidateCaptureLayer(Container container, LayerType layerType)
        {
            return layerType == LayerType.App ? validation.ValidateStartAppLayerCapture(container.ContainerId) : Result(container, new ValidationProblem[0]);
        }

        public void VerifyBiLessRebaseAssignmentCompatibility(Pvd pvd, Container container, DomainInfo domainInfo, ServerEventMajorCode majorCode,
                                                              ServerEventMinorCode minorCode, string[] param, CertificateBundle certificateBundle)
        {
            VerifyAction(() => ValidateBiLessRebase(pvd, container, domainInfo, certificateBundle), majorCode, minorCode, param);
        }

        public void VerifyCaptureLayerCompatibility(Container container, LayerType layerType, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, string[] param)
        {
            VerifyAction(() => ValidateCaptureLayer(container, layerType), majorCode, minorCode, param);
        }

        public void VerifyAction(Func<IList<AssignmentCompatibilityValidationResult>> validateFunc, ServerEventMajorCode majorCode)
        {
            VerifyAction(validateFunc, majorCode, ServerEventMinorCode.VALIDATION_FAILED);
        }

        public void VerifyAction(Func<AssignmentCompatibilityValidationResult> validateFunc, ServerEventMajorCode majorCode)
        {
            VerifyAction(() => new[] { validateFunc() }, majorCode, ServerEventMinorCode.VALIDATION_FAILED);
        }

        public void VerifyAction(Func<AssignmentCompatibilityValidationResult> validateFunc, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] args)
        {
            VerifyAction(() => new[] { validateFunc() }, majorCode, minorCode, args);
        }

        /// <summary>
        /// A blocked result fails the operation; without arguments of its own the fault names the
        /// blocked elements and their problems.
        /// </summary>
        public void VerifyAction(Func<IList<AssignmentCompatibilityValidationResult>> validateFunc, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] args)
        {
            var blocked = validateFunc().Where(r => r != null && r.Status == AssignmentCompatibilityValidationResult.ValidationCode.Blocked).ToList();
            if (blocked.Count == 0)
            {
                return;
            }
            string[] parameters = args != null && args.Length > 0
                ? args
                : blocked.Select(r => r.ElementName + ": " + r.Description).ToArray();
            throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(majorCode, minorCode, parameters));
        }
    }
}
