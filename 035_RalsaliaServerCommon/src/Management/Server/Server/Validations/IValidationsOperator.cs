/*
 * Declares one call that runs generic and specific validators over already fetched
 * ValidationDataOut and returns the problems grouped per ValidationDataInfo key. The stopOnError
 * flag is passed through to the implementation.
 */
using System.Collections.Generic;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    public interface IValidationsOperator
    {
        IDictionary<ValidationDataInfo, List<ValidationProblem>> Validate(IEnumerable<IGenericValidator> genericValidators, IEnumerable<ISpecificValidator> specificValidators, ValidationDataOut validationData, bool stopOnError);
    }
}
