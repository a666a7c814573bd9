/*
 * Holds counters for one integrity run as public long fields that start at zero. runSucceeded
 * stays false unless a caller sets it; the type does no counting itself.
 */
using System;

namespace Ralsalia.Common
{
    /// <summary>
    /// Marked [Serializable], so its public fields are carried along as they are when an instance
    /// is serialized.
    /// </summary>
    [Serializable]
    public class SisIntegrityReport
    {
        public long totalSisCount = 0;
        public long totalSisGen2Count = 0;
        public long invalidHeaderCount = 0;
        public long invalidDataCount = 0;
        public long potentialDataLossCount = 0;
        public long actualDataLossCount = 0;
        public long potentialLeakCount = 0;
        public long potentialLeakSize = 0;
        public long actualLeakCount = 0;
        public long actualLeakSize = 0;
        public long lostAndFoundCount = 0;
        public long lostAndFoundTotalAge = 0;
        public long lostAndFoundTotalSize = 0;
        public long totalMetaSisCount = 0;
        public long actualMetaLossCount = 0;
        public long invalidMetaHeaderCount = 0;
        public long invalidMetaDataCount = 0;
        public long lostAndFoundMetaCount = 0;
        public bool runSucceeded = false;
    };

}
