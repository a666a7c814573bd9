using System.Collections.Generic;

namespace Ralsalia.Server.Tools.Reports.Sis
{
    /// <summary>
    /// A collection of an Sis entry, maintaining a list of up to maxElements cvds/paths. Not thread safe.
    /// </summary>
    public class LimitedList<T> : IEnumerable<T>
    {
        private readonly int maxElements;
        private readonly List<T>  list;

        public LimitedList(int maxElements)
        {
            this.maxElements = maxElements;
            list = new List<T>();
        }

        /// <summary>
        /// Once maxElements items are held, further adds are silently dropped, so the first items
        /// added are the ones kept.
        /// </summary>
        public void Add(T t)
        {
            if (list.Count >= maxElements)
            {
                return;
            }
            list.Add(t);
        }

        public List<T> Elements
        {
            get { return list; }
        }

        // IEnumerable doesn't implement IEnumerable<T>, so don't forget this bit.
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return list.GetEnumerator();
        }
    }
}
