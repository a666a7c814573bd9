/*
 * Event-handler shaped callback for reacting to a centralized configuration refresh.
 */
using System;

namespace Ralsalia.Common.ConfigEnvironments
{
    public interface IOnCentralizedConfigRefreshable
    {
        void OnConfigurationRefresh(object sender, EventArgs e);
    }
}
