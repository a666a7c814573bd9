using Management.ClientCommon.Views;

namespace Ralsalia.Management.Adapters
{
    /// <summary>
    /// The MMC form view of a list node: a view adapter whose view lists rows of type TRow.
    /// </summary>
    public class ListViewAdapter<TView, TRow> : MmcViewAdapter<TView>
        where TView : IListView<TRow>, new()
    {
    }
}
