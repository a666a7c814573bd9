/*
 * Marks a field, at most once, with the type expected for a value tied to it, plus a
 * ValueAllowNull setting for whether null is accepted.
 */
using System;

namespace Web.Management.MirageApi.Core
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class ExpectedFilterValueTypeAttribute : Attribute
    {
        public Type ValueType { get; set; }
        public ValueAllowNull AllowNull { get; set; }

        /// <summary>
        /// Chains to the two-argument constructor, so the null setting defaults to
        /// ValueAllowNull.NotNull.
        /// </summary>
        public ExpectedFilterValueTypeAttribute(Type valueType)
            : this(valueType, ValueAllowNull.NotNull)
        {
        }

        public ExpectedFilterValueTypeAttribute(Type valueType, ValueAllowNull allowNull)
        {
            ValueType = valueType;
            AllowNull = allowNull;
        }
    }
}
