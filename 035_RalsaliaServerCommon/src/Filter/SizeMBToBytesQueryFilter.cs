/*
 * Converts megabyte inputs to bytes for the margin-based size matching, at 1024 × 1024 bytes per
 * megabyte.
 */
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Filter
{
    public abstract class SizeMBToBytesQueryFilter : SizeToBytesQueryFilter
    {
        protected SizeMBToBytesQueryFilter(string columnName, ElementProperties elementProperty) : base(columnName, elementProperty)
        {}

        protected override long GetSize()
        {
            return 1048576;
        }
    }
}
