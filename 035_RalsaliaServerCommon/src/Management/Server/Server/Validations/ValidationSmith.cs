/*
 * Finds validator classes by reflection once and builds fresh instances on request. The static
 * constructor scans the assemblies loaded at that moment. It keeps types tagged with
 * ValidationAttribute that implement IValidator and have a public parameterless constructor,
 * filing each under its ValidatorType in a specific or generic map. The Forge methods then create
 * one new instance per requested key and skip keys with no registered type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.Logger;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    public class ValidationSmith : IValidationSmith
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ValidationSmith));

        private static readonly IDictionary<ValidatorType, Type> specificValidators;
        private static readonly IDictionary<ValidatorType, Type> genericValidators;

        static ValidationSmith()
        {
            specificValidators = new Dictionary<ValidatorType, Type>();
            genericValidators = new Dictionary<ValidatorType, Type>();

            var assemblies = AppDomain.CurrentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                foreach (var type in assembly.GetTypes())
                {
                    var attributes = type.GetCustomAttributes(typeof(ValidationAttribute), false);

                    // Attribute lookup ignores inheritance, so a class is registered only when it
                    // carries the tag itself.
                    if (attributes.Length > 0 && IsValidator(type))
                    {
                        var constructor = type.GetConstructor(new Type[0]);

                        if (constructor == null)
                        {
                            logger.WarnFormat("The type {0} is missing a default constructor required for validation use.", type);
                            continue;
                        }

                        var att = (ValidationAttribute)attributes[0];

                        if (IsSpecificValidator(type))
                        {
                            logger.InfoFormat("Found Specific Validator (key, type): ({0}, {1})", att.ValidatorType, type.Name);
                            // Dictionary.Add throws on a duplicate key, so two classes sharing a
                            // ValidatorType in one map make the static constructor fail, surfacing
                            // as TypeInitializationException on any use.
                            specificValidators.Add(att.ValidatorType, type);
                        }
                        else
                        {
                            logger.InfoFormat("Found Generic Validator (key, type): ({0}, {1})", att.ValidatorType, type.Name);
                            genericValidators.Add(att.ValidatorType, type);
                        }
                    }
                }
            }
        }

        private static bool IsSpecificValidator(Type type)
        {
            // Checks all interfaces, including inherited ones; types implementing
            // ISpecificValidator go to the specific map, every other validator to the generic map.
            return type.GetInterfaces().Contains(typeof(ISpecificValidator));
        }

        private static bool IsValidator(Type type)
        {
            return type.GetInterfaces().Contains(typeof(IValidator));
        }

        private static TScope ForgeValidator<TScope>(IDictionary<ValidatorType, Type> source, ValidatorType validatorType) where TScope : class, IValidator
        {
            // Returns null for an unknown key; the cast throws if the registered type does not
            // implement TScope.
            return source.ContainsKey(validatorType) ? (TScope)Activator.CreateInstance(source[validatorType]) : null;
        }

        private static IList<TScope> ForgeValidators<TScope>(IDictionary<ValidatorType, Type> source, IEnumerable<ValidatorType> validatorTypes) where TScope : class, IValidator
        {
            // Keeps request order and drops unknown keys, e.g. A, X, B with X unregistered give
            // two validators; a repeated key gives separate instances.
            return validatorTypes.Select(x => ForgeValidator<TScope>(source, x)).Where(x => x != null).ToList();
        }

        #region IValidationSmith Members

        public IList<ISpecificValidator> ForgeSpecificValidators(IEnumerable<ValidatorType> validatorTypes)
        {
            return ForgeValidators<ISpecificValidator>(specificValidators, validatorTypes);
        }

        public IList<IGenericValidator> ForgeGenericValidators(IEnumerable<ValidatorType> validatorTypes)
        {
            return ForgeValidators<IGenericValidator>(genericValidators, validatorTypes);
        }

        #endregion
    }
}
