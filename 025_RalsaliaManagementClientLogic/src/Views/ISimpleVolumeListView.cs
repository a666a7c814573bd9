using Management.ClientCommon.Views;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// A plain list of volumes to choose from.
    /// </summary>
    public interface ISimpleVolumeListView : IListView<VolumeWithCvdCount>
    {
    }
}
