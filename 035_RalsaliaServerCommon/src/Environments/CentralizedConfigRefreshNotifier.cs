using System;
using System.Collections.Generic;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;

namespace Ralsalia.Server.Common.Environments
{
    /// <summary>
    /// Tells the parts of a server that keep settings of their own that the central configuration
    /// was reloaded. A handler that fails is logged and the others are still told.
    /// </summary>
    public class CentralizedConfigRefreshNotifier
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CentralizedConfigRefreshNotifier));

        private readonly List<IOnCentralizedConfigRefreshable> handlers = new List<IOnCentralizedConfigRefreshable>();

        public void RegisterHandler(IOnCentralizedConfigRefreshable handler)
        {
            lock (handlers)
            {
                handlers.Add(handler);
            }
        }

        public void OnConfigurationRefresh()
        {
            IOnCentralizedConfigRefreshable[] current;
            lock (handlers)
            {
                current = handlers.ToArray();
            }
            foreach (IOnCentralizedConfigRefreshable handler in current)
            {
                try
                {
                    handler.OnConfigurationRefresh(this, EventArgs.Empty);
                }
                catch (Exception e)
                {
                    logger.Error(string.Format("Configuration refresh handler {0} failed", handler), e);
                }
            }
        }
    }
}
