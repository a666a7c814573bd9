/*
 * Declares marker attributes for validator classes. ValidationAttribute tags a class with its
 * ValidatorType key; the other two carry no data.
 */
using System;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    /// <summary>
    /// Not inherited, and ValidationSmith reads it with inherit false, so each subclass needs its
    /// own tag to be registered.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class ValidationAttribute : Attribute
    {
        private readonly ValidatorType validatorType;

        public ValidationAttribute(ValidatorType validatorType)
        {
            this.validatorType = validatorType;
        }

        public ValidatorType ValidatorType
        {
            get { return validatorType; }
        }
    }

    /// <summary>
    /// May mark classes, methods or fields, and subclasses inherit it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public class NoAppLayerSupportAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class ShouldRunOnVerifyDespiteBeingWarningAttribute : Attribute
    {
    }
}
