using Management.ClientCommon.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// A plain list of drivers to choose from.
    /// </summary>
    public interface ISimpleDriverListView : IListView<DriverInfo>
    {
    }
}
