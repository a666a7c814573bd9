/*
 * Lists a management server's system events in a paged, sortable grid and turns the user's
 * commands into events raised for subscribers. OnInitialize sets the default sort (last time,
 * newest first) and a filter that hides Detailed events. It then builds a paging model over the
 * server's event query, creates the presenter, and adds only the actions the user's permissions
 * allow. Selection changes enable or disable those actions. Nested column classes turn each event
 * field into text or an icon, and the comparers let the paging model tell when two rows hold the
 * same event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Management.ClientLogic.Presentation;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// Implements IEventListView, so the user's commands go out through the public events below,
    /// and confirmation and detail display come back in through ShowConfirmActionMessage and
    /// ShowEventDescription.
    /// </summary>
    public class SystemEventListView : StandardListView<Management.Common.EventInfo>, IEventListView
    {
        /// <summary>
        /// Each action field stays null when the user lacks the permission for it, so every use in
        /// OnSelectionChanged checks for null first.
        /// </summary>
        private IClientAction _showAction;
        private IClientAction _ackAction;
        private IClientAction _reinstateAction;
        private IClientAction _deleteAction;
        private IClientAction _gotoCvdAction;

        /// <summary>
        /// Raised with the selected event's CvdId when the user chooses the go-to-CVD menu item.
        /// </summary>
        public event Action<PvdId> GoToCvdAction;

        #region View Diffs

        public override IPresenter OnInitialize()
        {
            // IdColumn sorts on EVENT_LASTDATE, so by default the list is ordered by each event's
            // last time, newest first.
            DefaultSortBy = new IdColumn().SortProperty;
            DefaultOrder = ElementsOrder.DESCENDING;
            // By default, events whose severity is Detailed are filtered out, so only the others are
            // listed until the user changes the filter.
            DefaultApplicationFilter = FilterExpressions
                .And(new FilterDescription(Ralsalia.Common.ElementProperties.EVENT_SEVERITY, QueryFilterOperator.Neq, EventSeverity.Detailed));
            // The default sort, order and filter are assigned before the base initialization runs,
            // so they are already set when it does.
            base.OnInitialize();

            // The paging model pages the server's event query using the view's page properties. It
            // matches rows by EventId through the identity comparer, detects changed content with
            // the content comparer, and copies items by reflection.
            PagingModel<Management.Common.EventInfo, EventId> pagingModel = new PagingModel<Management.Common.EventInfo, EventId>(
              SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateEventQuery(),
              PageProperties,
              new EventInfoIdentityComparer(),
              new EventInfoContentComparer(this),
              new EventIdentityExtractor(),
              new ReflectionObjectCopier<Management.Common.EventInfo>());
            // The presenter gets this view, the same server API, the paging model and a new timer.
            // It is returned as this view's presenter.
            SystemEventListPresenter sep = new SystemEventListPresenter(this, SnapIn.ManagementApi(ViewEnvironment.ServerIP), pagingModel, new Timer());

            // Each permission is checked against the server this view is connected to.
            bool deleteEventPermission = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.DeleteEvents);
            bool ackEventPermission = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.AckEvents);
            bool reinstateEventPermission = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ReinstateEvents);
            // Going to a CVD is allowed with either the ViewCvds or the ViewEvents permission.
            bool gotoCvDPermission = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewCvds)
                || UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewEvents); ;

            // The show action is added whatever the user's permissions are, so _showAction is
            // always set after initialization.
            _showAction = AddListViewItemContextMenuAndToolbarAction(ManagementStrings.ShowEvent(), OnShowExceptionAction, ToolbarIcon.Props);

            if (deleteEventPermission)
            {
                _deleteAction = AddListViewItemContextMenuAndToolbarAction(ManagementStrings.Delete(), OnDeleteAction, ToolbarIcon.Delete);
            }

            // The separator is added only when at least one of acknowledge or reinstate will
            // follow it, which avoids a separator with nothing after it.
            if (ackEventPermission || reinstateEventPermission)
            {
                AddSelectionActionSeparator();
            }

            if (ackEventPermission)
            {
                _ackAction = AddListViewItemContextMenuAndToolbarAction(ManagementStrings.Acknowledge(), OnAcknowledgeAction, ToolbarIcon.Ack);
            }

            if (reinstateEventPermission)
            {
                _reinstateAction = AddListViewItemContextMenuAndToolbarAction(ManagementStrings.Reinstate(), OnReinstateAction, ToolbarIcon.Reinstate);
            }

            // The two bulk-delete tree nodes act on many events at once, not on the selection, and
            // need the same delete permission as single deletes.
            if (deleteEventPermission)
            {
                AddTreeViewActionSeparator();
                AddTreeViewNodeAndToolbarAction(ManagementStrings.DeleteEvents(), ManagementStrings.DeleteEvents(), OnDeleteAllAction, ToolbarIcon.DeleteAll);
                AddTreeViewNodeAndToolbarAction(ManagementStrings.DeleteAllAcknowledged(), ManagementStrings.DeleteAllAcknowledged(), OnDeleteAllAckAction, ToolbarIcon.DeleteAck);
                AddTreeViewActionSeparator(2);
            }

            if (gotoCvDPermission)
            {
                // This action goes on the row context menu only and gets no toolbar button.
                _gotoCvdAction = AddListViewItemContextMenuAction(ManagementStrings.GoToCvd(), OnGoToCvd);
            }

            return sep;
        }

        /// <summary>
        /// Reads only the first selected item. OnSelectionChanged enables this action only when
        /// exactly one event with a CvdId is selected, so index 0 exists when it is used.
        /// </summary>
        private void OnGoToCvd()
        {
            if (GoToCvdAction != null)
            {
                GoToCvdAction(GetSelectedDomainObjects()[0].CvdId);
            }
        }

        /// <summary>
        /// Keeps the actions in step with the selection. Show and go-to-CVD need exactly one row,
        /// delete needs at least one row, and acknowledge and reinstate depend on the acknowledged
        /// states of the selected rows.
        /// </summary>
        protected override void OnSelectionChanged()
        {
            base.OnSelectionChanged();

            var selectedItems = GetSelectedDomainObjects();

            if (_showAction != null)
            {
                _showAction.Enabled = selectedItems.Count == 1;
            }

            if (_deleteAction != null)
            {
                _deleteAction.Enabled = selectedItems.Count > 0;
            }

            if (_gotoCvdAction != null)
            {
                _gotoCvdAction.Enabled = selectedItems.Count == 1 && selectedItems[0].CvdId != null;
            }

            // With nothing selected, acknowledge and reinstate are disabled. The early return then
            // keeps selectedItems[0] from being read on an empty list.
            if (selectedItems.Count == 0)
            {
                if (_ackAction != null)
                {
                    _ackAction.Enabled = false;
                }
                if (_reinstateAction != null)
                {
                    _reinstateAction.Enabled = false;
                }
                return;
            }

            // Every selected row is compared with the first row's acknowledged state.
            bool ackState = selectedItems[0].Ack;
            // Gives true only when all selected rows share that state. The non-short-circuit &
            // still visits every row. Example: rows with Ack false, true give false.
            bool b = selectedItems.Aggregate(true, (current, eventInfo) => current & (ackState == eventInfo.Ack));

            // Uniform selection: all unacknowledged rows enable only Acknowledge, and all
            // acknowledged rows enable only Reinstate. A mixed selection enables both actions.
            if (b)
            {
                if (_ackAction != null)
                {
                    _ackAction.Enabled = !ackState;
                }
                if (_reinstateAction != null)
                {
                    _reinstateAction.Enabled = ackState;
                }
            }
            else
            {
                if (_ackAction != null)
                {
                    _ackAction.Enabled = true;
                }
                if (_reinstateAction != null)
                {
                    _reinstateAction.Enabled = true;
                }
            }
        }

        /// <summary>
        /// The row's default action shows the properties of that row's event, the same event the
        /// show action raises for a single selection.
        /// </summary>
        protected override void RowDefaultAction(Management.Common.EventInfo item)
        {
            if (ShowPropertiesAction != null)
            {
                ShowPropertiesAction(item);
            }
        }

        private void OnDeleteAllAction()
        {
            if (DeleteAllAction != null)
            {
                DeleteAllAction();
            }
        }

        private void OnDeleteAllAckAction()
        {
            if (DeleteAllAckAction != null)
            {
                DeleteAllAckAction();
            }
        }

        /// <summary>
        /// Passes the whole selection, so one or more events can be deleted at once.
        /// </summary>
        private void OnDeleteAction()
        {
            if (DeleteAction != null)
            {
                DeleteAction(GetSelectedDomainObjects());
            }
        }

        /// <summary>
        /// Uses the first selected item. _showAction is enabled only for exactly one selected row.
        /// </summary>
        private void OnShowExceptionAction()
        {
            if (ShowPropertiesAction != null)
            {
                ShowPropertiesAction(GetSelectedDomainObjects()[0]);
            }
        }

        /// <summary>
        /// Supplies the singular or plural noun for the base class's own text.
        /// </summary>
        protected override string GetTypeName(bool isMultiple)
        {
            return !isMultiple ? "system event" : "system events";
        }

        /// <summary>
        /// Builds a new list on each read. The start time column is created hidden, so it shows
        /// only if the user turns it on.
        /// </summary>
        protected override IList<ColumnInfo> DefaultColumns
        {
            get
            {
                return new List<ColumnInfo>
                {
                    new IdColumn(),
                    new TypeColumn(),
                    new SourceColumn(),
                    new SeverityColumn(),
                    new ShortDescColumn(),
                    new LongDescColumn(),
                    new ContainerIdColumn(),
                    new CvdIdColumn(),
                    new CounterColumn(),
                    new AckColumn(),
                    new StartTimeColumn(false)
                };
            }
        }

        /// <summary>
        /// Despite its name, this column shows and sorts on the event's last time, EVENT_LASTDATE.
        /// It also supplies the default sort property.
        /// </summary>
        [Serializable]
        public class IdColumn : GenericColumnInfo<Management.Common.EventInfo>
        {
            public IdColumn()
                : base(Ralsalia.Common.ElementProperties.EVENT_LASTDATE, 150)
            {
            }

            protected override string InnerCalculatePresentedString(Management.Common.EventInfo item)
            {
                // Converted to the machine's local time zone and formatted with the current
                // culture's default date pattern.
                return item.LastTime.ToLocalTime().ToString();
            }

            /// <summary>
            /// Copies the display name, size and visibility into a fresh instance, so changing the
            /// copy leaves this column's settings untouched.
            /// </summary>
            public override ColumnInfo Clone()
            {
                return new IdColumn
                {
                    DisplayName = this.DisplayName,
                    Size = this.Size,
                    Visible = this.Visible
                };
            }
        }

        [Serializable]
        public class TypeColumn : GenericColumnInfo<Management.Common.EventInfo>
        {
            public TypeColumn()
                : base(Ralsalia.Common.ElementProperties.EVENT_TYPE, 75)
            {
            }

            protected override string InnerCalculatePresentedString(Management.Common.EventInfo item)
            {
                // The numeric Type is cast to EventType. A value with no named member prints as
                // its number.
                return ((EventType)item.Type).ToString();
            }

            public override ColumnInfo Clone()
            {
                return new TypeColumn
                {
                    DisplayName = this.DisplayName,
                    Size = this.Size,
                    Visible = this.Visible
                };
            }
        }

        [Serializable]
        public class SourceColumn : GenericColumnInfo<Management.Common.EventInfo>
        {
            public SourceColumn()
                : base(Ralsalia.Common.ElementProperties.EVENT_SOURCE, 75)
            {
            }

            protected override string InnerCalculatePresentedString(Management.Common.EventInfo item)
            {
                // A null source shows as an empty cell.
                return item.Source ?? String.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new SourceColumn
                {
                    DisplayName = this.DisplayName,
                    Size = this.Size,
                    Visible = this.Visible
                };
            }
        }

        [Serializable]
        public class SeverityColumn : GenericColumnInfo<Management.Common.EventInfo>
        {
            public SeverityColumn()
                : base(Ralsalia.Common.ElementProperties.EVENT_SEVERITY, 25)
            {
                // Sets the icon shown in this narrow column's header.
                DisplayIcon = IconsList.EVENT_SEVERITY;
            }

            /// <summary>
            /// The cast throws if the item is not an EventInfo.
            /// </summary>
            public override Object CalculatePresentedIcon(Object item)
            {
                Management.Common.EventInfo evnt = (Management.Common.EventInfo)item;
                // Critical and Warning each have their own icon. Every other severity, including
                // Detailed and any unnamed value, falls back to the info icon.
                if (((EventSeverity)evnt.Severity).Equals(EventSeverity.Critical))
                {
                    return IconsList.EVENT_CRITICAL;
                }
                if (((EventSeverity)evnt.Severity).Equals(EventSeverity.Warning))
                {
                    return IconsList.EVENT_WARNING;
                }
                return IconsList.EVENT_INFO;
            }

            public override ColumnType ColumnType
            {
                // Declares an icon column, so the cell shows CalculatePresentedIcon's result. The
                // string below gives the severity name.
                get { return global::Management.ClientCommon.ColumnType.Icon; }
            }

            protected override string InnerCalculatePresentedString(Management.Common.EventInfo item)
            {
                return ((EventSeverity)item.Severity).ToString();
            }

            public override ColumnInfo Clone()
            {
                return new SeverityColumn
                {
                    DisplayName = this.DisplayName,
                    Size = this.Size,
                    Visible = this.Visible
                };
            }
        }

        [Serializable]
        public class ShortDescColumn : GenericColumnInfo<Management.Common.EventInfo>
        {
            public ShortDescColumn()
                : base(Ralsalia.Common.ElementProperties.EVENT_SHORT_DESCRIPTION, 300)
            {
            }

            protected override string InnerCalculatePresentedString(Management.Common.EventInfo item)
            {
                return item.ShortDescription ?? String.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new ShortDescColumn
                {
                    DisplayName = this.DisplayName,
                    Size = this.Size,
                    Visible = this.Visible
                };
            }
        }

        [Serializable]
        public class LongDescColumn : GenericColumnInfo<Management.Common.EventInfo>
        {
            public LongDescColumn() : base(Ralsalia.Common.ElementProperties.EVENT_LONG_DESCRIPTION, 300)
            {
            }

            /// <summary>
            /// Fills the description template with its parameters. Example: template "Disk {0}
            /// full" with params ["C"] gives "Disk C full". A null template gives an empty cell,
            /// and with no params the template is returned unchanged.
            /// </summary>
            protected override string InnerCalculatePresentedString(Management.Common.EventInfo item)
            {
                string longDescription = item.LongDescription;
                if (longDescription == null)
                {
                    return String.Empty;
                }

                // String.Format throws FormatException when the template names a placeholder index
                // beyond the supplied params, such as {1} with one param. The catch turns that
                // into an empty cell plus a log entry.
                try
                {
                    if (item.LongDescriptionParams != null)
                    {
                        return String.Format(longDescription, item.LongDescriptionParams);
                    }
                    return longDescription;
                }
                catch (Exception)
                {
                    // The logged count stays 0 when the params are null or empty.
                    int paramCount = 0;
                    if (item.LongDescriptionParams != null && item.LongDescriptionParams.Length > 0)
                    {
                        paramCount = item.LongDescriptionParams.Length;
                    }
                    logger.ErrorFormat("long description: {0}: possibly missing params. param count: {1}",
                        longDescription, paramCount);
                    return String.Empty;
                }
            }

            public override ColumnInfo Clone()
            {
                return new LongDescColumn
                {
                    DisplayName = this.DisplayName,
                    Size = this.Size,
                    Visible = this.Visible
                };
            }
        }

        [Serializable]
        public class ContainerIdColumn : GenericColumnInfo<Management.Common.EventInfo>
        {
            public ContainerIdColumn()
                : base(Ralsalia.Common.ElementProperties.EVENT_CONTAINER_ID)
            {
            }

            protected override string InnerCalculatePresentedString(Management.Common.EventInfo item)
            {
                // A null ContainerId shows as an empty cell instead of throwing.
                return item.ContainerId == null ? String.Empty : item.ContainerId.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new ContainerIdColumn
                {
                    DisplayName = this.DisplayName,
                    Size = this.Size,
                    Visible = this.Visible
                };
            }
        }

        [Serializable]
        public class CvdIdColumn : GenericColumnInfo<Management.Common.EventInfo>
        {
            public CvdIdColumn()
                : base(Ralsalia.Common.ElementProperties.EVENT_CVD_ID)
            {
            }

            protected override string InnerCalculatePresentedString(Management.Common.EventInfo item)
            {
                // Events with no CVD show an empty cell. The same null case also disables
                // go-to-CVD in OnSelectionChanged.
                return item.CvdId == null ? String.Empty : item.CvdId.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new CvdIdColumn
                {
                    DisplayName = this.DisplayName,
                    Size = this.Size,
                    Visible = this.Visible
                };
            }
        }

        [Serializable]
        public class CounterColumn : GenericColumnInfo<Management.Common.EventInfo>
        {
            public CounterColumn()
                : base(Ralsalia.Common.ElementProperties.EVENT_COUNTER)
            {
            }

            protected override string InnerCalculatePresentedString(Management.Common.EventInfo item)
            {
                // The counter is shown as a plain number in the current culture's format.
                return item.Counter.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new CounterColumn
                {
                    DisplayName = this.DisplayName,
                    Size = this.Size,
                    Visible = this.Visible
                };
            }
        }

        [Serializable]
        public class AckColumn : GenericColumnInfo<Management.Common.EventInfo>
        {
            public AckColumn()
                : base(Ralsalia.Common.ElementProperties.EVENT_ACK, 25)
            {
                // Sets the icon shown in this narrow column's header.
                DisplayIcon = IconsList.EVENT_ACK_HEADER;
            }

            public override Object CalculatePresentedIcon(Object item)
            {
                Management.Common.EventInfo evnt = (Management.Common.EventInfo)item;
                // Unacknowledged events return null, which leaves the icon cell blank.
                return evnt.Ack ? IconsList.EVENT_ACK : null;
            }

            public override ColumnType ColumnType
            {
                get { return global::Management.ClientCommon.ColumnType.Icon; }
            }

            protected override string InnerCalculatePresentedString(Management.Common.EventInfo item)
            {
                // Text form is "True" or "False".
                return item.Ack.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new AckColumn
                {
                    DisplayName = this.DisplayName,
                    Size = this.Size,
                    Visible = this.Visible
                };
            }
        }

        [Serializable]
        public class StartTimeColumn : GenericColumnInfo<Management.Common.EventInfo>
        {
            /// <summary>
            /// Visibility is a constructor argument, so DefaultColumns can create this column
            /// hidden.
            /// </summary>
            public StartTimeColumn(bool visible)
                : base(Ralsalia.Common.ElementProperties.EVENT_STARTDATE, 120, visible)
            {
            }

            protected override string InnerCalculatePresentedString(Management.Common.EventInfo item)
            {
                var date = item.StartTime;
                return date.ToLocalTime().ToString();
            }

            public override ColumnInfo Clone()
            {
                // Visibility goes through the constructor, as that is how this column takes it,
                // while the name and size are copied as in the other columns.
                return new StartTimeColumn(Visible)
                {
                    DisplayName = this.DisplayName,
                    Size = this.Size
                };
            }
        }

        /// <summary>
        /// Treats two events as the same row when their EventIds are equal. Two nulls count as
        /// equal, and one null against a non-null does not.
        /// </summary>
        public class EventInfoIdentityComparer : IIdentityComparer<Management.Common.EventInfo>
        {
            public bool Equals(Management.Common.EventInfo x, Management.Common.EventInfo y)
            {
                if (x == null && y == null)
                {
                    return true;
                }
                if (x == null || y == null)
                {
                    return false;
                }

                return x.EventId.Equals(y.EventId);
            }

            public long GetHashCode(Management.Common.EventInfo obj)
            {
                // The hash is the event's numeric Id as a long. A null item throws here, unlike in
                // Equals.
                return obj.EventId.Id;
            }
        }

        /// <summary>
        /// Hashes by EventId. Content equality itself is left to the base comparer, which is built
        /// on the view.
        /// </summary>
        public class EventInfoContentComparer : DefaultContentComparer<Management.Common.EventInfo>
        {
            public EventInfoContentComparer(IListView<Management.Common.EventInfo> view) : base(view)
            {
            }

            public override int GetHashCode(Management.Common.EventInfo obj)
            {
                return obj.EventId.GetHashCode();
            }
        }

        #endregion

        public event Action<Management.Common.EventInfo> ShowPropertiesAction;
        public event Action<IList<Management.Common.EventInfo>> AcknowledgeAction;
        public event Action<IList<Management.Common.EventInfo>> ReinstateAction;
        public event Action<IList<Management.Common.EventInfo>> DeleteAction;
        public event Action DeleteAllAction;
        public event Action DeleteAllAckAction;

        /// <summary>
        /// Chooses the warning text for a bulk delete. DeleteAll and DeleteAllAck get their own
        /// messages, and any other action gets the filtered-delete message. The snap-in's
        /// confirmation result is returned unchanged.
        /// </summary>
        public bool ShowConfirmActionMessage(EventListViewActions action)
        {
            string message;

            if (action.Equals(EventListViewActions.DeleteAll))
            {
                message = ManagementStrings.YouAreAboutToDeleteAllSystemEvents();
            }
            else if (action.Equals(EventListViewActions.DeleteAllAck))
            {
                message = ManagementStrings.YouAreAboutToDeleteAllAcknowledgedSystemEvents();
            }
            else
            {
                message = ManagementStrings.YouAreAboutToDeleteAllSystemEventsMatchingTheSelectedFilters();
            }

            return SnapIn.ShowConfirmActionMessage(message, ManagementStrings.DeleteEvents());
        }

        public void ShowEventDescription(Management.Common.EventInfo evnt, string description)
        {
            // The event properties window is built by the client's form factory from the event and
            // the given description text.
            var evtProps = ClientEnvironment.FormFactory.CreateEventPropsWindow(evnt, description);
            // Shown as a dialog through the snap-in.
            SnapIn.ShowDialog(evtProps);
        }

        /// <summary>
        /// Passes the whole selection. Reinstate is enabled only when at least one selected row is
        /// acknowledged.
        /// </summary>
        private void OnReinstateAction()
        {
            if (ReinstateAction != null)
            {
                ReinstateAction(GetSelectedDomainObjects());
            }
        }

        /// <summary>
        /// Passes the whole selection. Acknowledge is enabled only when at least one selected row
        /// is unacknowledged.
        /// </summary>
        private void OnAcknowledgeAction()
        {
            if (AcknowledgeAction != null)
            {
                AcknowledgeAction(GetSelectedDomainObjects());
            }
        }
    }
}
