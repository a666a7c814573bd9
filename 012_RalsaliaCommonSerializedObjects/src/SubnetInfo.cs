/*
 * Holds one subnet record for a container: an optional IPv4 mask, a site name, an accept flag and
 * an integer priority, each exposed through virtual get/set properties. Equality and hashing use
 * containerId, subnetMaskV4, site, accepts and priority, but not Id or the Container object, so
 * records with different ids can compare equal. The == and != operators go through the same
 * comparison.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
    public class SubnetInfo
    {
        private long id;
        private long containerId;
        private Container container;
        private long? subnetMaskV4;
        private string site;
        private bool accepts;
        private int priority;

        public SubnetInfo()
        {
        }

        /// <summary>
        /// Sets only the container key, so Id stays 0 and Container stays null until assigned.
        /// </summary>
        public SubnetInfo(long containerId, long? subnetMaskV4, string site, bool accepts, int priority)
        {
            this.containerId = containerId;
            this.subnetMaskV4 = subnetMaskV4;
            this.site = site;
            this.accepts = accepts;
            this.priority = priority;
        }

        public virtual long Id
        {
            get { return id; }
            set { id = value; }
        }

        public virtual long? SubnetMaskV4
        {
            get { return subnetMaskV4; }
            set { subnetMaskV4 = value; }
        }

        public virtual long ContainerId
        {
            get { return containerId; }
            set { containerId = value; }
        }

        public virtual Container Container
        {
            get { return container; }
            set { container = value; }
        }

        public virtual string Site
        {
            get { return site; }
            set { site = value; }
        }

        public virtual bool Accepts
        {
            get { return accepts; }
            set { accepts = value; }
        }

        /// <summary>
        /// Where a subnet record came from, as stored in Priority: the device's own subnet, its
        /// site, or a subnet the administrator defined.
        /// </summary>
        public enum SubnetPriority
        {
            SUBNET = 0,
            SITE = 1,
            USER_DEFINED = 2
        }

        /// <summary>
        /// Any int is stored here; nothing checks it against the SubnetPriority values.
        /// </summary>
        public virtual int Priority
        {
            get { return priority; }
            set { priority = value; }
        }

        private bool Equals(SubnetInfo other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Two null masks match through Nullable.Equals, and two null sites match through
            // static object.Equals.
            return other.containerId == containerId && other.subnetMaskV4.Equals(subnetMaskV4) && Equals(other.site, site)
                    && other.accepts.Equals(accepts) && other.priority == priority;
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
            // The exact type test makes an instance of a subclass unequal to a SubnetInfo, even
            // when all compared fields match.
            if (obj.GetType() != typeof(SubnetInfo))
            {
                return false;
            }
            return Equals((SubnetInfo)obj);
        }

        public override int GetHashCode()
        {
            var hashCode = containerId.GetHashCode();
            // Null mask and null site each add 0, which keeps equal objects hashing alike. The
            // multiply by 397 wraps silently in the default unchecked context.
            hashCode = (hashCode * 397) ^ (subnetMaskV4.HasValue ? subnetMaskV4.Value.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (site != null ? site.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (accepts.GetHashCode());
            hashCode = (hashCode * 397) ^ (priority);
            return hashCode;
        }

        public static bool operator ==(SubnetInfo left, SubnetInfo right)
        {
            // This resolves to static object.Equals, which returns true for two nulls and false
            // for one null before calling the override.
            return Equals(left, right);
        }

        public static bool operator !=(SubnetInfo left, SubnetInfo right)
        {
            return !Equals(left, right);
        }

        public override string ToString()
        {
            // The {1:X} item prints the mask in hexadecimal, and a null mask prints as empty text.
            return
                string.Format("[Device: {0}, SubnetMaskV4: {1:X}, Site: {2}, Accepts: {3}, Priority: {4}",
                              containerId, subnetMaskV4, site, accepts, priority);
        }
    }
}
