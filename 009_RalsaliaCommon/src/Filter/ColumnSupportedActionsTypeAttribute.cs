using System;

namespace Ralsalia.Common.Filter
{
    /// <summary>
    /// Binds a filter supported-actions handler class to the column it serves;
    /// FilterSupportedActionsHandlerFactory finds the handlers by this attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class ColumnSupportedActionsTypeAttribute : Attribute
    {
        private readonly ElementProperties property;

        public ColumnSupportedActionsTypeAttribute(ElementProperties property)
        {
            this.property = property;
        }

        public ElementProperties Property
        {
            get { return property; }
        }
    }
}
