using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace Ralsalia.Common.Manifest
{
    /// <summary>
    /// The users an encrypted (EFS) file or directory is encrypted for. Two infos are equal when
    /// they hold equal users in the same order.
    /// </summary>
    public class EfsInfo : ExtraNodeInfo
    {
        public EfsInfo()
        {
            Users = new List<EfsUserInfo>();
        }

        public override ExtraNodeInfoType Type
        {
            get { return ExtraNodeInfoType.EfsInfo; }
        }

        public List<EfsUserInfo> Users { get; private set; }

        /// <summary>
        /// Set when the users could not be read; a corrupted info is never written.
        /// </summary>
        public bool IsCorrupted { get; set; }

        public override bool Compare(ExtraNodeInfo other)
        {
            return Equals(other);
        }

        public override bool Equals(object obj)
        {
            EfsInfo other = obj as EfsInfo;
            return other != null && IsCorrupted == other.IsCorrupted && Users.SequenceEqual(other.Users);
        }

        public override int GetHashCode()
        {
            return Users.Count;
        }

        /// <summary>
        /// One user: the SID (null when unknown), the thumbprint of the certificate the file key is
        /// encrypted with, and the user's display name.
        /// </summary>
        public class EfsUserInfo
        {
            public EfsUserInfo(SecurityIdentifier sid, byte[] hashBlob, string displayInfo)
            {
                Sid = sid;
                HashBlob = hashBlob;
                DisplayInfo = displayInfo;
            }

            public SecurityIdentifier Sid { get; private set; }

            public byte[] HashBlob { get; private set; }

            public string DisplayInfo { get; private set; }

            public override bool Equals(object obj)
            {
                EfsUserInfo other = obj as EfsUserInfo;
                return other != null && Equals(Sid, other.Sid) && HashBlob.SequenceEqual(other.HashBlob) && DisplayInfo == other.DisplayInfo;
            }

            public override int GetHashCode()
            {
                return DisplayInfo == null ? 0 : DisplayInfo.GetHashCode();
            }
        }
    }
}
