/*
 * Filters on one property but reports another as FieldName. The base ApplyFilter matches the
 * search field stored in fieldname, while FieldName returns the sort field.
 */
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Filter
{
    public abstract class TwoFieldSearchSortQueryFilter : QueryColumnFilterBase
    {
        private readonly string sortFieldName;
        protected TwoFieldSearchSortQueryFilter(string sortFieldName, string searchFieldName, ElementProperties elementProperty)
            : base(searchFieldName, elementProperty)
        {
            this.sortFieldName = sortFieldName;
        }

        public override string FieldName
        {
            get
            {
                return sortFieldName;
            }
        }
    }
}
