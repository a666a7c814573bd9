/*
 * Holds the inputs of one validation request: the container, Cvd and base image concerned, the app
 * layers being added and removed, domain and archive details, and custom validation flags.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    public class ValidationRequestInfo
    {
        public ContainerId ContainerId { get; set; }

        public PvdId CvdId { get; set; }

        public ImageIdentifier BaseImageIdentifier { get; set; }

        public IList<ImageIdentifier> AddedAppLayersIdentifiers { get; set; }

        public IList<ImageIdentifier> RemovedAppLayersIdentifiers { get; set; }

        public DomainInfo DomainInfo { get; set; }

        public ExtendedArchiveInfo ArchiveInfo { get; set; }

        public CustomValidationFlags CustomValidationFlags { get; set; }
    }
}
