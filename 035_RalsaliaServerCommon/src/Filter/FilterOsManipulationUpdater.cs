using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Rewrites the device OS conditions of a filter (a driver profile's) through an OS map, such
    /// as the maps of OsManipulationMapUtil, so that the filter selects devices by the OS they
    /// report rather than by the OS their drivers are for.
    /// </summary>
    public static class FilterOsManipulationUpdater
    {
        /// <summary>
        /// A copy of the expression in which each device OS value that the map holds is replaced
        /// by its mapped OS, in the value's own type (the enum or its number).
        /// </summary>
        public static FilterExpression UpdateFilter(IDictionary<OSVersion, OSVersion> osManipulationMap, FilterExpression filterExpression)
        {
            var updated = (FilterExpression)Activator.CreateInstance(filterExpression.GetType());
            foreach (FilterDescription description in filterExpression.FilterDescriptions)
            {
                updated.FilterDescriptions.Add(UpdateDescription(osManipulationMap, description));
            }
            foreach (FilterExpression expression in filterExpression.FilterExpressions)
            {
                updated.FilterExpressions.Add(UpdateFilter(osManipulationMap, expression));
            }
            return updated;
        }

        private static FilterDescription UpdateDescription(IDictionary<OSVersion, OSVersion> osManipulationMap, FilterDescription description)
        {
            OSVersion mapped;
            if (description.Field != (int)ElementProperties.CONTAINER_OS_VERSION || description.Value == null
                || !osManipulationMap.TryGetValue((OSVersion)Convert.ToInt16(description.Value), out mapped))
            {
                return description;
            }
            object value = description.Value is OSVersion ? mapped : Convert.ChangeType((short)mapped, description.Value.GetType());
            return new FilterDescription(ElementProperties.CONTAINER_OS_VERSION, description.Operator, value);
        }
    }
}
