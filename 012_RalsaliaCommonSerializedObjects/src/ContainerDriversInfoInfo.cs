/*
 * Holds a list of profile-and-folder string pairs together with a last-updated time. ProfileFolder
 * compares by value on both strings, with null equal to null, so pairs can be matched or
 * de-duplicated. ContainerDriverInfo starts with an empty list, so callers can add to it without a
 * null check.
 */
using System;
using System.Collections.Generic;

namespace Ralsalia.Common.SerializedObjects
{
    [Serializable]
    public class ProfileFolder
    {
        public ProfileFolder()
        {
        }

        public ProfileFolder(string profile, string folder)
        {
            Profile = profile;
            Folder = folder;
        }

        public string Profile { get; set; }

        public string Folder { get; set; }

        public override string ToString()
        {
            return
                string.Format("[Profile: {0}, Folder: {1}]",
                    Profile,
                    Folder);
        }

        public bool Equals(ProfileFolder other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals(other.Profile, Profile) && Equals(other.Folder, Folder);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requiring the exact type keeps a subclass from ever comparing equal to a
            // ProfileFolder.
            if (obj.GetType() != typeof (ProfileFolder)) return false;
            return Equals((ProfileFolder) obj);
        }

        public override int GetHashCode()
        {
            // Multiplying the Profile hash by 397 before the XOR means swapped pairs such as (a,
            // b) and (b, a) usually hash differently; a null string contributes 0.
            return ((Profile != null ? Profile.GetHashCode() : 0)*397) ^ (Folder != null ? Folder.GetHashCode() : 0);
        }
    }

    [Serializable]
    public class ContainerDriverInfo
    {
        public ContainerDriverInfo()
        {
            ProfilesFolders = new List<ProfileFolder>();
        }

        public List<ProfileFolder> ProfilesFolders { get; set; }

        public DateTime LastUpdated { get; set; }
    }
}
