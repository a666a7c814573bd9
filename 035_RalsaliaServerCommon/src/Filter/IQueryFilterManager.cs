/*
 * Shapes NHibernate criteria queries: filters and projections are applied to an ICriteria, sorting
 * also takes the projection expression, and the page methods return a typed IQueryPage.
 */
using NHibernate;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter {
	/// <summary>
	/// Represents an object which applies filters, projections, sorting and paging on queries.
	/// </summary>
	public interface IQueryFilterManager {
		void ApplyFilters(ISession session, ICriteria criteria, FilterExpression filterExpression);
		void ApplyProjections(ISession session, ICriteria criteria, ProjectionExpression projectionExpression);
		/// <summary>
		/// pageCIndex selects which page to return and pageSize sets how many rows it holds.
		/// </summary>
		IQueryPage<T> GetNextPage<T>(ISession session, ICriteria criteria, SortDescription sortDescription, int pageCIndex, int pageSize);
		/// <summary>
		/// Also takes TTableTypeObject, a table type separate from the result type T.
		/// </summary>
		IQueryPage<T> GetNextPage<T, TTableTypeObject>(ISession session, ICriteria criteria, SortDescription sortDescription, int pageCIndex, int pageSize);
		/// <summary>
		/// Locates the page that holds the row with the given id, instead of taking a page index.
		/// </summary>
		IQueryPage<T> GetPageOf<T>(ISession session, ICriteria criteria, SortDescription sortDescription, object id, int pageSize);
		void ApplySorting(ICriteria criteria, SortDescription sortDescription, ProjectionExpression projections);
	}
}
