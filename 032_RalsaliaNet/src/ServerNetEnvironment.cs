/*
 * Server-side net settings: decides which incoming files get a diff file, and exposes the server's
 * hash cache, negative table size and memory counter. The diff settings are read from
 * configuration at construction and again on each configuration refresh. InitDedupIndex must be
 * called before ChunkHashEnumeratorCache returns anything but null.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Net.DataTransfer.TransferStreams;

namespace Ralsalia.Net {
    public class ServerNetEnvironment : DefaultNetEnvironment {
        private ServerHashEnumerator serverHashEnumerator;
        // Settings of diff-files
        private string[] diffFileIncludeList;
        private string[] diffFileExcludeList;
        private long? diffFileMinSize;
        private readonly MemoryCounter memCounter;


        public ServerNetEnvironment() {
            memCounter = new MemoryCounter();
            LoadConfigFromEnvironment();
        }

        public override void OnConfigurationRefresh(object sender, EventArgs e) {
            LoadConfigFromEnvironment();
        }

        private void LoadConfigFromEnvironment() {
            if (ConfigEnvironment.GetConfigBool("diffFileEnabled", true)) {
                // Lists are semicolon-separated suffixes; for example, '.iso;;.bak' yields two
                // entries, because empty ones are dropped.
                diffFileIncludeList = ConfigEnvironment.GetConfigString("diffFileIncludeList", string.Empty).Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
                diffFileExcludeList = ConfigEnvironment.GetConfigString("diffFileExcludeList", string.Empty).Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
                // The setting is in KiB: the default 10*1024 becomes 10,485,760 bytes.
                diffFileMinSize = ConfigEnvironment.GetConfigNumericLong("minDiffFileSize", 10*1024)*1024;
            } else {
                // With diffs turned off, the size test rejects every file smaller than
                // long.MaxValue, so the lists are not consulted.
                diffFileMinSize = long.MaxValue;
            }
        }

        public override INegativeTable CreateNegativeTable() {
            return new NegativeTable(26); //67,108,864
        }

        public override IChunkHashEnumeratorCache ChunkHashEnumeratorCache {
            get { return serverHashEnumerator; }
        }

        public void InitDedupIndex(IVolumeMounter dedupIndexMounter) {
            // Until this runs, serverHashEnumerator is null.
            serverHashEnumerator = new ServerHashEnumerator(dedupIndexMounter, this);
        }

        /// <summary>
        /// Checks run in order: size, include list, exclude list, then history. With default
        /// settings an 8 MB file is rejected by size, and a 20 MB file on both lists is accepted
        /// because the include list is checked first.
        /// </summary>
        public override bool ShouldCreateDiffFile(TransferStreamInfo info, bool hasPreviousVersion) {
            //Test for size limit
            if (info.Size < diffFileMinSize) return false;

            //Test for include list
            if (IsInDiffWhiteList(info.Name)) return true;

            //Test with exclude list
            if (IsInDiffBlackList(info.Name)) return false;

            //By default, return TRUE only if file has been uploaded before, so it already exists on the repository server
            return hasPreviousVersion;
        }

        private bool IsInDiffWhiteList(string name) {
            return IsInExtensionList(name, diffFileIncludeList);
        }

        private bool IsInDiffBlackList(string name) {
            return IsInExtensionList(name, diffFileExcludeList);
        }
        /// <summary>
        /// Empty entries are dropped when a setting is split, so an empty list matches no file.
        /// </summary>
        private static bool IsInExtensionList(string name, IEnumerable<string> list) {
            foreach (string ext in list) {
                // Matching is by the end of the name and ignores case, so '.iso' matches
                // 'Disk.ISO'.
                if (StringUtils.EndsWithIgnoreCase(name, ext)) {
                    return true;
                }
            }
            return false;
        }

        public override bool UseHashCache {
            get { return true; }
        }

        public override IMemoryCounter MemoryCounter {
            get { return memCounter; }
        }
    }
}
