/*
 * Answers whether a CustomValidationFlags value carries every bit of a given flag, and the
 * negation of that.
 */
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    public static class CustomValidationUtils
    {
        public static bool IsFlagSet(CustomValidationFlags actionResult, CustomValidationFlags flag)
        {
            // Needs all of flag's bits, so a zero flag always counts as set.
            return (actionResult & flag) == flag;
        }

        public static bool IsFlagNotSet(CustomValidationFlags actionResult, CustomValidationFlags flag)
        {
            return !IsFlagSet(actionResult, flag);
        }
    }
}
