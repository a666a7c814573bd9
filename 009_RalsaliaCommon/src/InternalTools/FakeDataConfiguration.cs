/*
 * Holds twelve settable integer counts, each given a fixed default in the constructor. The class
 * is marked serializable so a whole configuration can travel as one object. ToString prints every
 * count by name.
 */
using System;

namespace Ralsalia.Common.InternalTools
{
    [Serializable]
    public class FakeDataConfiguration
    {
        /// <summary>
        /// Defaults range from 10 (CollectionsCount, ProfilesCount) to 10000 (the event,
        /// transaction and NetTrafficStat counts). Nothing bounds values set later, so zero or
        /// negative counts are accepted.
        /// </summary>
        public FakeDataConfiguration()
        {
            PvdsAndContainersCount = 5000;
            BaseImagesCount = 20;
            PoliciesCount = 20;

            SystemEventsCount = 10000;
            AuditEventsCount = 10000;
            TransactionsCount = 10000;

            AssignmentsCount = 1000;
            CollectionsCount = 10;
            NetTrafficStatCount = 10000;
            DriversCount = 1000;
            FoldersCount = 100;
            ProfilesCount = 10;
        }

        #region Overrides of Object

        public override string ToString()
        {
            // Names appear in a different order here than in the constructor, so adding a count
            // means updating the format indexes and the argument list together.
            return string.Format("PvdsAndContainersCount: {0}, PoliciesCount: {1}, BaseImagesCount: {2}, SystemEventsCount: {3}, AuditEventsCount: {4}, TransactionsCount: {5}, CollectionsCount: {6}, NetTrafficStatCount: {7}, AssignmentsCount: {8}, FoldersCount: {9}, DriversCount: {10}, ProfilesCount: {11}",
                PvdsAndContainersCount, PoliciesCount, BaseImagesCount, SystemEventsCount, AuditEventsCount, TransactionsCount, CollectionsCount, NetTrafficStatCount, AssignmentsCount, FoldersCount, DriversCount, ProfilesCount);
        }

        #endregion

        public int PvdsAndContainersCount { get; set; }
        public int PoliciesCount { get; set; }
        public int BaseImagesCount { get; set; }
        public int SystemEventsCount { get; set; }
        public int AuditEventsCount { get; set; }
        public int TransactionsCount { get; set; }
        public int CollectionsCount { get; set; }
        public int NetTrafficStatCount { get; set; }
        public int AssignmentsCount { get; set; }
        public int FoldersCount { get; set; }
        public int DriversCount { get; set; }
        public int ProfilesCount { get; set; }
    }
}
