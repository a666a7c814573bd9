/*
 * Subclasses CollectionCVDListView and adds no collection-specific actions of its own.
 */
using Management.ClientCommon;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class DynamicCollectionCVDListView : CollectionCVDListView
    {
        /// <summary>
        /// The empty body leaves the passed action group unchanged.
        /// </summary>
        protected override void AddSpecificCollectionActions(IClientActionGroup actionGroup)
        {
        }
    }
}
