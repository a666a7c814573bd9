using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.Stores;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Common.Integrity {
	/// <summary>
	/// Represents an object capable of consuming integrity results.
	/// </summary>
	public interface IIntegrityOutput {
		/// <summary>
		/// Reports on a manifest summary.
		/// </summary>
		/// <param name="manifest"></param>
		/// <param name="label"></param>
		void ReportManifestSummary(IStreamingManifest manifest, string label);

		/// <summary>
		/// Indicates a size mismatch.
		/// </summary>
		/// <param name="path"></param>
		/// <param name="manifestSize"></param>
		/// <param name="fileSize"></param>
		void ReportSizeMismatch(string path, long manifestSize, long fileSize);

		/// <summary>
		/// Indicates a data mismatch.
		/// </summary>
		/// <param name="path"></param>
		/// <param name="manifestSig"></param>
		/// <param name="dataSig"></param>
		void ReportDataMismatch(string path, Signature manifestSig, Signature dataSig);

		/// <summary>
		/// Indicates a data mismatch.
		/// </summary>
		/// <param name="path"></param>
		/// <param name="manifestSig"></param>
		/// <param name="headerSig"></param>
		void ReportDataHeaderMismatch(string path, Signature manifestSig, Signature headerSig);

		/// <summary>
		/// Indicates a meta mismatch whtin two nodes.
		/// </summary>
		/// <param name="path"></param>
		/// <param name="manifestSig"></param>
		/// <param name="metaSig"></param>
		void ReportMetaMismatch(string path, Signature manifestSig, Signature metaSig);

		/// <summary>
		/// Reports a failure.
		/// </summary>
		/// <param name="message"></param>
		/// <param name="path"></param>
		void ReportGeneralNodeVerificationFailure(string message, string path);

		/// <summary>
		/// Indicates the progress of the verification job.
		/// </summary>
		/// <param name="totalFileCount"></param>
		void UpdateProgress(long totalFileCount);
	}
}
