using System;
namespace Ralsalia.Server.Common.FileSystem.Flattening {
	/// <summary>
	/// Represents an object which will be used to mark files for external deletion, by file system flattener/reducer.
	/// </summary>
	public interface IDeleteMarker : IDisposable {
		/// <summary>
		/// Marks a file for deletion.
		/// </summary>
		/// <param name="path"></param>
		void MarkFileForDeletion(string path);

		/// <summary>
		/// Writes a final marker to this list.
		/// </summary>
		void MarkFinalize();
	}
}
