using System.IO;
using Ralsalia.Server.Tools.Reports.Sis;

namespace Ralsalia.Server.Tools.Reports.SisVisitors
{
    /// <summary>
    /// Subclasses receive every entry through Visit before Dump writes the collected summary, so
    /// Dump should only be called after the walk finishes.
    /// </summary>
    internal abstract class SisVisitorBase
    {
        /// <summary>
        /// Shared by all visitors; the writer is never disposed here.
        /// </summary>
        protected readonly TextWriter writer;

        /// <summary>
        /// Visit an entry.
        /// </summary>
        /// <param name="entry">The entry to visit.</param>
        public abstract void Visit(SisEntry entry);

        /// <summary>
        /// Dumps the entries.
        /// </summary>
        public abstract void Dump();

        /// <summary>
        /// Initializes a new instance of the <see cref="SisVisitorBase"/> class.
        /// </summary>
        /// <param name="writer">The writer.</param>
        protected SisVisitorBase(TextWriter writer)
        {
            this.writer = writer;
        }
    }
}
