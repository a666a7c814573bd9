/*
 * Fixes the shared validator base to take ValidationDataOut as input and marks it as a generic
 * validator.
 */
namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    public abstract class BaseGenericValidator : BaseValidator<ValidationDataOut>, IGenericValidator
    {
    }
}
