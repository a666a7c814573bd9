using System;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// View contract for the reports page. ViewReport carries the output format. The save actions
    /// each choose a fixed format. ShowExceedMaxReportsMessage shows the limit the caller passes
    /// in. ShowSaveAsWindow returns the path the user chose.
    /// </summary>
    public interface IReportsListView : ITreeNodeListView<ReportInfo>
    {
        /// <summary>
        /// Occurs when the view report button or menu item is clicked.
        /// </summary>
        event Action<ReportInfo, ReportFormat> ViewReport;

        /// <summary>
        /// Occurs when the save html report button or menu item is clicked.
        /// </summary>
        event Action<ReportInfo> SaveHtmlReport;

        /// <summary>
        /// Occurs when save csv button or menu item is clicked.
        /// </summary>
        event Action<ReportInfo> SaveCsvReport;

        /// <summary>
        /// Occurs when the add report button is clicked.
        /// </summary>
        event Action AddReport;

        /// <summary>
        /// Occurs when the delete button is clicked.
        /// </summary>
        event Action<System.Collections.Generic.IList<ReportInfo>> DeleteReports;
        
        /// <summary>
        /// Shows the confirm delete message.
        /// </summary>
        bool ShowConfirmDeleteMessage();

        /// <summary>
        /// Shows message to the user when an exceed max reports message has been reported.
        /// </summary>
        void ShowExceedMaxReportsMessage(int maxReports);

         /// <summary>
        /// Shows a user window for setting the path to save a file.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="fileExtension"></param>
        /// <returns></returns>
        string ShowSaveAsWindow(string fileName, string fileExtension);
    }
}
