/*
 * Wraps a list of query results for IQueryResult, keeping the given list by reference without
 * copying or null checks.
 */
using System.Collections.Generic;
using Management.ClientCommon.Domain;

namespace Ralsalia.Management.PresentationShell
{
    public class QueryResult<T> : IQueryResult<T>
    {
        private readonly IList<T> elements;

        public QueryResult(IList<T> elements)
        {
            this.elements = elements;
        }

        public IList<T> Elements
        {
            get { return elements; }
        }
    }
}
