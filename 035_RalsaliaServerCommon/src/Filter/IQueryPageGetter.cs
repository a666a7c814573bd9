/*
 * Retrieves single pages of an NHibernate criteria query, either by page index or as the page
 * holding a given id.
 */
using NHibernate;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter {
	/// <summary>
	/// Represents an object which retrieves query result pages.
	/// </summary>
	public interface IQueryPageGetter {
		IQueryPage<T> GetPage<T>(ISession session, ICriteria criteria, SortDescription sortDescription, int pageIndex, int pageSize);
		/// <summary>
		/// Same as GetPage&lt;T&gt;, but also takes a table object type.
		/// </summary>
		IQueryPage<T> GetPage<T, TTableObjectType>(ISession session, ICriteria criteria, SortDescription sortDescription, int pageIndex, int pageSize);
		IQueryPage<T> GetPageOf<T>(ISession session, ICriteria criteria, SortDescription sortDescription, object id, int pageSize);
	}
}
