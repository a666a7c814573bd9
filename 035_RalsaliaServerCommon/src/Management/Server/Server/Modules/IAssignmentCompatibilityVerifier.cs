/*
 * Contract for compatibility checks before operations on a CVD and its device, such as rebasing
 * without a base image, restoring, force uploading a pending device, creating a reference CVD from
 * a base image and capturing a layer. The Validate methods return an
 * AssignmentCompatibilityValidationResult. The Verify methods return nothing and take server event
 * major and minor codes with string parameters instead.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IAssignmentCompatibilityVerifier
    {
        void VerifyBiLessRebaseAssignmentCompatibility(Pvd pvd, Container container, DomainInfo domainInfo, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, string[] param, CertificateBundle certificateBundle);
        void VerifyCaptureLayerCompatibility(Container container, LayerType layerType, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, string[] param);
        AssignmentCompatibilityValidationResult ValidateBiLessRebase(Pvd pvd, Container container, DomainInfo domainInfo, CertificateBundle certificateBundle);
        /// <summary>
        /// newValidationProblems is a params array, so callers may pass extra problems inline or
        /// pass none. blockCrossOs and isRevert are plain flags handed to the implementation.
        /// </summary>
        AssignmentCompatibilityValidationResult ValidateRestore(Pvd pvd, Container container, DomainInfo domainInfo, bool blockCrossOs, CertificateBundle certificateBundle, bool isRevert, params ValidationProblem[] newValidationProblems);
        AssignmentCompatibilityValidationResult ValidateForceUploadPendingAssignmentDevice(Pvd pvd, Container container, CertificateBundle certificateBundle);
        AssignmentCompatibilityValidationResult ValidateCreateReferenceCvdFromBi(BaseImage baseImage, Container container);
        AssignmentCompatibilityValidationResult ValidateCaptureLayer(Container container, LayerType layerType);
        /// <summary>
        /// VerifyAction takes the validation as a deferred function that returns one result or a
        /// list, so the caller passes the check itself rather than its outcome.
        /// </summary>
        void VerifyAction(Func<IList<AssignmentCompatibilityValidationResult>> validateFunc, ServerEventMajorCode majorCode);
        void VerifyAction(Func<AssignmentCompatibilityValidationResult> validateFunc, ServerEventMajorCode majorCode);
        /// <summary>
        /// These two overloads add a minor code and params string arguments to the major code.
        /// </summary>
        void VerifyAction(Func<IList<AssignmentCompatibilityValidationResult>> validateFunc, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] args);
        void VerifyAction(Func<AssignmentCompatibilityValidationResult> validateFunc, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] args);
    }
}
