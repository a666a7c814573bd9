using Management.ClientCommon.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// A plain list of CVDs to choose from.
    /// </summary>
    public interface ISimpleCVDListView : IListView<ManagementCvdInfo>
    {
    }
}
