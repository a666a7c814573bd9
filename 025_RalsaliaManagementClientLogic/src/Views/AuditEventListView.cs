/*
 * List view of audit events. It defines the columns, sets the default sort, and builds the paging
 * model and presenter that the list runs on. The paging model pulls pages from the audit event
 * query of this view's server and uses the nested comparers, which match rows by event ID. Each
 * column class turns one field of an event into text and can copy its display settings.
 */
using System;
using System.Collections.Generic;
using Management.ClientCommon;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class AuditEventListView : StandardListView<AuditEventInfo>, IAuditEventListView
    {
        public override global::Management.ClientCommon.Presenters.IPresenter OnInitialize()
        {
            // The default sort uses the property IdColumn is built on, the event time, newest
            // first; both values are assigned before base.OnInitialize is called.
            DefaultSortBy = new IdColumn().SortProperty;
            DefaultOrder = ElementsOrder.DESCENDING;
            base.OnInitialize();

            // The model is keyed by long, matching the long hash the identity comparer returns
            // from the event ID.
            var pagingModel = new PagingModel<AuditEventInfo, long>(SnapIn.ManagementApi(((IManagementViewEnvironment)ViewEnvironment).ServerIP).CreateAuditEventQuery(),
                PageProperties, new AuditEventInfoIdentityComparer(), new AuditEventInfoContentComparer(this), new AuditEventIdentityExtractor(), new ReflectionObjectCopier<AuditEventInfo>());
            // Null is passed where the other list presenters receive a timer.
            return new SimpleListPresenter<AuditEventInfo>(this, pagingModel, null);
        }

        public bool ShowConfirmActionMessage(AuditEventListViewActions action)
        {
            // Shows the delete-all confirmation and returns the user's answer.
            return SnapIn.ShowConfirmActionMessage(ManagementStrings.YouAreAboutToDeleteAllAuditEvents(), ManagementStrings.DeleteAllAuditEvents());
        }

        protected override string GetTypeName(bool isMultiple)
        {
            if (!isMultiple)
            {
                return "audit event";
            }

            return "audit events";
        }

        protected override IList<ColumnInfo> DefaultColumns
        {
            get
            {
                // A new list is built on each read, with columns ordered time, user name,
                // operation, details.
                return new List<ColumnInfo>
                           {
                               new IdColumn(),
                               new UserNameColumn(),
                               new OperationColumn(),
                               new DetailsColumn(),
                           };
            }
        }

        [Serializable]
        public class IdColumn : GenericColumnInfo<AuditEventInfo>
        {
            public IdColumn()
                : base(ElementProperties.AUDITEVENT_TIME, 150)
            {
            }

            protected override string InnerCalculatePresentedString(AuditEventInfo item)
            {
                // Shows the event time converted to local time, in the current culture's default
                // date and time format.
                return item.Time.ToLocalTime().ToString();
            }

            public override ColumnInfo Clone()
            {
                // Only display name, width and visibility are copied; the sort property comes from
                // the constructor.
                return new IdColumn {DisplayName = DisplayName, Size = Size, Visible = Visible};
            }
        }

        [Serializable]
        public class OperationColumn : GenericColumnInfo<AuditEventInfo>
        {
            public OperationColumn()
                : base(ElementProperties.AUDITEVENT_OPERATION, 200)
            {
            }

            protected override string InnerCalculatePresentedString(AuditEventInfo item)
            {
                // A null operation shows as an empty cell; details and user name do the same.
                return item.Operation ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new OperationColumn { DisplayName = DisplayName, Size = Size, Visible = Visible };
            }
        }

        [Serializable]
        public class DetailsColumn : GenericColumnInfo<AuditEventInfo>
        {
            public DetailsColumn()
                : base(ElementProperties.AUDITEVENT_DETAILS, 400)
            {
            }

            protected override string InnerCalculatePresentedString(AuditEventInfo item)
            {
                return item.Details ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new DetailsColumn { DisplayName = DisplayName, Size = Size, Visible = Visible };
            }
        }

        [Serializable]
        public class UserNameColumn : GenericColumnInfo<AuditEventInfo>
        {
            public UserNameColumn()
                : base(ElementProperties.AUDITEVENT_USERNAME, 200)
            {
            }

            protected override string InnerCalculatePresentedString(AuditEventInfo item)
            {
                return item.Username ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new UserNameColumn { DisplayName = DisplayName, Size = Size, Visible = Visible };
            }
        }

        public class AuditEventInfoContentComparer : DefaultContentComparer<AuditEventInfo>
        {
            public AuditEventInfoContentComparer(IListView<AuditEventInfo> view) : base(view)
            {
            }

            /// <summary>
            /// Rows hash by event ID alone, so two versions of one event hash alike, and equality
            /// is left to the base comparer.
            /// </summary>
            public override int GetHashCode(AuditEventInfo obj)
            {
                return obj.ID.GetHashCode();
            }
        }

        public class AuditEventInfoIdentityComparer : IIdentityComparer<AuditEventInfo>
        {
            public bool Equals(AuditEventInfo x, AuditEventInfo y)
            {
                // Two nulls are equal, a null and an event are not, and otherwise events match
                // when their IDs are equal.
                if (x == null && y == null)
                {
                    return true;
                }
                if (x == null || y == null)
                {
                    return false;
                }
                return x.ID == y.ID;
            }

            public long GetHashCode(AuditEventInfo obj)
            {
                // The ID itself serves as the hash, with no folding into an int.
                return obj.ID;
            }
        }
    }
}
