/*
 * Method attribute, allowed once per method, that stores the FilterField values passed to its
 * params constructor in AllowedFilterField.
 */
namespace Web.Management.MirageApi.Core
{
    using System;
    using Web.Management.MirageApi.Query;

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class AllowedFilterFieldAttribute : Attribute
    {
        public FilterField[] AllowedFilterField { get; set; }

        public AllowedFilterFieldAttribute(params FilterField[] fields)
        {
            AllowedFilterField = fields;
        }
    }
}
