/*
 * Plain holder for consistency-check counts and a success flag that starts false.
 */
namespace Ralsalia.Server.Tools.Sis
{
    public class SisGen2ConsistencyReport
    {
        public int sisGen2CacheFile;
        public long totalSisGen2Count;
        public long totalSisGen2ReferencedCount;
        public bool runSucceeded = false;
    }
}
