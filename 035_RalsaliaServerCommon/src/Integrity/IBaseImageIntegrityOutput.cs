using System;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.Stores;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Common.Integrity {
	/// <summary>
	/// Represents a base image (BI) integrity result output.
	/// </summary>
	public interface IBaseImageIntegrityOutput : ICvdAndLayerIntegrityOutputBase, IIntegrityOutput {
		/// <summary>
		/// Indicates the report is starting.
		/// </summary>
		/// <param name="version"></param>
		/// <param name="layerId"></param>
		/// <param name="fix"></param>
		void ReportStart(Version version, ImageIdentifier layerId, bool fix);
	}
}
