/*
 * Groups every visited file under its file extension, keeping one Entry of count and size totals
 * per extension key. Visit picks or creates the Entry for the file's extension, then hands control
 * to the base class, which first asks GetPreviousAffectedEntry which Entry should lose a unique
 * file and then adds the file to the current one. The storedEntries dictionary is filled by Visit
 * and read back by GetPreviousAffectedEntry, so the two depend on each other's keys.
 */
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common.Manifest;
using Ralsalia.Server.Tools.NewHomeServerCvdReport.Sis;
using Ralsalia.Server.Tools.Reports;

namespace Ralsalia.Server.Tools.NewHomeServerCvdReport.ManifestVisitors
{
    public class ExtensionVisitor : WriteBackManifestVisitor<string, Entry>, IReportResults
    {
        public ExtensionVisitor(ISis globalSis)
            : base(globalSis)
        {
        }

        public override void EndManifest()
        {
        }

        /// <summary>
        /// Uses globalSis only when exactly one instance is recorded for the file's data signature;
        /// a null entry or any other count means no earlier Entry changes. The single recorded path
        /// is mapped to its extension and that extension's Entry is returned so the base class
        /// lowers its unique totals. That extension must already be a key in storedEntries, or the
        /// indexer throws KeyNotFoundException.
        /// </summary>
        protected override Entry GetPreviousAffectedEntry(FileEntry entry)
        {
            ISisEntry sisEntry = globalSis.GetEntryBySignature(entry.DataSignature);

            if ((sisEntry == null) || (sisEntry.InstanceCount != 1))
                return null;

            IList<string> paths = new List<string>(sisEntry.PathList());
            return storedEntries[ReportUtils.GetExtension(paths[0])];
        }

        public override void Done()
        {
        }

        /// <summary>
        /// The current entry has to be set before base.Visit, because the base class does nothing
        /// while currentEntry is null.
        /// </summary>
        public override void Visit(FileEntry node)
        {
            string extension = ReportUtils.GetExtension(node.Name);
            if (!storedEntries.ContainsKey(extension))
            {
                currentEntry = new Entry(globalSis);
                storedEntries.Add(extension, currentEntry);
            }
            else
            {
                currentEntry = storedEntries[extension];
            }
            base.Visit(node);
        }

        public void Save(TextWriter writer)
        {
        }
    }
}
