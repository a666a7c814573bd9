/*
 * Declares a factory that turns a sequence of ValidatorType values into validator objects, split
 * into a specific list and a generic list. The two result types match the two validator parameters
 * of IValidationsOperator.Validate.
 */
using System.Collections.Generic;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    public interface IValidationSmith
    {
        IList<ISpecificValidator> ForgeSpecificValidators(IEnumerable<ValidatorType> validatorTypes);
        IList<IGenericValidator> ForgeGenericValidators(IEnumerable<ValidatorType> validatorTypes);
    }
}
