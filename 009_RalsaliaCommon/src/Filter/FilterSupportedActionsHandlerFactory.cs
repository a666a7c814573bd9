using System;
using System.Collections.Generic;
using Ralsalia.Common.Logger;

namespace Ralsalia.Common.Filter
{
    /// <summary>
    /// Finds the supported-actions handler of a column: the class marked with
    /// ColumnSupportedActionsTypeAttribute for it, in any assembly loaded when this class is first
    /// used.
    /// </summary>
    public static class FilterSupportedActionsHandlerFactory
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(FilterSupportedActionsHandlerFactory));
        private static readonly IDictionary<ElementProperties, Type> handlerTypes = new Dictionary<ElementProperties, Type>();

        static FilterSupportedActionsHandlerFactory()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (Exception e)
                {
                    logger.WarnFormat("Failed to load assembly: {0}, Error: {1}", assembly.FullName, e.Message);
                    continue;
                }

                foreach (var type in types)
                {
                    var attributes = type.GetCustomAttributes(typeof(ColumnSupportedActionsTypeAttribute), false);
                    if (attributes.Length > 0)
                    {
                        handlerTypes.Add(((ColumnSupportedActionsTypeAttribute)attributes[0]).Property, type);
                    }
                }
            }
        }

        /// <summary>
        /// A new handler for the column, or null when no handler is marked for it.
        /// </summary>
        public static IFilterSupportedActionsHandler GetHandler(ElementProperties property)
        {
            Type type;
            return handlerTypes.TryGetValue(property, out type)
                ? (IFilterSupportedActionsHandler)Activator.CreateInstance(type)
                : null;
        }
    }
}
