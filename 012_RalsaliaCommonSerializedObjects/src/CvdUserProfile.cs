/*
 * Holds one user's profile on a PVD: the SIDs and names of the local and activating users, a
 * profile-info string, the PVD's numeric id and an optional Pvd object. Every property is virtual,
 * so a subclass can override each accessor. Equality and hashing cover pvdId and the five strings
 * but not Id or Pvd, so a profile built with the value constructor before it has a record id
 * equals a stored one with the same values.
 */
namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Containes the information of a specific user's profile at a PVD.
    /// </summary>
    public class CvdUserProfile
    {
        /// <summary>
        /// Database record id; Equals and GetHashCode leave it out.
        /// </summary>
        private int id;
        private long pvdId;
        private string localSid;
        private string activationSid;
        private string activationUserName;
        private string localUserName;
        private string profileInfo;
        /// <summary>
        /// Not set by either constructor, so it stays null until assigned through the property.
        /// </summary>
        private Pvd pvd;

        ///<remarks/>
        public CvdUserProfile()
        {
            //Required for NH mapping
        }

        ///<remarks/>
        public CvdUserProfile(PvdId cvdId, string localSid, string localUserName, string activationSid, string activationUserName,
            string profileInfo)
        {
            // Only the numeric id is taken from the PvdId, and a null cvdId throws
            // NullReferenceException here.
            pvdId = cvdId.Id;
            this.localSid = localSid;
            this.activationSid = activationSid;
            this.activationUserName = activationUserName;
            this.localUserName = localUserName;
            this.profileInfo = profileInfo;
        }

        /// <summary>
        /// record's id in database
        /// </summary>
        public virtual int Id
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// CVD's id
        /// </summary>
        public virtual long PvdId
        {
            get { return pvdId; }
            set { pvdId = value; }
        }

        /// <summary>
        /// CVD object.
        /// </summary>
        public virtual Pvd Pvd
        {
            get { return pvd; }
            set { pvd = value; }
        }

        /// <summary>
        /// user sid
        /// </summary>
        public virtual string LocalSid
        {
            get { return localSid; }
            set { localSid = value; }
        }

        /// <summary>
        ///Gets or sets the actual user creator sid
        /// </summary>
        public virtual string ActivationSid
        {
            get { return activationSid; }
            set { activationSid = value; }
        }

        /// <summary>
        /// Gets or sets the actual user creator user name
        /// </summary>
        public virtual string ActivationUserName
        {
            get { return activationUserName; }
            set { activationUserName = value; }
        }

        /// <summary>
        ///Gets or sets the local user name
        /// </summary>
        public virtual string LocalUserName
        {
            get { return localUserName; }
            set { localUserName = value; }
        }

        /// <summary>
        ///Gets or sets profile Info
        /// </summary>
        public virtual string ProfileInfo
        {
            get { return profileInfo; }
            set { profileInfo = value; }
        }

        ///<remarks/>
        private bool Equals(CvdUserProfile other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Compares the long first, then each string ordinally with null equal only to null;
            // all six must match.
            return other.pvdId == pvdId && Equals(other.localSid, localSid) &&
                   Equals(other.activationSid, activationSid) && Equals(other.activationUserName, activationUserName) &&
                   Equals(other.localUserName, localUserName) && Equals(other.profileInfo, profileInfo);
        }

        ///<remarks/>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check means a subclass instance never equals a CvdUserProfile, even
            // with identical fields.
            if (obj.GetType() != typeof (CvdUserProfile)) return false;
            return Equals((CvdUserProfile) obj);
        }

        ///<remarks/>
        public override int GetHashCode()
        {
            // For pvdId 5 with all strings null, the result is 5 multiplied by 397 five times;
            // this overflows int, and in the default unchecked context it wraps to a stable value
            // instead of throwing.
            int result = pvdId.GetHashCode();
            result = (result*397) ^ (localSid != null ? localSid.GetHashCode() : 0);
            result = (result*397) ^ (activationSid != null ? activationSid.GetHashCode() : 0);
            result = (result*397) ^ (activationUserName != null ? activationUserName.GetHashCode() : 0);
            result = (result*397) ^ (localUserName != null ? localUserName.GetHashCode() : 0);
            result = (result*397) ^ (profileInfo != null ? profileInfo.GetHashCode() : 0);
            return result;
        }

        public override string ToString()
        {
            // Prints Id as well, although equality ignores it, so two equal profiles can print
            // differently.
            return
                string.Format(
                    "[Id: {0}, CvdId: {1}, LocalSid: {2}, LocalUser: {3}, ActivationSid: {4}, ActivationUser: {5}, Profile-info: {6}]",
                    id,
                    pvdId,
                    localSid,
                    localUserName,
                    activationSid,
                    activationUserName,
                    profileInfo);
        }
    }
}
