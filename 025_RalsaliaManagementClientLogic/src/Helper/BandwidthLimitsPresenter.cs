/*
 * Provides an IBandwidthLimitsPresenter implementation that has no fields and whose constructor
 * does nothing.
 */
using Management.ClientCommon;
using Management.ClientCommon.Helper;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Helper
{
    internal class BandwidthLimitsPresenter : IBandwidthLimitsPresenter 
    {
        public BandwidthLimitsPresenter()
        {
           
        }
    }
}
