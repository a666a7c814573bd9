/*
 * Runs validators over fetched data and collects problems per requested item. Generic validators
 * run once over the whole ValidationDataOut, and their combined problems are copied into each
 * ValidationDataInfo's list. Specific validators then run per item and append to that item's list.
 * With stopOnError, the first validator reporting anything ends its stage, and any generic problem
 * skips the specific stage.
 */
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    public class ValidationsOperator : IValidationsOperator
    {
        private IEnumerable<IGenericValidator> genericValidators;
        private IEnumerable<ISpecificValidator> specificValidators;

        /// <summary>
        /// Stores this call's validators in fields, replacing null with an empty list so the loops
        /// need no null checks.
        /// </summary>
        private void EnsureWorkingValidators(IEnumerable<IGenericValidator> genValidators, IEnumerable<ISpecificValidator> spcValidators)
        {
            genericValidators = genValidators ?? new List<IGenericValidator>();
            specificValidators = spcValidators ?? new LinkedList<ISpecificValidator>();
        }

        public IDictionary<ValidationDataInfo, List<ValidationProblem>> Validate(
            IEnumerable<IGenericValidator> genValidators,
            IEnumerable<ISpecificValidator> spcValidators,
            ValidationDataOut validationData,
            bool stopOnError)
        {
            EnsureWorkingValidators(genValidators, spcValidators);

            var genericProblems = RunGenericValidators(validationData, stopOnError);


            // Each item gets its own copy of the generic problems, so appending specific problems
            // to one item leaves the others untouched.
            var problems = validationData.Info.Select(info => new KeyValuePair<ValidationDataInfo, List<ValidationProblem>>(info, new List<ValidationProblem>(genericProblems))).ToDictionary(x => x.Key, x => x.Value);

            if (!stopOnError || genericProblems.IsEmpty())
            {
                RunSpecificValidators(problems, stopOnError);
            }

            return problems;
        }

        private List<ValidationProblem> RunGenericValidators(ValidationDataOut validationData, bool stopOnError)
        {
            var problems = new List<ValidationProblem>();

            foreach (var validator in genericValidators)
            {
                var tmp = validator.Validate(validationData);
                problems.AddRange(tmp);

                if (stopOnError && tmp.Any())
                {
                    break;
                }
            }

            return problems;
        }

        private void RunSpecificValidators(IDictionary<ValidationDataInfo, List<ValidationProblem>> problems, bool stopOnError)
        {
            foreach (var kv in problems)
            {
                foreach (var validator in specificValidators)
                {
                    var tmp = validator.Validate(kv.Key);
                    kv.Value.AddRange(tmp);

                    if (stopOnError && tmp.Any())
                    {
                        // Return rather than break, so one problem stops checking of every
                        // remaining item; unreached items keep only the generic problems.
                        return;
                    }
                }
            }
        }
    }
}
