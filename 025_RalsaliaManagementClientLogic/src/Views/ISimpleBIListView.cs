using Management.ClientCommon.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// A plain list of layers to choose from.
    /// </summary>
    public interface ISimpleBIListView : IListView<BaseImageInfo>
    {
    }
}
