/*
 * Answers whether a FetchingResult value carries every bit of a given flag, and the negation of
 * that.
 */
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    public static class FetchingUtils
    {
        public static bool IsFlagSet(FetchingResult actionResult, FetchingResult flag)
        {
            // Needs all of flag's bits, so a zero flag always counts as set.
            return (actionResult & flag) == flag;
        }

        public static bool IsFlagNotSet(FetchingResult actionResult, FetchingResult flag)
        {
            return !IsFlagSet(actionResult, flag);
        }
    }
}
