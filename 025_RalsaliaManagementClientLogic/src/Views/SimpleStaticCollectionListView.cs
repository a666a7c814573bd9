using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Management.ClientCommon.Presenters;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class SimpleStaticCollectionListView : SimpleCollectionListView
    {
        /// <summary>
        /// The filter must be in place before base initialization builds the query, or every
        /// collection would be listed. It keeps only the static collections.
        /// </summary>
        public override IPresenter OnInitialize()
        {
            DefaultApplicationFilter = FilterExpressions.And(new FilterDescription(ElementProperties.COLLECTION_TYPE, QueryFilterOperator.Eq, (int)CollectionType.Static));
            return base.OnInitialize();
        }
    }
}
