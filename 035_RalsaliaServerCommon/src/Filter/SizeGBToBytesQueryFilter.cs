/*
 * Converts gigabyte inputs to bytes for the margin-based size matching, at 1024 × 1024 × 1024
 * bytes per gigabyte.
 */
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Filter
{
    public abstract class SizeGBToBytesQueryFilter : SizeToBytesQueryFilter
    {
        protected SizeGBToBytesQueryFilter(string columnName, ElementProperties elementProperty) : base(columnName, elementProperty)
        {}

        protected override long GetSize()
        {
            return 1073741824;
        }
    }
}
