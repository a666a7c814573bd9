/*
 * Fans each SIS entry out, in their original order, to a fixed list of visitors copied from the
 * constructor argument. DumpAll then asks each visitor to write its report, which for savings
 * visitors also closes their writers.
 */
using System.Collections.Generic;

namespace Ralsalia.Server.Tools.Reports.SisVisitors
{
    class SisMultiVisitor
    {
        private readonly List<SisVisitorBase> visitorList = new List<SisVisitorBase>();

        public SisMultiVisitor(IEnumerable<SisVisitorBase> visitors)
        {
            foreach (var visitor in visitors)
            {
                visitorList.Add(visitor);
            }
        }
        public void Visit(Sis.SisEntry t)
        {
            foreach (var visitor in visitorList)
            {
                visitor.Visit(t);
            }
        }

        public void DumpAll()
        {
            foreach (var visitor in visitorList)
            {
                visitor.Dump();
            }
        }
    }
}
