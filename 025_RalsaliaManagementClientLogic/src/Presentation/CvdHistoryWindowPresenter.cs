/*
 * Shows the history of one CVD in a dialog and the details of whichever history entry is selected.
 * The constructor hooks up window events, creates the comment control presenter and starts the
 * first history load for the CVD's PvdId. The result is copied into an observable list that is
 * bound to the window. Selecting an entry starts a query keyed by its ElementId, and the query
 * used depends on the entry's type. Refreshing or changing the extra-data filter reloads the whole
 * list using the remembered flags. Closing the window detaches every handler and closes the
 * comment presenter. The reference subclass only changes which API call fetches the history.
 */
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class CvdHistoryWindowPresenter : AbstractPresenter, ICvdHistoryWindowPresenter
    {
        /// <summary>
        /// Protected so that the GetHistory override in the subclass can call a different history
        /// method on the same API.
        /// </summary>
        protected readonly IManagementApi api;

        private readonly ICvdHistoryWindow window;
        /// <summary>
        /// Supplies the PvdId for every history query and the name and PvdId shown in the window
        /// title.
        /// </summary>
        protected readonly ManagementCvdInfo cvdInfo;

        private readonly ICVDCommentControlPresenter cvdCommentPresenter;

        /// <summary>
        /// The one collection handed to the window through SetItemsSource. Reloads clear and refill
        /// this same instance rather than replacing it, so the window stays bound to it.
        /// </summary>
        private readonly ObservableCollection<CvdHistoryEventInfo> cvdHistoryEventInfoList = new ObservableCollection<CvdHistoryEventInfo>();

        /// <summary>
        /// These remember the last filter choice, so a refresh asks for the same extra data. They
        /// start false, matching the first load, which asks for neither kind.
        /// </summary>
        private bool includingSteadyStateTransactions = false;
        private bool includingDebugEvents = false;

        public CvdHistoryWindowPresenter(string serverIP, IManagementSnapin snapin, IManagementApi api, ICvdHistoryWindow window, ManagementCvdInfo cvdInfo)
            : base(serverIP, snapin)
        {
            this.api = api;

            // IncludeExtraData passes both filter flags straight to RebuildView. OnRefresh carries
            // no arguments, so it goes through OnRebuildView, which supplies the remembered flags.
            window.IncludeExtraData += RebuildView;
            window.OnRefresh += OnRebuildView;
            window.OnSelectionChanged += SetDetailsView;
            window.OnCopy += OnCopy;

            this.window = window;
            this.cvdInfo = cvdInfo;

            // OnClose removes each subscription made here, including this one.
            window.Closing += OnClose;

            cvdCommentPresenter = ClientEnvironment.CreateCvdCommentControlPresenter(serverIP, snapin, api, window.CvdCommentControl, cvdInfo);

            // The first load asks for neither steady-state transactions nor debug events, matching
            // the initial field values. GetHistory is virtual, so the reference subclass's query
            // is used here too. The window title and items source are set only after this list has
            // been filled.
            ASyncInvoke(() => GetHistory(false, false), list =>
            {
                foreach (var item in list)
                {
                    cvdHistoryEventInfoList.Add(item);
                }

                InitHistoryList();
            });
        }

        /// <summary>
        /// Builds the title as the localized history label, then " - ", the CVD name and the PvdId
        /// in brackets. For example, a CVD named Lab with PvdId 7 gets a title ending in "- Lab
        /// (7)".
        /// </summary>
        public void InitHistoryList()
        {
            window.WindowTitle = ManagementStrings.CvdHistory() + " - " + cvdInfo.Name + " (" + cvdInfo.PvdId + ")";
            window.SetItemsSource(cvdHistoryEventInfoList);
            window.ClearLoadingState();
        }

        /// <summary>
        /// Reuses the last filter choice, so a refresh after debug events were turned on still
        /// includes them.
        /// </summary>
        private void OnRebuildView()
        {
            RebuildView(includingSteadyStateTransactions, includingDebugEvents);
        }

        /// <summary>
        /// Does not set e.Cancel, so closing always proceeds. Detaching the handlers means later
        /// window events no longer reach this presenter.
        /// </summary>
        private void OnClose(object sender, System.ComponentModel.CancelEventArgs e)
        {
            window.IncludeExtraData -= RebuildView;
            window.OnRefresh -= OnRebuildView;
            window.OnSelectionChanged -= SetDetailsView;
            window.OnCopy -= OnCopy;

            window.Closing -= OnClose;

            cvdCommentPresenter.Close();
        }

        /// <summary>
        /// Sets the loading state first; each Show method clears it when its query returns. Start
        /// and end entries of a transaction share one details view, and so do start and end entries
        /// of an alarm.
        /// </summary>
        private void SetDetailsView(CvdHistoryEventInfo item)
        {
            window.SetLoadingState();
            switch (item.Type)
            {
                case CvdHistoryEventType.TRANSACTION_START:
                case CvdHistoryEventType.TRANSACTION_END:
                    ShowTransaction(item);
                    break;

                case CvdHistoryEventType.EVENT:
                    ShowEvent(item);
                    break;

                case CvdHistoryEventType.AUDIT_EVENT:
                    ShowAuditEvent(item);
                    break;

                case CvdHistoryEventType.ALARM_START:
                case CvdHistoryEventType.ALARM_END:
                    ShowAlarms(item);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Wraps the entry's ElementId in an AlarmId and queries for that single alarm. If nothing
        /// comes back, alarm stays null, the details are cleared, and SetAlarmDetails still
        /// receives null.
        /// </summary>
        private void ShowAlarms(CvdHistoryEventInfo item)
        {
            AlarmInfo alarm = null;
            ASyncInvoke(() =>
            {
                List<AlarmId> alarmIdsList = new List<AlarmId>();
                alarmIdsList.Add(new AlarmId(item.ElementId));

                IList<AlarmInfo> alarmInfo = api.CreateAlarmQuery().GetElements(alarmIdsList).Elements;
                if (alarmInfo.Count == 0)
                {
                    return;
                }
                alarm = alarmInfo[0];
            }, () =>
            {
                if (alarm == null)
                {
                    ShowNoDetailsView();
                }

                window.SetAlarmDetails(alarm);
                window.ClearLoadingState();
            });
        }

        private void ShowAuditEvent(CvdHistoryEventInfo item)
        {
            AuditEventInfo eventInfo = null;
            ASyncInvoke(() =>
            {
                // Audit events are looked up by the raw long ElementId, whereas the other queries
                // wrap it in a typed id.
                IList<AuditEventInfo> fileEventInfo = api.CreateAuditEventQuery().GetElements(new List<long>() { item.ElementId }).Elements;
                if (fileEventInfo.Count == 0)
                {
                    return;
                }
                eventInfo = fileEventInfo[0];
            }, () =>
            {
                if (eventInfo == null)
                {
                    ShowNoDetailsView();
                }

                window.SetAuditEventDetails(eventInfo);
                window.ClearLoadingState();
            });
        }

        private void ShowEvent(CvdHistoryEventInfo item)
        {
            EventInfo eventInfo = null;
            // Starts as an empty string and is replaced only once an event has been found.
            string eventException = "";
            ASyncInvoke(() =>
            {
                IList<EventInfo> eventInfos = api.CreateEventQuery().GetElements(new List<EventId>() { new EventId(item.ElementId) }).Elements;
                if (eventInfos.Count == 0)
                {
                    return;

                }
                eventInfo = eventInfos[0];
                // Needs the EventId of the event just found, so this second call can only run
                // after the query above.
                eventException = api.GetEventException(eventInfo.EventId);

            }, () =>
            {
                if (eventInfo == null)
                {
                    ShowNoDetailsView();
                }

                window.SetEventDetails(eventInfo, eventException);
                window.ClearLoadingState();
            });
        }

        private void ShowTransaction(CvdHistoryEventInfo item)
        {
            TransactionInfo transaction = null;
            IList<SubTransactionInfo> subTrans = null;
            ASyncInvoke(() =>
            {
                IList<TransactionInfo> transactions = api.CreateTransactionQuery().GetElements(new List<TransactionId>() { new TransactionId(item.ElementId) }).Elements;
                if (transactions.Count == 0)
                {
                    return;
                }
                transaction = transactions[0];
                // Asks for this transaction's sub-transactions sorted by ascending sub-transaction
                // id, limited to MaxVisiblePageSize entries.
                IList<SubTransactionInfo> subTransactions = api.NextSubTransactions(transaction.TransactionId, new SortDescription(ElementProperties.SUBTRANSACTION_ID, ElementsOrder.ASCENDING), null, 1, MaxVisiblePageSize);

                if (subTransactions != null)
                {
                    // Reverses the order for the window, so ids returned as 1, 2, 3 are shown as
                    // 3, 2, 1. If the API returns null, subTrans stays null.
                    subTrans = subTransactions.Reverse().ToList();
                }
            }, () =>
            {
                if (transaction == null)
                {
                    ShowNoDetailsView();
                }
                window.SetTransactionDetails(transaction, subTrans);
                window.ClearLoadingState();
            });
        }

        private void ShowNoDetailsView()
        {
            window.ClearItemDetails();
            window.ClearLoadingState();
        }

        private void OnCopy()
        {
            // Starts with a tab-separated header row. Each selected item adds one line with its
            // local time, type and description, so two selected rows produce three lines in total.
            string text = "Time\tType\tDescription" + Environment.NewLine;
            foreach (CvdHistoryEventInfo the in window.SelectedItems)
            {
                text = string.Concat(new object[]
                {
                        text,
                        the.Time.ToLocalTime(),
                        "\t",
                        the.Type,
                        "\t",
                        the.Description,
                        Environment.NewLine
                });
            }
            // Replaces the clipboard content with the whole text, header included, even when no
            // rows are selected.
            System.Windows.Clipboard.SetText(text);
        }

        /// <summary>
        /// Stores the flags before querying so that a later refresh repeats this choice. Unlike the
        /// first load, it refills the existing list without setting the title or items source
        /// again.
        /// </summary>
        private void RebuildView(bool includeSteadyStateTransactions, bool includeDebugEvents)
        {
            includingSteadyStateTransactions = includeSteadyStateTransactions;
            includingDebugEvents = includeDebugEvents;
            ASyncInvoke(() => GetHistory(includeSteadyStateTransactions, includingDebugEvents), list =>
            {
                cvdHistoryEventInfoList.Clear();
                foreach (var item in list)
                {
                    cvdHistoryEventInfoList.Add(item);
                }

                window.ClearLoadingState();
            });
        }

        /// <summary>
        /// Extension point for the history source. The base version reads the CVD's own history by
        /// PvdId with the two filter flags.
        /// </summary>
        protected virtual IList<CvdHistoryEventInfo> GetHistory(bool includeSteadyStateTransactions, bool includeDebugEvents)
        {
            return api.GetPvdHistory(cvdInfo.PvdId, includeSteadyStateTransactions, includeDebugEvents);
        }

        /// <summary>
        /// Shows the window through the snapin's ShowDialog and runs onClose only after that call
        /// returns.
        /// </summary>
        public void Show(Action onClose)
        {
            Snapin.ShowDialog(window);
            onClose();
        }
    }

    /// <summary>
    /// Same presenter and window behaviour, but the history comes from GetReferencePvdHistory for
    /// the same PvdId.
    /// </summary>
    public class ReferenceCvdHistoryWindowPresenter : CvdHistoryWindowPresenter
    {
        public ReferenceCvdHistoryWindowPresenter(string serverIP, IManagementSnapin snapin, IManagementApi api, ICvdHistoryWindow window, ManagementCvdInfo cvdInfo) :
            base(serverIP, snapin, api, window, cvdInfo)
        {
        }

        protected override IList<CvdHistoryEventInfo> GetHistory(bool includeSteadyStateTransactions, bool includeDebugEvents)
        {
            return api.GetReferencePvdHistory(cvdInfo.PvdId, includeSteadyStateTransactions, includeDebugEvents);
        }
    }
}
