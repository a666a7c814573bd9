using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.Stores;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Common.Integrity {
	/// <summary>
	/// Represents a manifest node processor, over a virtual file system. 
	/// Could be used to verify and also to fix any integrity issues encounterd.
	/// Example for such issue: file entry that is marked as directory in manifest but is not a directory in file system.
	/// </summary>
	public interface INodeProcessor {
		/// <summary>
		/// Verifies this node.
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		ImageIntegrity.VerificationResult VerifyFile(FileEntry node);

		/// <summary>
		/// Verifies this node.
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		ImageIntegrity.VerificationResult VerifyDirectory(ManifestNode node);

		/// <summary>
		/// Fixes this node.
		/// </summary>
		/// <param name="node"></param>
		/// <param name="keepFiles"></param>
		/// <param name="manifestConservativeFix"></param>
		/// <param name="currentState"></param>
		/// <param name="writeManifest"></param>
		void FixFile(FileEntry node, bool keepFiles, bool manifestConservativeFix, ImageIntegrity.VerificationResult currentState,
			IStreamingWriteManifest writeManifest);

		/// <summary>
		/// Unlike FixFile, this takes no keepFiles flag. Fixes go to writeManifest, and
		/// currentState is the result of the matching Verify call. Manifest changes take effect
		/// through ApplyManifestFixes, so call it after the node fixes.
		/// </summary>
		void FixDirectory(ManifestNode node, bool manifestConservativeFix, ImageIntegrity.VerificationResult currentState,
			IStreamingWriteManifest writeManifest);

		/// <summary>
		/// Applies manifest fixes.
		/// </summary>
		void ApplyManifestFixes();
	}
}
