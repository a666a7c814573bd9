using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// Rewrites the operating system values of a filter through an OS manipulation map, so a
    /// filter written for one OS version matches the devices the map says stand for it.
    /// </summary>
    public static class FilterOsManipulationUpdater
    {
        private static readonly HashSet<int> OsFields = new HashSet<int>
        {
            (int) ElementProperties.CONTAINER_OS_VERSION,
            (int) ElementProperties.CVD_OS_VERSION,
            (int) ElementProperties.BASE_IMAGE_MACHINE_OS_VERSION
        };

        /// <summary>
        /// Changes the expression in place (nested expressions included) and returns it.
        /// Values the map does not list stay as they are.
        /// </summary>
        public static FilterExpression UpdateFilter(IDictionary<OSVersion, OSVersion> osManipulationMap, FilterExpression filterExpression)
        {
            if (osManipulationMap == null || filterExpression == null)
            {
                return filterExpression;
            }
            foreach (FilterDescription description in filterExpression.FilterDescriptions)
            {
                if (OsFields.Contains(description.Field) && description.Value != null)
                {
                    description.Value = Map(osManipulationMap, description.Value);
                }
            }
            foreach (FilterExpression nested in filterExpression.FilterExpressions)
            {
                UpdateFilter(osManipulationMap, nested);
            }
            return filterExpression;
        }

        private static object Map(IDictionary<OSVersion, OSVersion> osManipulationMap, object value)
        {
            OSVersion mapped;
            if (value is OSVersion)
            {
                return osManipulationMap.TryGetValue((OSVersion) value, out mapped) ? mapped : value;
            }
            int number;
            if (value is int || int.TryParse(Convert.ToString(value), out number))
            {
                var os = (OSVersion) Convert.ToInt32(value);
                return osManipulationMap.TryGetValue(os, out mapped) ? (object) (int) mapped : value;
            }
            return value;
        }
    }
}
