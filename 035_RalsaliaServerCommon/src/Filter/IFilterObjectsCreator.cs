namespace Ralsalia.Server.Common.Filter {
	/// <summary>
	/// Represents an object which creates query filtering objects.
	/// </summary>
	public interface IFilterObjectsCreator {
		/// <summary>
		/// Creates a projection transformer.
		/// </summary>
		/// <returns></returns>
		IProjectionTransformer CreateProjectionTransformer();

		/// <summary>
		/// Creates a query filter manager.
		/// </summary>
		/// <returns></returns>
		IQueryFilterManager CreateQueryFilterManager();
	}
}
