namespace Ralsalia.Server.Common.FileSystem.Flattening {
	/// <summary>
	/// Represents an object which supplies delete markers and readers.
	/// </summary>
	public interface IDeleteMarkerSupplier {
		/// <summary>
		/// Generates a new delete marker.
		/// </summary>
		/// <returns></returns>
		IDeleteMarker CreateDeleteMarker();

		/// <summary>
		/// Retrieves the existent delete marker if exists. Otherwise, null is returned.
		/// </summary>
		/// <returns></returns>
		IDeleteMarker GetDeleteMarker();
	}
}
