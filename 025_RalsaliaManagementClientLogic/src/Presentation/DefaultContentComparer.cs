/*
 * Decides whether two items are equal by asking each column of a list view to compare them, so the
 * result depends on the columns the view holds at call time. Hashing uses the item's own hash code
 * and is virtual so subclasses can replace it.
 */
using System.Collections.Generic;
using Management.ClientCommon.Views;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class DefaultContentComparer<T> : IEqualityComparer<T> where T : class
    {
        private readonly IListView<T> view;

        #region Constructors

        /// <summary>
        ///   Creates a new instance of <see cref="DefaultContentComparer{T}" /> for a given view.
        /// </summary>
        /// <param name="view">The list view for comparing objects.</param>
        public DefaultContentComparer(IListView<T> view)
        {
            this.view = view;
        }

        #endregion

        #region IEqualityComparer<T> Members

        public bool Equals(T x, T y)
        {
            if (x == null && y == null) return true;
            if (x == null || y == null) return false;
            // With no columns the loop does nothing, so any two non-null items count as equal.
            foreach (var column in view.Columns)
            {
                if (!column.AreEqual(x, y))
                    return false;
            }
            return true;
        }

        public virtual int GetHashCode(T obj)
        {
            return obj.GetHashCode();
        }

        #endregion
    }
}
