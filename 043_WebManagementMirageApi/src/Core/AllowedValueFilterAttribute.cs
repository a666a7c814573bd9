/*
 * Field attribute, allowed once per field, that stores the Type values passed to its params
 * constructor.
 */
namespace Web.Management.MirageApi.Core
{
    using System;

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class AllowedValueFilterAttribute : Attribute
    {
        public Type[] AllowedFilterType { get; set; }

        /// <summary>
        /// Called with no arguments, the params array is empty rather than null.
        /// </summary>
        public AllowedValueFilterAttribute(params Type[] filterTypes)
        {
            AllowedFilterType = filterTypes;
        }
    }
}
