/*
 * Forwards statistics requests to a proxy that IWebEnv creates anew for every call. These are the
 * entity map, paged statistics, statistics filtered by a timestamp, and pruning by a timestamp. It
 * gets its environment field from BaseRvmService but calls CreateProxy rather than the web RVM
 * proxy.
 */
using Ralsalia.Common.StatisticsInfrastructure;
using Web.Common.WebEnv;
using Web.Management.Services.Rvm;

namespace Web.Management.Services.Adapter
{
  public class AdapterService : BaseRvmService
  {
    public AdapterService(IWebEnv webEnv) : base(webEnv)
    {
    }

    public StatisticEntityMap GetEntities()
    {
      return webEnvObj.CreateProxy().GetEntities();
    }

    public StatisticsCollectorWrapper GetStatistics(int pageSize)
    {
      return webEnvObj.CreateProxy().GetStatistics(pageSize);
    }

    public StatisticsCollectorWrapper GetFilteredStatistics(int pageSize, System.DateTime timeStamp)
    {
      return webEnvObj.CreateProxy().GetFilteredStatistics(pageSize, timeStamp);
    }

    public string PruneStatistics(System.DateTime timeStamp)
    {
      return webEnvObj.CreateProxy().PruneStatistics(timeStamp);
    }
  }
}
