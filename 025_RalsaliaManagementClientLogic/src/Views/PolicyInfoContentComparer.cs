/*
 * Gives policy rows a content hash built from the policy ID, reusing the base list-view comparer
 * for everything else.
 */
namespace Ralsalia.Management.ClientLogic.Views
{
    using global::Management.ClientCommon.Views;

    using Ralsalia.Management.Common;
    using Ralsalia.Management.ClientLogic.Presentation;

    public class PolicyInfoContentComparer : DefaultContentComparer<PolicyInfo>
    {
        public PolicyInfoContentComparer(IListView<PolicyInfo> view)
            : base(view)
        {
        }

        /// <summary>
        /// Two policies with the same ID hash alike, whatever their other fields hold; obj must not
        /// be null.
        /// </summary>
        public override int GetHashCode(PolicyInfo obj)
        {
            return obj.ID.GetHashCode();
        }
    }
}
