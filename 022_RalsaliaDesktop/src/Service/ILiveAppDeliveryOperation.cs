/*
 * Declares the live app delivery action and its completion callback, which carries a ServerError.
 */
using Ralsalia.Common;

namespace Ralsalia.Desktop.Service
{
    public interface ILiveAppDeliveryOperation
    {
        void LiveAppDeliveryAction();
        void OnLiveAppDeliveryComplete(ServerError status);
    }
}
