using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Reports;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// A module-level dry run of a layer update over the given CVDs.
    /// </summary>
    public class RunModuleListDryRunParams : IRunReportParams
    {
        public RunModuleListDryRunParams(string name, string user, string creationDate, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, IList<PvdId> cvdIds)
        {
            Name = name;
            User = user;
            CreationDate = creationDate;
            BiIdentifier = biIdentifier;
            AddedLayerIdentifiers = addedLayerIdentifiers;
            RemovedLayerIdentifiers = removedLayerIdentifiers;
            CvdIds = cvdIds;
        }

        public string Name { get; private set; }

        public string User { get; private set; }

        public string CreationDate { get; private set; }

        public ImageIdentifier BiIdentifier { get; private set; }

        public IList<ImageIdentifier> AddedLayerIdentifiers { get; private set; }

        public IList<ImageIdentifier> RemovedLayerIdentifiers { get; private set; }

        public IList<PvdId> CvdIds { get; private set; }

        public ReportType ReportType
        {
            get { return ReportType.BIUpdateDryRunModuleLevel; }
        }
    }
}
