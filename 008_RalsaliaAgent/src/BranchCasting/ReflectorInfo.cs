/*
 * Holds a reflector's addresses in order with the main address first, and identifies the reflector
 * by that first address alone: Equals, GetHashCode and ToString all use FirstAddress.
 */
using System.Collections.Generic;

namespace Ralsalia.Agent.BranchCasting
{
    public class ReflectorInfo
    {
        public LinkedList<string> Addresses { get; private set; }

        /// <summary>
        /// Throws NullReferenceException on an empty list, since First is then null; the params
        /// constructor called with no addresses produces such a list.
        /// </summary>
        public string FirstAddress { get { return Addresses.First.Value; } }

        public ReflectorInfo(IEnumerable<string> allAddresses, string mainAddress)
        {
            this.Addresses = new LinkedList<string>(allAddresses);
            // Example: addresses a, b, c with main b give b, a, c; a main address not in the list
            // is simply prepended. Remove drops only the first occurrence.
            this.Addresses.Remove(mainAddress);
            this.Addresses.AddFirst(mainAddress);
        }

        public ReflectorInfo(params string[] addresses)
        {
            this.Addresses = new LinkedList<string>(addresses);
        }

        public ReflectorInfo(ReflectorInfo refInfo)
        {
            this.Addresses = new LinkedList<string>(refInfo.Addresses);
        }

        #region Equality members

        public bool Equals(ReflectorInfo other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return Equals(other.FirstAddress, FirstAddress);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // An exact type check, so an instance of a derived type never equals a ReflectorInfo.
            if (obj.GetType() != typeof(ReflectorInfo))
            {
                return false;
            }
            return Equals((ReflectorInfo)obj);
        }

        public override int GetHashCode()
        {
            // Two instances with the same first address but different other addresses are equal
            // and hash alike.
            return FirstAddress == null ? 0 : FirstAddress.GetHashCode();
        }

        public override string ToString()
        {
            return $"{FirstAddress}";
        }

        #endregion
    }
}
