namespace Ralsalia.Management.ClientLogic.Views
{
    using Ralsalia.Common.Filter;
    using Ralsalia.Common;
    using global::Management.ClientCommon.Presenters;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;

    /// <summary>
    /// A list view for the migration application which only shows data services and not migration
    /// </summary>
    public class SimpleDataOnlyCvdListView : SimpleCvdListView
    {
        /// <summary>
        /// The logical component must call this method to allow initializing the logic.
        /// </summary>
        public override IPresenter OnInitialize()
        {
            // The filter must be set before base.OnInitialize builds the model, so the first query
            // is already restricted.
            this.DefaultApplicationFilter = CreateFilterForMigration();

            return base.OnInitialize();   
        }

        /// <summary>
        /// PolicyMigrationFilter Eq false keeps CVDs whose policy is not a migration policy.
        /// </summary>
        private static FilterExpression CreateFilterForMigration()
        {
            // Returns a filter showing only CVDs which do not have a migration policy
            FilterDescription policyFilter = new FilterDescription(
                ElementProperties.CVD_IMAGE_MANAGEMENT_ONLY, 
                QueryFilterOperator.Eq,
                false);

            return FilterExpressions.And(policyFilter);
        }
    }
}
