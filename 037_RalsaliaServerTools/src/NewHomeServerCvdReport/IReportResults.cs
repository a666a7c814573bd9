using System.IO;

namespace Ralsalia.Server.Tools.NewHomeServerCvdReport
{
	/// <summary>
	/// A visitor whose findings are written out as a report.
	/// </summary>
	public interface IReportResults
	{
		void Save(TextWriter writer);
	}
}
