/*
 * Field attribute, allowed once per field, holding TrueValue and FalseValue objects that are set
 * through named arguments.
 */
namespace Web.Management.MirageApi.Core
{
    using System;

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class BooleanValueConversion : Attribute
    {
        public object TrueValue { get; set; }
        public object FalseValue { get; set; }
    }
}
