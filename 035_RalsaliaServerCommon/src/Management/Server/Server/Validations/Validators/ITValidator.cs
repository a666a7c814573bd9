/*
 * Adds a typed Validate call to IValidator. Because T is contravariant, a validator written for a
 * base data type can serve where a derived type is expected.
 */
using Ralsalia.Management.Common;
using System.Collections.Generic;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    public interface ITValidator<in T>:IValidator
    {
        IList<ValidationProblem> Validate(T validationData);
    }
}
