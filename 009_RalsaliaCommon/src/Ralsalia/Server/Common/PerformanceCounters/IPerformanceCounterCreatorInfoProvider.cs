/*
 * Supplies what performance counter creation needs: the counter fields as FieldInfo reflection
 * metadata, the category, and the instance type.
 */
using System.Collections.Generic;
using System.Reflection;
using Ralsalia.Common;

namespace Ralsalia.Server.Common.PerformanceCounters
{
    public interface IPerformanceCounterCreatorInfoProvider
    {
        IEnumerable<FieldInfo> GetCounterFields();

        PerformanceCountersCategoryType CategoryName();

        PerformanceCountersInstanceType InstanceType();
    }
}
