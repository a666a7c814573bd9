using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter {
	/// <summary>
	/// Represents an object which applies a projection on a field.
	/// </summary>
	public interface IProjectionHandler {
		/// <summary>
		/// Adds to the given projectionList rather than returning a new list, so several fields can
		/// build one list.
		/// </summary>
		void ApplyProjection(ISession session, IDatabaseField field, string alias, ProjectionDirective projectionDirective, ProjectionList projectionList);
	}
}
