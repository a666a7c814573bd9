/*
 * Bundles a UserInfo, a ManagementCvdInfo and a ContainerId into one serializable record. Each is
 * a plain get/set property, and nothing here requires any of them to be set.
 */
using System;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    [Serializable]
    public class UserCvdQuickSearchInfo
    {
        private UserInfo user;
        private ManagementCvdInfo cvd;
        private ContainerId deviceId;

        public UserInfo User
        {
            get { return user; }
            set { user = value; }
        }

        public ManagementCvdInfo Cvd
        {
            get { return cvd; }
            set { cvd = value; }
        }

        public ContainerId DeviceId
        {
            get { return deviceId; }
            set { deviceId = value; }
        }
    }
}
