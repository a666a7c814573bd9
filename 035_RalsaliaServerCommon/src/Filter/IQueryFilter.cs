using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter {
	/// <summary>
	/// Represents a filter applicable on a database field.
	/// </summary>
	public interface IQueryFilter : IDatabaseField {
		/// <summary>
		/// Returns the built ICriterion instead of only changing criteria, which leaves the caller
		/// to decide how to combine it.
		/// </summary>
		ICriterion ApplyFilter(ISession session, ICriteria criteria, QueryFilterOperator op, object value);

		/// <summary>
		/// Gets the page getter.
		/// </summary>
		IQueryPageGetter PageGetter { get; }
	}
}
