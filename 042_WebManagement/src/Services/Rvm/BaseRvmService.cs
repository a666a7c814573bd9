/*
 * Serves as the base for the management services. It holds a logger keyed to the concrete service
 * type and the IWebEnv used to create proxies. It also turns grid request parameters into the
 * PageProperties that the proxies take.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Management.Common;
using Web.Common.WebEnv;
using Web.Management.Core.Search;

namespace Web.Management.Services.Rvm
{
  public abstract class BaseRvmService
  {
    /// <summary>
    /// Used when no grid parameters are given: page 1 with a page size of 32766, one static
    /// instance shared by every derived service.
    /// </summary>
    protected static readonly PageProperties EmptyPageProperties = new PageProperties { PageIndex = 1, PageSize = 32766 };

    protected readonly ILogger logger;
    protected readonly IWebEnv webEnvObj;

    protected BaseRvmService(IWebEnv webEnv)
    {
      logger = LogFactory.GetLogger(GetType());
      webEnvObj = webEnv;
    }

    protected PageProperties GetPageProperties(GridParams gridParams)
    {
      var filterExpression = NewFilterExpressionBuilder.BuildFilterExpression(gridParams);
      // Only the exact string "ASC" sorts ascending; "asc", null or any other value gives
      // descending.
      var sortDirection = gridParams.Dir == "ASC"
        ? ElementsOrder.ASCENDING
        : ElementsOrder.DESCENDING;
      var sortExpression = new SortDescription(gridParams.Sort, sortDirection);
      var pageProperties = new PageProperties
      {
        PageIndex = gridParams.Page,
        PageSize = gridParams.Limit,
        SortDescription = sortExpression,
        Filter = filterExpression
      };
      return pageProperties;
    }

    public string GetFullyQualifiedLoginName(string domain, string userName)
    {
      return string.IsNullOrWhiteSpace(domain) ? userName : string.Format("{0}{1}{2}", domain, '\\', userName);
    }
  }
}
