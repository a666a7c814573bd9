/*
 * Presenter for the transaction list. On top of the shared list handling, it shows one transaction
 * with its sub-transactions, filters by CVD when another view asked for that before this one is
 * shown, and jumps to a CVD's node. Server reads go through the inherited ASyncInvoke, with
 * results kept in locals that the second delegate reads to update the view. Handlers attached in
 * the constructor are detached in Close.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Management.ClientCommon;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class TransactionListPresenter : SimpleListPresenter<TransactionInfo>
    {
        private readonly IManagementApi api;
        private readonly int pageSize;
        private readonly ITransactionListView trnListView;

        public TransactionListPresenter(ITransactionListView view, IManagementApi api,
            IPagingModel<TransactionInfo> pagingModel, int pageSize, Timer timer)
            : base(view, pagingModel, timer)
        {
            trnListView = view;
            this.api = api;
            this.pageSize = pageSize;
            trnListView.ShowPropertiesAction += ShowProperties;
            trnListView.Show += AddFilterByPvdId;
            trnListView.GoToCvdAction += GoToCvd;
        }

        public override void Close()
        {
            trnListView.ShowPropertiesAction -= ShowProperties;
            trnListView.Show -= AddFilterByPvdId;
            trnListView.GoToCvdAction -= GoToCvd;
            base.Close();
        }

        private void ShowProperties(TransactionInfo transactionInfo)
        {
            IList<SubTransactionInfo> subTrans = null;
            // Sub-transactions are requested sorted by id descending, up to MaxVisiblePageSize of
            // them. The result is reversed, so the view gets ascending ids: 9, 8, 7 becomes 7, 8,
            // 9. If the API returns null, ShowTransaction receives null.
            ASyncInvoke(
                () =>
                    {
                        IList<SubTransactionInfo> subTranls = api.NextSubTransactions(transactionInfo.TransactionId,
                                                                                 new SortDescription(
                                                                                     ElementProperties.
                                                                                         SUBTRANSACTION_ID,
                                                                                     ElementsOrder.DESCENDING), null, 1,
                                                                                     MaxVisiblePageSize);
                        if (subTranls != null)
                        {
                            subTrans = subTranls.Reverse().ToList();
                        }
                    },
                () =>
                    {
                        trnListView.ShowTransaction(transactionInfo, subTrans);
                    });
        }

        private void AddFilterByPvdId()
        {
            // Runs on every Show event and consumes a CVD id that another view stored for this
            // server.
            PvdId pvdId = trnListView.ViewEnvironment.Snapin.GetViewRequestArgs(trnListView.ViewEnvironment.ServerIP).TransactionPvdId;
            if (pvdId == null)
            {
                return;
            }

            // Clearing the stored id makes the filter apply only on the first Show after the
            // request, not on later ones.
            trnListView.ViewEnvironment.Snapin.GetViewRequestArgs(trnListView.ViewEnvironment.ServerIP).TransactionPvdId = null;

            // Keeps only transactions whose CVD id equals the requested id.
            SetFilters(new List<FilterDescription>
                           {
                               new FilterDescription(ElementProperties.TRANSACTION_CVD_ID,
                                                     QueryFilterOperator.Eq, pvdId.Id),
                           });
        }

        private void GoToCvd(PvdId pvdId)
        {
            ManagementCvdInfo cvdInfo = null;
            ASyncInvoke(
                () =>
                    {
                        IList<ManagementCvdInfo> cvds = api.GetCVDs(new List<PvdId> {pvdId});
                        // Navigation happens only when exactly one CVD comes back; zero or several
                        // leave cvdInfo null, and the second delegate returns without moving.
                        if (cvds.Count == 1)
                        {
                            cvdInfo = cvds[0];
                        }
                    },
                () =>
                    {
                        if (cvdInfo == null)
                        {
                            return;
                        }

                        // The CVD is stored for the target node before navigating. Reference CVDs
                        // open the reference CVD node, and all others open the plain CVD node.
                        Snapin.GetViewRequestArgs(trnListView.ViewEnvironment.ServerIP).CvdInfo = cvdInfo;
                        trnListView.ViewEnvironment.GoToNode(cvdInfo.Reference ? NodeType.RefCvdNode : NodeType.CvdNode);
                    });
        }
    }
}
