using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// A query result held in memory. The elements are read once, when the result is built.
    /// </summary>
    public class SimpleQueryResult<T> : IQueryResult<T>
    {
        private readonly IList<T> elements;

        public SimpleQueryResult(IEnumerable<T> elements)
        {
            this.elements = elements.ToList();
        }

        public int Count
        {
            get { return elements.Count; }
        }

        public IList<T> AsList()
        {
            return elements;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return elements.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
