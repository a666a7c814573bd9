namespace Ralsalia.Server.Common.Filter {
	/// <summary>
	/// Represents a database field description used by filters and projections.
	/// </summary>
	public interface IDatabaseField {
		/// <summary>
		/// IQueryFilter inherits all five of these names from this interface.
		/// </summary>
		string IdFieldName { get; }
		string FieldName { get; }
		string MajorFieldName { get; }
		string MinorFieldName { get; }
		string MiniFieldName { get; }
	}
}
