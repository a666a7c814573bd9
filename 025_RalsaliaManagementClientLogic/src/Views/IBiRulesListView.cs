/*
 * View contract for the BI rules list. It has events for adding, removing, cloning, testing,
 * setting the default, showing and editing rule entries. It also has a factory for the rules edit
 * window and a delete confirmation.
 */
namespace Ralsalia.Management.ClientLogic.Views {
  #region Namespace Imports

    using System;
    using System.Collections.Generic;

    using global::Management.ClientCommon.Views;
    using global::Management.ClientCommon.Windows;

    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
  #endregion

    public interface IBiRulesListView : ITreeNodeListView<BIRulesDetailsInfo> {
        event Action AddAction;
        event Action<IList<BIRulesDetailsInfo>> RemoveAction;
        event Action<BIRulesDetailsInfo> CloneAction;
        event Action<IList<BIRulesDetailsInfo>> TestAction;
        event Action<BIRulesDetailsInfo> SetDefaultAction;
        event Action<BIRulesDetailsInfo> ShowAction;
        event Action<BIRulesDetailsInfo> EditInfoAction;

        /// <summary>
        /// Receives both the current BiRules and a factory set, plus a BiRulesWindowMode, so one
        /// window type serves every mode.
        /// </summary>
        IBiRulesWindow CreateEditBiRulesWindow(BIRulesDetailsInfo biRulesDetails, BiRules biRules, BiRules factoryBiRules, BiRulesWindowMode mode);
        bool ShowConfirmDeleteMessage();
    }
}
