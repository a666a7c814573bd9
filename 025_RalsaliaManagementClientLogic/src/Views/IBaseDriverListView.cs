/*
 * Base view contract shared by the driver lists. It has events for import, enabling selected
 * drivers and showing properties, plus a confirmation prompt and factories for simple text-entry
 * windows.
 */
namespace Ralsalia.Management.ClientLogic.Views {
  #region Namespace Imports

    using System;
    using System.Collections.Generic;

    using global::Management.ClientCommon.Views;
    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Windows;

    using Ralsalia.Common;
    using Ralsalia.Management.Common;
  #endregion

    public interface IBaseDriverListView : ITreeNodeListView<DriverInfo> {
        event Action ImportAction;
        event Action<IList<DriverInfo>, bool> EnableAction;
        event Action<DriverInfo> OnShowDriverProperties;

        bool ShowConfirmActionMessage(IList<DriverInfo> selected, string action);
        void ShowDriverProperties(DriverInfo driver);
        /// <summary>
        /// Unlike the plain field window, this one also takes an old text, a default text, a
        /// maximum and a checkbox description.
        /// </summary>
        ISimpleFieldWithCheckBoxWindow CreateSimpleFieldWithCheckBoxWindow(string title, string description, string label, string oldText, string defaultText, int max, string checkBoxDesc);
        ISimpleFieldWindow CreateSimpleFieldWindow(String title, String description, String label);
        /// <summary>
        /// Overload that adds an initial old text; here the first argument is named folder rather
        /// than title.
        /// </summary>
        ISimpleFieldWindow CreateSimpleFieldWindow(String folder, String description, String label, String oldText);
    }
}
