/*
 * Warns when an assigned base image is not XP and no driver bundle exists for the base layer. This
 * class implements IGenericValidator directly, without the shared base. Validate therefore does
 * its own check for empty input and inspects only the first Info entry. It returns at most one
 * non-blocking BaseLayerHasNoDriverBundle problem, which has no title. DataNeeded declares the
 * data this check depends on.
 */
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using OSVersion = Ralsalia.Common.SerializedObjects.OSVersion;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    [Validation(ValidatorType.WarnOnMissingBaseLayerDriverBundle)]
    [ValidationDescription(ValidationProblemCode.BaseLayerHasNoDriverBundle)]
    public class WarnOnMissingBaseLayerDriverBundleValidator : IGenericValidator
    {
        public IList<ValidationProblem> Validate(ValidationDataOut validationData)
        {
            IList<ValidationProblem> problems = new List<ValidationProblem>();
            // Null or empty Info returns the empty list before First() is called, because First()
            // would throw on an empty sequence.
            if (validationData.Info == null || validationData.Info.Count == 0)
            {
                return problems;
            }

            if (NotXpBaseLayerAssigned(validationData.Info.First()))
            {
                if (!validationData.BaseLayerDriverBundleExists)
                {
                    AddValidationProblem.AddProblemIfExists(problems,
                                                            new ValidationProblem
                                                            {
                                                                Blocking = false,
                                                                Code =
                                                                    ValidationProblemCode.BaseLayerHasNoDriverBundle,
                                                            });
                }
            }
            return problems;
        }

        private bool NotXpBaseLayerAssigned(ValidationDataInfo validationData)
        {
            // This is false when there is no assignment or no desired base image. XP and XP
            // Embedded are excluded: for example, an OsVersion equal to (short)OSVersion.XP gives
            // false, and no warning is raised.
            return  validationData.AssignmentData != null &&
                    validationData.AssignmentData.DesiredBaseImage != null &&
                    validationData.AssignmentData.DesiredBaseImage.OsVersion != (short)OSVersion.XpEmbedded &&
                    validationData.AssignmentData.DesiredBaseImage.OsVersion != (short)OSVersion.XP;
        }

        public NeededDataFlags DataNeeded
        {
            // Requests layer driver bundle data, the data that BaseLayerDriverBundleExists is
            // compared against in Validate.
            get { return NeededDataFlags.NeedLayersDriverBundle; }
        }

        /// <summary>
        /// This matches the Blocking = false that Validate sets on its problem.
        /// </summary>
        public bool IsBlocking
        {
            get { return false; }
        }
    }
}
