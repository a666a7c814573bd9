namespace Ralsalia.Management.ClientLogic.Views
{
    using Ralsalia.Common.Filter;
    using Ralsalia.Common;
    using global::Management.ClientCommon.Presenters;
    using Ralsalia.Management.Common;

    /// <summary>
    /// A list view for the migration application which only shows data policies
    /// </summary>
    public class SimpleDataOnlyPolicyListView : SimplePolicyListView
    {
        /// <summary>
        /// The logical component must call this method to allow initializing the logic.
        /// </summary>
        public override IPresenter OnInitialize()
        {
            // Each application's policy creates a profile with the same name, but only 
            // the data policy mounts profiles, so view only data policies
            this.DefaultApplicationFilter = CreateDataOnlyFilter();

            return base.OnInitialize();   
        }

        private static FilterExpression CreateDataOnlyFilter()
        {
            // PolicyDataFilter Eq false is the value chosen to keep data policies. Keep it as is,
            // because the property's meaning is defined on the server.
            FilterDescription dataFilter = new FilterDescription(
                ElementProperties.POLICY_IMAGE_MANAGEMENT_ONLY, 
                QueryFilterOperator.Eq,
                false);

            return FilterExpressions.And(dataFilter);
        }
    }
}
