using System.Collections.Generic;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    public static class AddValidationProblem
    {
        /// <summary>
        /// A null problem stands for a passed check and is not added.
        /// </summary>
        public static void AddProblemIfExists(this IList<ValidationProblem> problems, ValidationProblem problem)
        {
            if (problem != null)
            {
                problems.Add(problem);
            }
        }
    }
}
