/*
 * Declares the report store contract. Every Generate method takes a report name, a user and the
 * inputs for its kind of report, and returns a ReportId. That id is then passed to the content,
 * data and delete calls.
 */
namespace Ralsalia.Server.Common.Stores
{
    using System.Collections.Generic;

    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Server.Common.Entities;

    public interface IReportsStore
	{
		ReportId GenerateServerStorageReport(string name, string user, IList<int> volumeIds);
		/// <summary>
		/// The module report and the program-file diff take the same kind of inputs: a base image
		/// identifier, lists of added and removed layer identifiers, and PvdId values named cvdIds.
		/// </summary>
		ReportId GenerateModuleReport(string name, string user, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifier, IList<ImageIdentifier> removedLayerIdentifier, IList<PvdId> cvdIds);
		ReportId GenerateProgramFileCvdDiff(string name, string user, ImageIdentifier biId, IList<ImageIdentifier> addedLayerIdentifier, IList<ImageIdentifier> removedLayerIdentifier, IList<PvdId> cvdIds);
		ReportId GenerateDeviceHardwareReport(string name, string user, IList<ContainerId> containerIds);
		/// <summary>
		/// The name and user are not next to each other here: reportName comes first and userName
		/// fourth, so positional callers must keep that order.
		/// </summary>
		ReportId GenerateCvdIntegrityReport(string reportName, PvdId cvdId, CvdIntegrityMode integrityMode, string userName, bool topLayerOnly);
		ReportId GenerateLayerIntegrityReport(string reportName, ImageIdentifier layerId, int volumeId, string userName, int protocolVersion);
		ReportId GenerateSystemReportFromTemplate(string reportName, string user, System.Guid templateGuid);

		/// <summary>
		/// Returns the report for a given ReportId as raw bytes in the ReportFormat the caller
		/// chooses.
		/// </summary>
		byte[] GetReportContent(ReportId reportId, ReportFormat reportFormat);
		ReportData GetReportData(ReportId reportId);
		/// <summary>
		/// Takes a list of ids, so several reports can be removed in one call.
		/// </summary>
		void DeleteReports(IList<ReportId> reportsId);
	}
}
