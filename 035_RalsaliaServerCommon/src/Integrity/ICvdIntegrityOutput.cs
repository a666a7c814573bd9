using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using System;

namespace Ralsalia.Server.Common.Integrity {
	/// <summary>
	/// Represents a CVD integrity result output.
	/// </summary>
	public interface ICvdIntegrityOutput : ICvdAndLayerIntegrityOutputBase, IIntegrityOutput {
		/// <summary>
		/// Indicates the report is starting.
		/// </summary>
		/// <param name="version"></param>
		/// <param name="cvdId"></param>
		/// <param name="mode"></param>
		void ReportStart(Version version, PvdId cvdId, CvdIntegrityMode mode);
	}
}
