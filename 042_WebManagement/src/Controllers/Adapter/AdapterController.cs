/*
 * Exposes adapter statistics over HTTP by forwarding each action to the service that the generic
 * base controller builds: the entity map, a page of statistics, statistics filtered from a given
 * moment, and pruning up to a moment.
 */
#region Imports

using Ralsalia.Common.StatisticsInfrastructure;
using Web.Management.Core.Filters;
using Web.Management.Services.Adapter;
using System;
using System.Web.Http;

#endregion

namespace Web.Management.Controllers.Adapter
{
    [ActionValidation(ForceToken = false)]
    [IgnoreApiVersion]
    public class AdapterController :  Controllers.Rvm.RestApiController<AdapterService>
    {
        public StatisticEntityMap GetEntities()
        {
            return service.GetEntities();
        }

        public StatisticsCollectorWrapper GetStatistics(int pageSize)
        {
            return service.GetStatistics(pageSize);
        }
        public StatisticsCollectorWrapper GetFilteredStatistics(int pageSize, int year, int month, int day, int hour, int minute, int second)
        {
            // The six parts become one DateTime of unspecified kind; an impossible value such as
            // month 13 makes the constructor throw before the service is called.
            return service.GetFilteredStatistics(pageSize, new DateTime(year, month, day, hour, minute, second));
        }
        [HttpGet]
        public string PruneStatistics(int year, int month, int day, int hour, int minute, int second)
        {
            return service.PruneStatistics(new DateTime(year, month, day, hour, minute, second));
        }
    }
}
