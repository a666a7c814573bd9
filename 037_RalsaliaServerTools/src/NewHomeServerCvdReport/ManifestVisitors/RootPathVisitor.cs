/*
 * Aggregates files under several keys each, built by ReportUtils from the file and a fixed path
 * depth, with one Entry per key. Visit builds a fresh currentEntries list for every file, creating
 * missing Entry objects in storedEntries, then lets the base class lower the unique totals of the
 * entries returned by GetPreviousAffectedEntries and add the file to every current entry.
 */
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common.Manifest;
using Ralsalia.Server.Tools.NewHomeServerCvdReport.Sis;
using Ralsalia.Server.Tools.Reports;

namespace Ralsalia.Server.Tools.NewHomeServerCvdReport.ManifestVisitors
{
    public class RootPathVisitor : NToMWriteBackManifestVisitor<string, Entry>, IReportResults
    {
        /// <summary>
        /// Passed unchanged to both ReportUtils key builders; it is fixed for the visitor's
        /// lifetime.
        /// </summary>
        private readonly int pathDepth;

        public RootPathVisitor(ISis globalSis, int pathDepth)
            : base(globalSis)
        {
            this.pathDepth = pathDepth;
        }

        /// <summary>
        /// Acts only when globalSis records exactly one instance of the file's signature. The keys
        /// for that earlier path come from BuildDFSRootPath, not from BuildRootPath as in Visit,
        /// and every one of them must already be in storedEntries or the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        protected override IEnumerable<Entry> GetPreviousAffectedEntries(FileEntry entry)
        {
            ISisEntry sisEntry = globalSis.GetEntryBySignature(entry.DataSignature);

            if ((sisEntry == null) || (sisEntry.InstanceCount != 1))
                return null;

            IList<string> paths = new List<string>(sisEntry.PathList());
            IList<Entry> previousAffectedEntries = new List<Entry>();
            foreach (string path in ReportUtils.BuildDFSRootPath(paths[0], pathDepth))
            {
                previousAffectedEntries.Add(storedEntries[path]);
            }

            return previousAffectedEntries;
        }

        public override void Visit(FileEntry node)
        {
            IList<string> paths = ReportUtils.BuildRootPath(node, pathDepth);
            // A new list for each file, so entries from the previous file are never added to
            // again.
            currentEntries = new List<Entry>();
            foreach (string path in paths)
            {
                // A null key ends the scan, so later keys in the list are skipped.
                if (path == null)
                    break;
                if (!storedEntries.ContainsKey(path))
                {
                    Entry newEntry = new Entry(globalSis);
                    currentEntries.Add(newEntry);
                    storedEntries.Add(path, newEntry);
                }
                else
                {
                    currentEntries.Add(storedEntries[path]);
                }
            }
            base.Visit(node);
        }


        public override void EndManifest()
        {
        }

        public override void Done()
        {
        }

        public void Save(TextWriter writer)
        {
        }
    }
}
