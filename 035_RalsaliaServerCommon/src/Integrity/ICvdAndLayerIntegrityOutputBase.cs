using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.Stores;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Common.Integrity {
	/// <summary>
	/// Defines the shared methods for CVD and layer integrity outputs
	/// </summary>
	public interface ICvdAndLayerIntegrityOutputBase : IIntegrityOutput {
		/// <summary>
		/// Called when a general error occurs
		/// </summary>
		/// <param name="message"></param>
		void ReportGeneralError(string message);

		/// <summary>
		/// Reports a fix error.
		/// </summary>
		/// <param name="message"></param>
		/// <param name="path"></param>
		void ReportFixError(string message, string path);

		/// <summary>
		/// Indicates the manifest check and fix has concluded.
		/// </summary>
		/// <param name="manifestBackupPath"></param>
		void ReportManifestFixed(string manifestBackupPath);

		/// <summary>
		/// Indicates the check/fix has concluded.
		/// </summary>
		/// <param name="result"></param>
		void ReportResult(bool result);

		/// <summary>
		/// Indicates a failure of the check/fix.
		/// </summary>
		/// <param name="message"></param>
		void ReportRunFailure(string message);
	}
}
