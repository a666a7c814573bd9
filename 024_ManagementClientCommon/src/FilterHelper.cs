/*
 * Builds and converts the filter objects behind the console's filter rows. Each builder returns a
 * FilterDescriptionOrFilterExpression that pairs the simple description shown to the user with,
 * where needed, a richer expression that is actually evaluated. A date equality becomes a
 * whole-day range, and a semicolon- or comma-separated list becomes an OR of Contains tests.
 * GetFiltersControlRows goes the other way, turning a stored expression back into display rows by
 * reading the DisplayFilter attached to each sub-expression.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.ClientCommon
{
    public static class FilterHelper
    {
        #region filter for date
        public static FilterDescriptionOrFilterExpression GetFilterExpressionForSameDate(DateTime min, QueryFilterOperator op, ElementProperties code)
        {
            // When min is at midnight, max is the last millisecond of the same day: e.g. min
            // 00:00:00.000 gives max 23:59:59.999.
            var max = min + new TimeSpan(0, 23, 59, 59, 999);
            var filterOp = new FilterDescription(code, op, min);
            if (op.Equals(QueryFilterOperator.Eq))
            {
                var filterExp = FilterExpressions.And(
                        new FilterDescription(code, QueryFilterOperator.Ge, min),
                        new FilterDescription(code, QueryFilterOperator.Le, max));
                // DisplayFilter keeps the user's single "equals date" row, so the row can be shown
                // again instead of the two-sided range; GetFiltersControlRows reads it back.
                filterExp.DisplayFilter = filterOp;
                return new FilterDescriptionOrFilterExpression(filterOp, filterExp);
            }
            if (op.Equals(QueryFilterOperator.Neq))
            {
                // Not-equal means outside the day: either before its first moment or after its
                // last millisecond.
                var filterExp = FilterExpressions.Or(
                        new FilterDescription(code, QueryFilterOperator.Lt, min),
                        new FilterDescription(code, QueryFilterOperator.Gt, max));
                filterExp.DisplayFilter = filterOp;
                return new FilterDescriptionOrFilterExpression(filterOp, filterExp);
            }
            // "On or before" a date must include the whole day and "after" must exclude it, so both
            // compare against max instead of min.
            if (op.Equals(QueryFilterOperator.Le) || op.Equals(QueryFilterOperator.Gt))
            {
                return new FilterDescriptionOrFilterExpression(new FilterDescription(code, op, max));
            }
            // The remaining operators, such as Ge and Lt, compare against min as given.
            return new FilterDescriptionOrFilterExpression(filterOp);
        }
        #endregion

        #region filter for string
        public static FilterDescriptionOrFilterExpression GetFilterExpressionForIn(ElementProperties code, string value)
        {
            char[] separators = {';', ','};
            var filterDesc = new List<FilterDescription>();
            var resultArray = new List<Object>();


            // Empty or whitespace-only pieces are dropped, so "a; ,b" yields exactly two values,
            // "a" and "b".
            foreach (var str in value.Split(separators))
            {
                var trimmedStr = str.Trim();
                if (!string.IsNullOrEmpty(trimmedStr))
                {
                    filterDesc.Add(new FilterDescription(code, QueryFilterOperator.Contains, trimmedStr));
                    resultArray.Add(trimmedStr);
                }
            }

            // The In description holds the trimmed values for display, while the evaluated
            // expression ORs one Contains test per value, so a value matches as a substring.
            var objectFilters = new FilterDescription(code, QueryFilterOperator.In, resultArray.ToArray());
            var filterExp = FilterExpressions.Or(filterDesc, new List<FilterExpression>());
            filterExp.DisplayFilter = objectFilters;
            return new FilterDescriptionOrFilterExpression(objectFilters, filterExp);
        }

        public static FilterDescriptionOrFilterExpression GetFilterExpressionForAdIn(ElementProperties code, string[] values)
        {
            var filterDesc = new FilterDescription(code, QueryFilterOperator.In, values);
            // Passes null as the expression part, unlike GetFilterExpressionForIn, so only the In
            // description is carried.
            return new FilterDescriptionOrFilterExpression(filterDesc, null);
        }
        #endregion

        #region convert between types
        public static FiltersControlRows GetFiltersControlRows(FilterExpression filter)
        {
            if (filter == null) return null;
            var rowDesc = new SyncList<FilterDescriptionOrFilterExpression>("RowDescriptions", 100u);
            foreach (var f in filter.FilterDescriptions)
            {
                rowDesc.Add(new FilterDescriptionOrFilterExpression(f));
            }
            // Sub-expressions without a DisplayFilter are skipped, so only those that set it, like
            // the ones built above, come back as rows.
            foreach (var f in filter.FilterExpressions)
            {
                if (f.DisplayFilter != null)
                {
                    rowDesc.Add(new FilterDescriptionOrFilterExpression(f.DisplayFilter));
                }
            }
            return new FiltersControlRows { RowDescriptions = rowDesc };
        }

        public static FilterDescription[] GetFiltersForOses(ElementProperties filterProperty, QueryFilterOperator op, IList<OSVersion> filteredOses)
        {
            var filters = new FilterDescription[filteredOses.Count];
            for (var i = 0; i < filteredOses.Count; i++ )
            {
                // Each OS enum is cast to its int value, giving one description per OS with the
                // same property and operator.
                filters[i] = new FilterDescription(filterProperty, op, (int)filteredOses[i]);
            }
            return filters;
        }
        #endregion
    }
}
