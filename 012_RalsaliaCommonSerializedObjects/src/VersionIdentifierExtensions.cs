/*
 * Renders an IDVersionIdentifier as its ID, one space, then its Version.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
    public static class VersionIdentifierExtensions
    {
        public static string Format(this IDVersionIdentifier biId)
        {
            return string.Format("{0} {1}", biId.ID, biId.Version);
        }
    }
}
