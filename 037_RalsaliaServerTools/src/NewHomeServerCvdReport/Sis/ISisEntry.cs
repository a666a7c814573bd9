using System.Collections.Generic;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Tools.NewHomeServerCvdReport.Sis
{
	/// <summary>
	/// One data entry of the store: its size, how many files point at it, and the CVDs and
	/// paths that hold them.
	/// </summary>
	public interface ISisEntry
	{
		int InstanceCount { get; }

		long FileSize { get; set; }

		int CvdCount { get; }

		void AddToList(int cvdId, FileEntry fe);

		IEnumerable<int> CvdList();

		IEnumerable<string> PathList();
	}
}
