using System.Collections.Generic;
using System.Windows;
using Management.ClientCommon.Windows;
using Ralsalia.Management.Common;

namespace Management.Wpf.Windows
{
    /// <summary>
    /// Read-only properties of a transaction and its sub-steps.
    /// </summary>
    public class TransactionPropsWindow : Window, IManagementWindow
    {
        public TransactionPropsWindow(TransactionInfo transaction, IList<SubTransactionInfo> subTransactions)
        {
            Style = MirageResourceDictionary.WindowStyle;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Width = 600;
            Height = 500;
            Content = new TransactionPropsControl { Transaction = transaction, SubTrans = subTransactions };
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Title = "Transaction Properties";
            MirageResourceDictionary.CollapseButtonsPanel(GetTemplateChild, true);
        }
    }
}
