using System;
using Management.ClientCommon.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// Communication between the main logic of the Policys page and the View.
    /// </summary>
    public interface ISimplePolicyListView : IListView<PolicyInfo>
    {
        /// <summary>
        /// Occurs when the show policy action is invoked by user
        /// </summary>
        event Action<PolicyInfo> ShowPolicyAction;       
    }
}
