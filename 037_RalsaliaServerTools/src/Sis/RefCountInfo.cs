/*
 * Two small holders: RefCountInfo pairs an expected and an actual reference count with a data size
 * and a validity flag, and MetaRefInfo carries a validity flag only.
 */
namespace Ralsalia.Server.Tools.Sis
{
    internal class RefCountInfo
    {
        /// <summary>
        /// ActualCount and IsValid stay writable after construction, while ExpectedCount and
        /// DataSize are fixed.
        /// </summary>
        public int ActualCount;
        public readonly int ExpectedCount;
        public bool IsValid;
        public readonly long DataSize;

        public RefCountInfo(int expectedCount, int actualCount, long size, bool isValid)
        {
            ExpectedCount = expectedCount;
            ActualCount = actualCount;
            DataSize = size;
            IsValid = isValid;
        }
    }

    internal class MetaRefInfo
    {
        public bool IsValid;

        public MetaRefInfo(bool isValid)
        {
            IsValid = isValid;
        }
    }
}
