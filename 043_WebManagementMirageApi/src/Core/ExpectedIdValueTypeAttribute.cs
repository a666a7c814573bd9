/*
 * Field attribute, allowed once per field, that records the Type given to its constructor as the
 * expected id value type.
 */
namespace Web.Management.MirageApi.Core
{
    using System;

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class ExpectedIdValueTypeAttribute : Attribute
    {
        public Type ExpectedIdValueType { get; set; }

        public ExpectedIdValueTypeAttribute(Type expectedType)
        {
            ExpectedIdValueType = expectedType;
        }
    }
}
