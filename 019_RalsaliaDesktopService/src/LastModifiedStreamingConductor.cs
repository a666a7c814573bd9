/*
 * Prioritises streaming files by how close their modify time is to the newest one. The constructor
 * visits the manifest once to find the latest modify time among offline-content files and reads
 * the window in minutes from configuration; GetFilePriority then returns 1 for files modified
 * within that window before the latest time, and 0 otherwise.
 */
using System;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Time;
using static Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
    public class LastModifiedStreamingConductor : IStreamingConductor
    {
        public LastModifiedStreamingConductor(IStreamingManifest manifest)
        {
            Self.VisitManifest(manifest, FindLatestModified);

            var modifyIntervalInMinutes =
                (uint) Self.GetConfiguration().GetConfigInt("streamingLastModifiedIntervalMinutes");
            // Minutes converted to 100-nanosecond file-time units: 30 minutes gives 30 × 10,000 ×
            // 1,000 × 60 = 18,000,000,000.
            modifyIntervalInHandredNanos = modifyIntervalInMinutes * (ulong)TimeSpan.TicksPerMillisecond * 1000 * 60;
        }

        void FindLatestModified(ManifestNode node)
        {
            if (!IsStreamingFile(node)) return;

            ulong nodeModified = TimeUtils.FileTimeToUlong(node.ModifyTime);
            if (nodeModified > latestModified)
            {
                latestModified = nodeModified;
            }
        }

        bool IsStreamingFile(ManifestNode node)
        {
            return node.Type == EntryType.File && node.IsContentOffline();
        }

        public uint GetFilePriority(FileEntry fileEntry)
        {
            // With a latest time L and window W, a file is priority 1 when its time is after L −
            // W; if no streaming file was found, L stays 0 and any file with a nonzero sum gets 1.
            if (TimeUtils.FileTimeToUlong(fileEntry.ModifyTime) + modifyIntervalInHandredNanos > latestModified)
            {
                return 1;   
            }
            return 0;
        }

        private ulong latestModified;
        private ulong modifyIntervalInHandredNanos;
    }
}
