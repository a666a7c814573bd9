/*
 * Delegate for generating a report from a base image, added and removed layers, CVDs and
 * collections. It returns a ReportId.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon.Presenters
{
    public delegate ReportId GenerateReportAction(
        string reportName,
        ImageIdentifier biIdentifier,
        IList<ImageIdentifier> addedLayerIdentifiers,
        IList<ImageIdentifier> removedLayerIdentifiers,
        IList<PvdId> selectedPvdIds,
        IList<CollectionId> collectionIds);
}
