using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Resources.DisplayEnums;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    /// <summary>
    /// Runs InnerValidate unless the data the check rests on was not fetched.
    /// </summary>
    public abstract class BaseValidator<T> : ITValidator<T>
    {
        protected static readonly OSVersionStringEnum OsDisplayEnum = new OSVersionStringEnum();

        /// <summary>
        /// A new empty list on each read, so a caller may add to it.
        /// </summary>
        public static IList<ValidationProblem> NoProblems
        {
            get { return new List<ValidationProblem>(); }
        }

        public IList<ValidationProblem> Validate(T validationData)
        {
            return PrerequisitesNotMet(validationData) ? NoProblems : InnerValidate(validationData);
        }

        protected virtual bool PrerequisitesNotMet(T validationData)
        {
            return false;
        }

        protected abstract IList<ValidationProblem> InnerValidate(T validationData);

        public virtual NeededDataFlags DataNeeded
        {
            get { return NeededDataFlags.NoDataNeeded; }
        }

        public abstract bool IsBlocking { get; }

        protected static bool CvdExtracted(ValidationDataInfo validationData)
        {
            return validationData.Cvd != null;
        }

        protected static bool CvdNotExtracted(ValidationDataInfo validationData)
        {
            return !CvdExtracted(validationData);
        }

        protected static bool DeviceExtracted(ValidationDataInfo validationData)
        {
            return validationData.Device != null;
        }

        protected static bool BaseLayerAssigned(ValidationDataInfo validationData)
        {
            return validationData.AssignmentData != null && validationData.AssignmentData.DesiredBaseImage != null;
        }

        protected static bool BaseLayerNotAssigned(ValidationDataInfo validationData)
        {
            return !BaseLayerAssigned(validationData);
        }

        protected static bool AppLayersAssigned(ValidationDataInfo validationData)
        {
            return validationData.AssignmentData != null && validationData.AssignmentData.DesiredLayers != null && validationData.AssignmentData.DesiredLayers.Any();
        }

        /// <summary>
        /// Defaults to true when the setting is absent.
        /// </summary>
        protected static bool AppLayersRequireBaseLayer()
        {
            return ConfigEnvironment.GetConfigBool("appLayersRequireBaseLayer", true);
        }
    }
}
