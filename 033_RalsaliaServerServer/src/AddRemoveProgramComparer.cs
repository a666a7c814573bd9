/*
 * Treats two add/remove program entries as equal when their display name and display version both
 * match, ignoring every other field, so hash sets can deduplicate program lists.
 */
namespace Ralsalia.Server.Server
{
    using System;
    using System.Collections.Generic;

    using Ralsalia.Common.SerializedObjects;

    public class AddRemoveProgramComparer : IEqualityComparer<AddRemoveProgram>
    {
        public bool Equals(AddRemoveProgram x, AddRemoveProgram y)
        {
            // Two nulls count as equal, and a single null never equals a program.
            if (x == null && y == null)
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            return string.Equals(x.DisplayName, y.DisplayName) && string.Equals(x.DisplayVersion, y.DisplayVersion);
        }

        public int GetHashCode(AddRemoveProgram obj)
        {
            unchecked
            {
                // The name hash is scaled by 397 before the XOR, so swapping the name and version
                // values changes the result; unchecked lets the multiply wrap instead of throwing.
                return ((obj.DisplayName != null ? obj.DisplayName.GetHashCode() : 0) * 397) ^ (obj.DisplayVersion != null ? obj.DisplayVersion.GetHashCode() : 0);
            }
        }
    }
}
