/*
 * Supplies two rankings for savings reports: SizeSaverVisitor orders entries by bytes saved,
 * (InstanceCount-1)*FileSize, largest first, and HottestEntriesVisitor orders them by
 * InstanceCount, largest first. For example, 3 copies of 100 bytes save 200 bytes and rank above 2
 * copies of 500 bytes only in the hottest list.
 */
using System.IO;
using Ralsalia.Server.Tools.Reports.Sis;

namespace Ralsalia.Server.Tools.Reports.SisVisitors
{
    class SizeSaverVisitor : SavingsVisitor
    {
        public SizeSaverVisitor(int maxElements, TextWriter writer)
            : base(maxElements, writer,
            (left, right) => ((right.InstanceCount - 1) * right.FileSize).CompareTo(((left.InstanceCount - 1) * left.FileSize))
            )
        {

        }
    }

    class HottestEntriesVisitor : SavingsVisitor
    {
        public HottestEntriesVisitor(int maxElements, TextWriter writer)
            : base(maxElements, writer,
            (left, right) => left.InstanceCount < right.InstanceCount ? 1 : left.InstanceCount > right.InstanceCount ? -1 : 0
            )
        {

        }
    }
}
