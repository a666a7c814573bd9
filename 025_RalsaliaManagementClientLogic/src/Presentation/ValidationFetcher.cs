/*
 * Splits long id lists into pages of PageSize for validation calls, and builds paging settings
 * that fetch validation results with the same page size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class ValidationFetcher
    {
        #region Fields

        public const int PageSize = 200;

        #endregion Fields

        #region Public methods

        /// <summary>
        /// Calls doValidate once per page and joins the results in page order. For example, 450 ids
        /// give pages of 200, 200 and 50, since the last Take is Math.Min(200, 450 - 400). An empty
        /// list makes no call and returns an empty list.
        /// </summary>
        public static IList<AssignmentCompatibilityValidationResult> ValidateAssignment<T>(IList<T> ids, Func<IList<T>, IList<AssignmentCompatibilityValidationResult>> doValidate)
        {
            var result = new List<AssignmentCompatibilityValidationResult>();

            var count = ids.Count;
            for (var i = 0; i < count; i += PageSize)
            {
                var pageIds = ids.Skip(i).Take(Math.Min(PageSize, count - i)).ToList();
                var current = doValidate(pageIds);

                result.AddRange(current);
            }

            return result;
        }

        /// <summary>
        /// Sorts ascending by ElementProperties.VALIDATION_CVD_NAME, uses an And filter with no
        /// terms, and requests the given page index.
        /// </summary>
        public static PageProperties CreatePageProperties(int pageIndex)
        {
            return new PageProperties(new SortDescription(ElementProperties.VALIDATION_CVD_NAME, ElementsOrder.ASCENDING), FilterExpressions.And(),
                pageIndex, PageSize);
        }

        #endregion Public methods
    }
}
