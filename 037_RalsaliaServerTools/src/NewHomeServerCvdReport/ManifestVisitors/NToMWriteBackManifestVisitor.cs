/*
 * Base for visitors that add each file to several Entry objects at once and may lower the unique
 * totals of several earlier ones. A subclass fills currentEntries before calling Visit and
 * overrides GetPreviousAffectedEntries to name the entries that lose a unique file. StartManifest
 * only records the CVD id; the storedEntries dictionary lives for the whole run and is exposed
 * through Entries.
 */
using System.Collections.Generic;
using Ralsalia.Common.Manifest;
using Ralsalia.Server.Tools.NewHomeServerCvdReport.Sis;

namespace Ralsalia.Server.Tools.NewHomeServerCvdReport.ManifestVisitors
{
    public abstract class NToMWriteBackManifestVisitor<TKey, TValue> : IManifestVisitor where TValue : Entry
    {
        protected readonly IDictionary<TKey, TValue> storedEntries =
            new Dictionary<TKey, TValue>();

        /// <summary>
        /// Set by the subclass for each file; while it is null Visit does nothing.
        /// </summary>
        protected IList<TValue> currentEntries;
        protected long cvdId;
        protected readonly ISis globalSis;

        public IDictionary<TKey, TValue> Entries
        {
            get { return storedEntries; }
        }

        protected NToMWriteBackManifestVisitor(ISis globalSis)
        {
            this.globalSis = globalSis;
        }

        public virtual void StartManifest(long cvdId)
        {
            this.cvdId = cvdId;
        }

        public abstract void EndManifest();

        /// <summary>
        /// The default returns an empty list, so no earlier entry is decreased; an override may
        /// also return null for the same effect.
        /// </summary>
        protected virtual IEnumerable<TValue> GetPreviousAffectedEntries(FileEntry entry)
        {
            return new List<TValue>();
        }

        /// <summary>
        /// Decrements run before the adds, so an entry that is both affected and current first
        /// loses one unique file and then counts the new one.
        /// </summary>
        public virtual void Visit(FileEntry node)
        {
            if (currentEntries == null)
                return;
            IEnumerable<TValue> previousAffectedEntries = GetPreviousAffectedEntries(node);
            if (previousAffectedEntries != null)
            {
                foreach (TValue previousAffectedEntry in previousAffectedEntries)
                {
                    previousAffectedEntry.DecreaseUniqueCount(node);
                }
            }

            if (currentEntries != null)
            {
                foreach (TValue currentEntry in currentEntries)
                {
                    currentEntry.Add(node);
                }
            }
        }

        public abstract void Done();
    }
}
