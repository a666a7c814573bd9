/*
 * A serializable pair of user name and group list with value equality: two instances match when
 * both strings are equal.
 */
namespace Ralsalia.Desktop.Notification
{
    using System;

    [Serializable]
    public struct UserData
    {
        public string userName;
        public string userGroups;

        public UserData(string name, string groups)
        {
            this.userName = name;
            this.userGroups = groups;
        }

        public override string ToString()
        {
            return string.Format("Username: {0} Groups: {1}", this.userName, this.userGroups);
        }

        public bool Equals(UserData other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return other.userName == this.userName && other.userGroups == this.userGroups;
        }

        public override bool Equals(object other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            // Any object that is not exactly a UserData returns false before the cast.
            if (other.GetType() != typeof(UserData))
            {
                return false;
            }
            return this.Equals((UserData)other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes the hashes of both strings with fixed multipliers. The unchecked block
                // lets the products wrap instead of throwing on overflow.
                return (this.userName.GetHashCode() * 31) + (this.userGroups.GetHashCode() * 414);
            }
        }

        /// <summary>
        /// Empty holds two empty strings, not nulls.
        /// </summary>
        public static readonly UserData Empty = new UserData("", "");
    };
}
