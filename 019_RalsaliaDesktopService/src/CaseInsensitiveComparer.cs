/*
 * Compares strings for equality while ignoring letter case under the invariant culture, so it can
 * serve as a set or dictionary comparer.
 */
using System;
using System.Collections.Generic;

namespace Ralsalia.Desktop.Service
{
    public class CaseInsensitiveComparer : EqualityComparer<string>
    {
        public override bool Equals(string x, string y)
        {
            return x.Equals(y, StringComparison.InvariantCultureIgnoreCase);
        }

        public override int GetHashCode(string obj)
        {
            return base.GetHashCode();
        }
    }
}
