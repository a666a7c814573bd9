namespace Ralsalia.Management.ClientLogic.Views
{
    using Ralsalia.Common.Filter;
    using Ralsalia.Common;
    using global::Management.ClientCommon.Presenters;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;

    /// <summary>
    /// A list view showing CVDs that opreators can assign app layers onto.
    /// </summary>
    public class SimpleAssignAppLayersCvdListView : SimpleCvdListView
    {
        /// <summary>
        /// The logical component must call this method to allow initializing the logic.
        /// </summary>
        public override IPresenter OnInitialize()
        {
            // Set before base.OnInitialize so that the first page is already filtered.
            this.DefaultApplicationFilter = CreateFilterForAssignAppLayer();

            return base.OnInitialize();   
        }

        /// <summary>
        /// Neq null on either member property keeps a CVD that has a member of either kind. A CVD
        /// with both appears once, because the terms are joined with Or.
        /// </summary>
        private static FilterExpression CreateFilterForAssignAppLayer()
        {
            // Returns a filter showing only CVDs which have members assigned, whether they're pure
            // apps clients or datasync clients
            FilterDescription appLayersMemberFilter = new FilterDescription(
                ElementProperties.CVD_ACTUAL_LAYER_ID, 
                QueryFilterOperator.Neq,
                null);

            FilterDescription dataAppLayersMemberFilter = new FilterDescription(
                ElementProperties.CVD_PENDING_LAYER_ID, 
                QueryFilterOperator.Neq,
                null);

            return FilterExpressions.Or(appLayersMemberFilter, dataAppLayersMemberFilter);
        }
    }
}
