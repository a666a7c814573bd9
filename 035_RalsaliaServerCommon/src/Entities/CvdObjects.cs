using System.Collections.Generic;
using System.Linq;
using Ralsalia.Server.Common.UserProfiles;

namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// What a CVD upload records about the machine next to its files (cvd.info), so restoring an
    /// older version can put the machine's properties, drivers and users back in the database.
    /// </summary>
    public class CvdObjects
    {
        public CvdObjects()
        {
        }

        public CvdObjects(Pvd cvd, string driversInfo, IList<ExtendedUserProfileInfo> extendedProfileInfos)
        {
            Name = cvd.Name;
            OSVersion = cvd.OSVersion;
            OSLicenseType = cvd.OSLicenseType;
            Laptop = cvd.Laptop;
            MachineVendorName = cvd.MachineVendorName;
            DriversInfo = driversInfo;
            ExtendedProfileInfos = extendedProfileInfos == null ? null : extendedProfileInfos.ToList();
        }

        public string Name { get; set; }

        public int OSVersion { get; set; }

        public string OSLicenseType { get; set; }

        public bool? Laptop { get; set; }

        public string MachineVendorName { get; set; }

        public string DriversInfo { get; set; }

        public List<ExtendedUserProfileInfo> ExtendedProfileInfos { get; set; }

        /// <summary>
        /// The CVD's machine properties as recorded.
        /// </summary>
        public Pvd ToCvd()
        {
            return new Pvd
            {
                Name = Name,
                OSVersion = OSVersion,
                OSLicenseType = OSLicenseType,
                Laptop = Laptop,
                MachineVendorName = MachineVendorName
            };
        }
    }
}
