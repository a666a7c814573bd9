/*
 * Defines two class-level attributes that each keep one enum value given at construction and
 * return it through a read-only Property. QueryFilterTypeAttribute holds an ElementProperties
 * value and QueryProjectionType holds a ProjectionProperties value.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// AllowMultiple = false limits a class to one tag, and Inherited = false keeps a subclass of a
    /// tagged filter from reporting its parent's value when attributes are read with inheritance.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class QueryFilterTypeAttribute : Attribute
    {
        readonly ElementProperties property;

        // This is a positional argument
        public QueryFilterTypeAttribute(ElementProperties property)
        {
            this.property = property;
        }

        public ElementProperties Property
        {
            get { return property; }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class QueryProjectionType : Attribute
    {
        readonly ProjectionProperties property;

        // This is a positional argument
        public QueryProjectionType(ProjectionProperties property)
        {
            this.property = property;
        }

        public ProjectionProperties Property
        {
            get { return property; }
        }
    }
}
