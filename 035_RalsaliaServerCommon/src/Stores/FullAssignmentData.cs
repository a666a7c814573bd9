using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Stores
{
    /// <summary>
    /// A change of images for a set of CVDs: the base image they get and the app layers added to
    /// and removed from them.
    /// </summary>
    public class FullAssignmentData
    {
        /// <summary>
        /// A CVD, the device it is on and the domain the device joins (null to keep its own).
        /// </summary>
        public class CvdAssignmentInfo
        {
            public CvdAssignmentInfo(Pvd cvd, Container device, DomainInfo domainInfo)
            {
                Cvd = cvd;
                Device = device;
                DomainInfo = domainInfo;
            }

            public Pvd Cvd { get; private set; }

            public Container Device { get; private set; }

            public DomainInfo DomainInfo { get; private set; }
        }

        public IList<CvdAssignmentInfo> Cvds { get; set; }

        public BaseImage BaseImage { get; set; }

        public IList<BaseImage> AddedLayers { get; set; }

        public IList<BaseImage> RemovedLayers { get; set; }
    }
}
