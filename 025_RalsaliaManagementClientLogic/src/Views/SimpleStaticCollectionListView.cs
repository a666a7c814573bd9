using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Management.ClientCommon.Presenters;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class SimpleStaticCollectionListView : SimpleCollectionListView
    {
        /// <summary>
        /// The filter must be in place before base initialization builds the query, or every
        /// collection would be listed. It keeps only rows whose Static field equals null.
        /// </summary>
        public override IPresenter OnInitialize()
        {
            DefaultApplicationFilter = FilterExpressions.Single(new FilterDescription(CollectionUDInfo.Static, QueryFilterOperator.Eq, null));
            return base.OnInitialize();
        }
    }
}
