using System;
using Management.ClientCommon.Views;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// View contract for the transactions page. ShowTransaction takes the transaction and the
    /// sub-transactions the logic has already loaded, so the view does not fetch them itself.
    /// GoToCvdAction passes a PvdId.
    /// </summary>
    public interface ITransactionListView : ITreeNodeListView<TransactionInfo>
    {
        /// <summary>
        /// Shows a popup window for subTransactions of a transaction and all available data.
        /// </summary>
        /// <param name="evnt"><see cref="TransactionInfo"/> object.</param>
        /// <param name="subTrans">subTransactions of the transaction.</param>
        void ShowTransaction(TransactionInfo evnt, System.Collections.Generic.IList<SubTransactionInfo> subTrans);

        /// <summary>
        /// Occurs when show subTransactions button is clicked
        /// </summary>
        event Action<TransactionInfo> ShowPropertiesAction;

        /// <summary>
        /// Occurs when the Go to CVD toggle button or menu item is clicked.
        /// </summary>
        event Action<PvdId> GoToCvdAction;
    }
}
