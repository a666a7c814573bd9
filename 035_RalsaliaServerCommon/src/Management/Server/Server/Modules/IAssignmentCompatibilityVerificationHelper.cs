/*
 * Contract for checking whether a base image and layers fit a CVD and container, and then acting
 * on the results under server event codes. ValidateAssignment takes one image set for all tests
 * and another for block tests only, along with the validators to run. The two Verify methods take
 * already computed results and return nothing.
 */
using System.Collections.Generic;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IAssignmentCompatibilityVerificationHelper
    {
        /// <summary>
        /// Each validator in validationArray exposes IsBlocking and IsLayerValidation, so the
        /// block-only image and layers can be set apart from those used for every test.
        /// </summary>
        ValidationProblem[] ValidateAssignment(Pvd pvd, Container container, BaseImage baseImageForAllTests, IList<BaseImage> layersForAllTests, BaseImage baseImageForBlockTestsOnly, IList<BaseImage> layersForBlockTestsOnly, IEnumerable<IAssignmentValidator> validationArray);
        void VerifyAssignmentCompatibility(IEnumerable<AssignmentCompatibilityValidationResult> validationResults, ServerEventMajorCode majorCode);
        void VerifyAssignmentCompatibilityDeviceCvd(Pvd pvd, Container container, IEnumerable<AssignmentCompatibilityValidationResult> validationResults, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, string[] param);
    }
}
