/*
 * Checks a QueryDefinition against the filters its target method allows, throwing on the first
 * problem it finds. ValidateQuery checks the page number, and if a filter is present,
 * ValidateFilter walks the filter tree. The allowed fields come from the method's
 * AllowedFilterFieldAttribute, and the concrete type of each leaf filter is checked against the
 * AllowedValueFilterAttribute on its FilterField enum member.
 */
using System;
using System.Linq;
using System.Reflection;
using Web.Management.MirageApi.Query;

namespace Web.Management.MirageApi.Core
{
    public class QueryValidator
    {
        private const string QueryDefinitionArgument = "queryDefinition";

        /// <summary>
        /// validates that the query property in a request is well formed
        /// </summary>
        /// <param name="queryDefinition">input that needs to be tested</param>
        /// <param name="info">attributes that tells which filters are allowed</param>
        public static void ValidateQuery(QueryDefinition queryDefinition, MethodBase info
                                          )
        {
            if (queryDefinition == null)
            {
                throw new ArgumentException(Strings.NoQueryDefinition, QueryDefinitionArgument);
            }

            // Pages are 1-based, so 0 or any negative page is rejected.
            if (queryDefinition.Page < 1)
            {
                throw new ArgumentException(Strings.NoPageIndex, QueryDefinitionArgument);
            }

            // A query without a filter is valid once the page check passes.
            if (queryDefinition.Filter == null) return;

            ValidateFilter(queryDefinition.Filter, info);
        }

        // validates the given filter, recursive to sub-filters
        // throws exceptions if not valid
        private static void ValidateFilter(QueryFilter filter, MethodBase info
                                          )
        {
            // The attribute is read again at every recursion level; Single throws when the method
            // has none or more than one.
            var filters =
                (AllowedFilterFieldAttribute)(info.GetCustomAttributes(typeof (AllowedFilterFieldAttribute), false)).Cast<
                    AllowedFilterFieldAttribute>().Single();

            // An empty allowed list rejects every filter, container filters included.
            if (filters.AllowedFilterField == null || filters.AllowedFilterField.Length == 0)
            {
                throw new NotSupportedException(Strings.FilterFieldNotSupported);
            }

            var container = filter as IQueryFilterContainer;

            if (container != null)
            {
                // assert sub filters
                var subFilters = container.Filters;
                // A container with no sub-filters passes; a null sub-filter is rejected before
                // recursion.
                foreach (var subFilter in subFilters)
                {
                    if (subFilter == null)
                    {
                        throw new ArgumentException(Strings.FilterCannotBeNull, QueryDefinitionArgument);
                    }
                    ValidateFilter(subFilter, info);
                }
                return;
            }

            var valueFilter = filter as IQueryValueFilter;
            // A filter that is neither a container nor a value filter is rejected, and the message
            // names its type.
            if (valueFilter == null)
            {
                throw new ArgumentException(string.Format(Strings.InvalidFilterType, filter.GetType().Name), QueryDefinitionArgument);
            }

            // NULL is rejected even when it appears in the allowed list.
            if (valueFilter.Field != FilterField.NULL && filters.AllowedFilterField.Contains(valueFilter.Field))
            {
                ValidateValueFilterType(valueFilter);
                return;
            }

            var message = string.Format(Strings.FilterFiledNotAccept, valueFilter.Field, info.Name);
            throw new ArgumentException(message, QueryDefinitionArgument);
        }

        // validates value filter
        // we use attributes to check the correct parameter type and value
        private static void ValidateValueFilterType(IQueryValueFilter filter)
        {
            var filterField = filter.Field;
            // Looks up the enum member by the field's name; Single throws when no member matches
            // or when the member lacks the attribute.
            MemberInfo memInfo = filterField.GetType().GetMember(filterField.ToString()).Single();
            var attributtes = (AllowedValueFilterAttribute)(memInfo.GetCustomAttributes(typeof (AllowedValueFilterAttribute), false)).Cast<AllowedValueFilterAttribute>().Single();

            // The filter's exact runtime type must be listed, so a subclass of a listed type does
            // not match.
            if (attributtes.AllowedFilterType.Contains(filter.GetType())) return;
            var message = string.Format(Strings.FilterFiledNotAllowed, filter.GetType().Name, filterField);
            throw new ArgumentException(message, QueryDefinitionArgument);
         }
     }
}
