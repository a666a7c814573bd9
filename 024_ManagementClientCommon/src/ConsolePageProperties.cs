/*
 * Holds the per-page view state of a console list: paging position and size, sort column and
 * direction, and three filter parts (the user's filter rows, an application filter and a
 * quick-search expression). The type is marked serializable so the state can be stored as a unit.
 * Equality and hashing look only at paging and sorting, so two instances that differ only in their
 * filters or quick-search text compare equal.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common;

namespace Management.ClientCommon
{
    /// <summary>
    ///     Console Preferences per page.
    /// </summary>
    [Serializable]
    public class ConsolePageProperties
    {
        private int pageSize;
        private ElementProperties sortBy;
        private ElementsOrder order;

        public string QuickSearchString { get; set; }

        /// <summary>
        /// Defaults to 1, while pageSize stays 0 until it is set.
        /// </summary>
        private int pageIndex = 1;

        public ConsolePageProperties()
        {
            // UserFilter and QuickSearch start non-null: an empty row set and an And expression
            // built with no operands. ApplicationFilter starts null.
            UserFilter = new FiltersControlRows();
            QuickSearch = FilterExpressions.And();
        }

        public int PageIndex
        {
            get
            {
                return pageIndex;
            }
            set
            {
                pageIndex = value;
            }
        }

        public int PageSize
        {
            get
            {
                return pageSize;
            }
            set
            {
                pageSize = value;
            }
        }

        public ElementProperties SortBy
        {
            get
            {
                return sortBy;
            }
            set
            {
                sortBy = value;
            }
        }

        public ElementsOrder Order
        {
            get
            {
                return order;
            }
            set
            {
                order = value;
            }
        }

        /// <summary>
        /// Built afresh from SortBy and Order on each read, so it is never stored and always
        /// reflects the current values.
        /// </summary>
        public SortDescription SortDescription
        {
            get
            {
                return new SortDescription(SortBy, Order);
            }
        }

        public FiltersControlRows UserFilter { get; set; }

        public FilterExpression ApplicationFilter { get; set; }

        public FilterExpression QuickSearch { get; set; }

        public override bool Equals(object obj)
        {
            var preferences = obj as ConsolePageProperties;
            if (preferences == null)
            {
                return false;
            }

            return pageIndex == preferences.PageIndex && pageSize == preferences.PageSize
                   && order == preferences.Order
                   && sortBy == preferences.SortBy;
        }

        /// <summary>
        /// Mixes the same four values that Equals compares, using multiply-by-37-and-add from a
        /// seed of 17 inside unchecked, so overflow wraps instead of throwing; e.g. if every
        /// component hash were 0, the result would be 17*37^4 = 31,860,737.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 17;
            unchecked
            {
                hashCode = (37*hashCode) + PageIndex.GetHashCode();
                hashCode = (37*hashCode) + PageSize.GetHashCode();
                hashCode = (37*hashCode) + SortBy.GetHashCode();
                hashCode = (37*hashCode) + Order.GetHashCode();
            }
            return hashCode;
        }
    }
} 
