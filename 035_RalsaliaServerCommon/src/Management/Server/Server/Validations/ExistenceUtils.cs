/*
 * Answers whether an ExistenceResult value carries every bit of a given flag, and the negation of
 * that.
 */
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    public static class ExistenceUtils
    {
        public static bool IsFlagSet(ExistenceResult actionResult, ExistenceResult flag)
        {
            // Needs all of flag's bits, so a zero flag always counts as set.
            return (actionResult & flag) == flag;
        }

        public static bool IsFlagNotSet(ExistenceResult actionResult, ExistenceResult flag)
        {
            return !IsFlagSet(actionResult, flag);
        }
    }
}
