/*
 * Sorts OSVersion values, int codes and runtime OperatingSystem objects into families and bitness,
 * and decides which flows each value may take part in. Support checks list the excluded values in
 * switches, and GetFlowNotSupportedOses turns any such predicate into the list of OSVersion
 * members it rejects. The base-image and centralization lists are computed on first call and kept
 * in static fields, while the migration list is rebuilt on each call. Several checks call others,
 * so editing one list, such as IsWin7OrHigherAnyBitness, also changes SupportsOfflineDomainJoin
 * and IsVistaOrHigherAnyBitness.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common
{
    public class OsVersionUtils
    {
        /// <summary>
        /// Null until GetBadBiSupportOses first runs.
        /// </summary>
        private static IList<OSVersion> badBiSupportOses;
        private static IList<OSVersion> badCentralizationSupportOses;

        /// <summary>
        /// Vista, Windows 8.0, their bitness variants and WinPE cannot be used as a base image;
        /// every other value, Other included, is accepted.
        /// </summary>
        public static bool SupportsBaseImage(OSVersion osVersion)
        {
            switch(osVersion)
            {
                case OSVersion.Vista:
                case OSVersion.Vistax64:
                case OSVersion.Win8_0:
                case OSVersion.Win8_0x64:
                case OSVersion.WinPe:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Walks every OSVersion member in Enum.GetValues order and keeps those the predicate
        /// rejects; with SupportsCentralization this yields just WinPe. A newly added enum member
        /// counts as supported unless a switch lists it.
        /// </summary>
        private static IList<OSVersion> GetFlowNotSupportedOses(Func<OSVersion, bool> osSupportsFlow)
        {
            return Enum.GetValues(typeof(OSVersion))
                .Cast<OSVersion>()
                    .Where(os => osSupportsFlow(os) == false)
                    .ToList();
        }

        public static IList<OSVersion> GetBadBiSupportOses()
        {
            // Built once per process; later calls return the same list instance, so a caller that
            // changes it changes what every later caller sees.
            if (badBiSupportOses == null)
            {
                // With SupportsBaseImage the list holds Vista, Vistax64, Win8_0, Win8_0x64 and
                // WinPe.
                badBiSupportOses = GetFlowNotSupportedOses(SupportsBaseImage);
            }

            return badBiSupportOses;
        }

        public static bool SupportsCentralization(OSVersion osVersion)
        {
            switch (osVersion)
            {
                case OSVersion.WinPe:
                    return false;
            }

            return true;
        }

        public static IList<OSVersion> GetBadCentralizationSupportOses()
        {
            if (badCentralizationSupportOses == null)
            {
                badCentralizationSupportOses = GetFlowNotSupportedOses(SupportsCentralization);
            }

            return badCentralizationSupportOses;
        }

        public static bool SupportsProvisioning(OSVersion osVersion)
        {
            // Accepts every value; target versions are judged separately by CanBeProvisionedTo.
            return true;
        }

        public static bool SupportsMigration(OSVersion osVersion)
        {
            // Values not listed pass, such as XP, XpEmbedded, Vista and plain Win7 of either
            // bitness.
            switch (osVersion)
            {
                case OSVersion.Win8_0:
                case OSVersion.Win8_0x64:
                case OSVersion.Win8_1:
                case OSVersion.Win8_1x64:
                case OSVersion.Other:
                case OSVersion.Win7Embedded:
                case OSVersion.Win7EmbeddedX64:
                case OSVersion.WinPe:
                case OSVersion.Win10:
                case OSVersion.Win10x64:
                    return false;
            }

            return true;
        }

        public static IList<OSVersion> OsNotSupportsMigration()
        {
            // Rebuilt on each call, unlike the two cached lists, so each caller gets its own list.
            return GetFlowNotSupportedOses(SupportsMigration);
        }

        public static bool CanBeMigratedTo(OSVersion osVersion)
        {
            // Accepts the same ten values as IsWin7OrHigherAnyBitness, but as a separate list, so
            // editing one leaves the other unchanged.
            switch (osVersion)
            {
                case OSVersion.Win7:
                case OSVersion.Win7x64:
                case OSVersion.Win8_0:
                case OSVersion.Win8_0x64:
                case OSVersion.Win8_1:
                case OSVersion.Win8_1x64:
                case OSVersion.Win7Embedded:
                case OSVersion.Win7EmbeddedX64:
                case OSVersion.Win10:
                case OSVersion.Win10x64:
                    return true;
            }

            return false;
        }

        public static bool CanBeProvisionedTo(OSVersion osVersion)
        {
            // Provisioning targets are defined as migration targets, so a change to
            // CanBeMigratedTo changes both checks.
            return CanBeMigratedTo(osVersion);
        }

        #region OS Version Checks 

        public static bool IsVistaAnyBitness(OSVersion osVersion)
        {
            return
                osVersion == OSVersion.Vista ||
                osVersion == OSVersion.Vistax64;
        }

        public static bool IsVistaOrHigherAnyBitness(OSVersion osVersion)
        {
            // XP, XpEmbedded, WinPe and Other give false.
            return
                IsVistaAnyBitness(osVersion) ||
                IsWin7OrHigherAnyBitness(osVersion);
        }

        /// <summary>
        /// The Win7Embedded values count as Windows 7 here, and again in IsSameOsFamilyAnyBitness.
        /// </summary>
        public static bool IsWin7AnyBitness(OSVersion osVersion)
        {
            return
                osVersion == OSVersion.Win7 ||
                osVersion == OSVersion.Win7x64 ||
                osVersion == OSVersion.Win7Embedded ||
                osVersion == OSVersion.Win7EmbeddedX64;
        }

        public static bool IsWin7OrHigherAnyBitness(OSVersion osVersion)
        {
            return
                osVersion == OSVersion.Win7Embedded ||
                osVersion == OSVersion.Win7EmbeddedX64 ||
                osVersion == OSVersion.Win7x64 ||
                osVersion == OSVersion.Win7 ||
                osVersion == OSVersion.Win8_0 ||
                osVersion == OSVersion.Win8_0x64 ||
                osVersion == OSVersion.Win8_1 ||
                osVersion == OSVersion.Win8_1x64 ||
                osVersion == OSVersion.Win10 ||
                osVersion == OSVersion.Win10x64;
        }

        public static bool IsWin8OrWin81AnyBitness(OSVersion osVersion)
        {
            return
                osVersion == OSVersion.Win8_0 ||
                osVersion == OSVersion.Win8_0x64 ||
                osVersion == OSVersion.Win8_1 ||
                osVersion == OSVersion.Win8_1x64;
        }

        public static bool IsWin81AnyBitness(OSVersion osVersion)
        {
            return
                osVersion == OSVersion.Win8_1 ||
                osVersion == OSVersion.Win8_1x64;
        }

        public static bool IsWin80AnyBitness(OSVersion osVersion)
        {
            return
                osVersion == OSVersion.Win8_0 ||
                osVersion == OSVersion.Win8_0x64;
        }

        /// <summary>
        /// Built from the 8.x check and IsWin10OrLaterAnyBitness, so a change to either also
        /// changes this result.
        /// </summary>
        public static bool IsWin8OrLaterAnyBitness(OSVersion osVersion)
        {
            return
                IsWin8OrWin81AnyBitness(osVersion) ||
                IsWin10OrLaterAnyBitness(osVersion);
        }

        public static bool IsWin10AnyBitness(OSVersion osVersion)
        {
            return
                osVersion == OSVersion.Win10 ||
                osVersion == OSVersion.Win10x64;
        }

        public static bool IsWin10OrLaterAnyBitness(OSVersion osVersion)
        {
            // Only the two Win10 values count as later, since this just calls IsWin10AnyBitness.
            return IsWin10AnyBitness(osVersion);
        }

        public static bool IsXpAny(OSVersion osVersion)
        {
            // XpEmbedded counts here, while IsXp matches only the plain XP value.
            return 
                IsXp(osVersion) || 
                osVersion == OSVersion.XpEmbedded;
        }

        public static bool IsXp(OSVersion osVersion)
        {
            return osVersion == OSVersion.XP;
        }

        public static bool IsVistaAnyBitness(int osVersion)
        {
            // The int is narrowed to short before the cast, so in the default unchecked context
            // only the low 16 bits count: 65541 is treated as 5. An undefined number matches no
            // case and gives false.
            return IsVistaAnyBitness((OSVersion)(short)osVersion);
        }

        public static bool IsWin7AnyBitness(int osVersion)
        {
            return IsWin7AnyBitness((OSVersion)(short)osVersion);
        }

        public static bool IsWin8OrWin81AnyBitness(int osVersion)
        {
            return IsWin8OrWin81AnyBitness((OSVersion)(short)osVersion);
        }

        public static bool IsWin81AnyBitness(int osVersion)
        {
            return IsWin81AnyBitness((OSVersion)(short)osVersion);
        }

        public static bool IsWin10AnyBitness(int osVersion)
        {
            return IsWin10AnyBitness((OSVersion)(short)osVersion);
        }

        public static bool IsXpAny(int osVersion)
        {
            return IsXpAny((OSVersion)(short)osVersion);
        }

        public static bool IsXp(int osVersion)
        {
            return IsXp((OSVersion) (short) osVersion);
        }

        public static bool IsXp(OperatingSystem osVersion)
        {
            // Checks only the major number, so any 5.x version, such as 5.0 or 5.2, counts as XP.
            return osVersion.Version.Major == 5;
        }

        public static bool IsVistaAnyBitness(OperatingSystem osVersion)
        {
            // Any OS that reports 6.0 matches, server editions included.
            return osVersion.Version.Major == 6 && osVersion.Version.Minor == 0;
        }

        public static bool IsVistaOrLaterAnyBitness(OperatingSystem osVersion)
        {
            // Major 10 also passes, since any major of 6 or more counts.
            return osVersion.Version.Major >= 6;
        }

        public static bool IsWin7OrLaterAnyBitness(OperatingSystem osVersion)
        {
            // 6.1, 6.2 and 6.3 pass here, and major 10 passes through the fallback; a major of 7
            // to 9 gives false.
            if (osVersion.Version.Major == 6 && osVersion.Version.Minor > 0)
            {
                return true;
            }

            return IsWin10OrLaterAnyBitness(osVersion);
        }

        public static bool IsWin8OrLaterAnyBitness(OperatingSystem osVersion)
        {
            // Minor counts only when Major is 6: 6.2 and 6.3 pass, while 6.1 falls through to the
            // Win10 check and fails.
            bool win8or81 = osVersion.Version.Minor == 2 || osVersion.Version.Minor == 3;

            if (osVersion.Version.Major == 6)
            {
                if (win8or81)
                {
                    return true;
                }
            }

            return IsWin10OrLaterAnyBitness(osVersion);
        }

        public static bool IsWin10OrLaterAnyBitness(OperatingSystem osVersion)
        {
            // Needs major exactly 10, so a higher major gives false.
            return osVersion.Version.Major == 10;
        }

        #endregion OS Version Checks

        #region OS Other Checks

        /// <summary>
        /// Returns true when both values fall in the same family group. Both Win7Embedded values group
        /// with Windows 7, and 8.0 groups with 8.1.
        /// </summary>
        public static bool IsSameOsFamilyAnyBitness(OSVersion first, OSVersion second)
        {
            // We first check for full equality since a lot will end here.
            if (first == second)
            {
                return true;
            }
            // Each later test needs both values in the same group: Win8_0 with Win8_1x64 gives
            // true, while Win8_1 with Win10 and Vista with Win7 give false. WinPe and Other match
            // only themselves, through the equality test.
            if (IsXpAny(first) && IsXpAny(second))
            {
                return true;
            }
            if (IsVistaAnyBitness(first) && IsVistaAnyBitness(second))
            {
                return true;
            }
            if (IsWin7AnyBitness(first) && IsWin7AnyBitness(second))
            {
                return true;
            }
            if (IsWin8OrWin81AnyBitness(first) && IsWin8OrWin81AnyBitness(second))
            {
                return true;
            }
            if (IsWin10AnyBitness(first) && IsWin10AnyBitness(second))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps each 32-bit value to its 64-bit twin. Values that are already 64-bit, and values
        /// with no twin, come back unchanged. Win7EmbeddedX64 reaches the default branch and is
        /// returned as it is.
        /// </summary>
        public static OSVersion UpgradeOsVersionBitness(OSVersion osVersion)
        {
            switch (osVersion)
            {
                case OSVersion.Vista:
                    return OSVersion.Vistax64;
                case OSVersion.Vistax64:
                    return OSVersion.Vistax64;
                case OSVersion.Win7:
                    return OSVersion.Win7x64;
                case OSVersion.Win7x64:
                    return OSVersion.Win7x64;
                case OSVersion.Win8_0:
                    return OSVersion.Win8_0x64;
                case OSVersion.Win8_0x64:
                    return OSVersion.Win8_0x64;
                case OSVersion.Win7Embedded:
                    return OSVersion.Win7EmbeddedX64;
                case OSVersion.Win8_1:
                    return OSVersion.Win8_1x64;
                case OSVersion.Win8_1x64:
                    return OSVersion.Win8_1x64;
                case OSVersion.Win10:
                    return OSVersion.Win10x64;
                case OSVersion.Win10x64:
                    return OSVersion.Win10x64;
                default:
                    return osVersion;
            }
        }

        public static bool IsOs64Bit(OSVersion osVersion)
        {
            // These six values are the only ones counted as 64-bit; IsOs32Bit is their negation.
            switch (osVersion)
            {
                case OSVersion.Vistax64:
                case OSVersion.Win7x64:
                case OSVersion.Win8_0x64:
                case OSVersion.Win8_1x64:
                case OSVersion.Win7EmbeddedX64:
                case OSVersion.Win10x64:
                    return true;
            }

            return false;
        }

        public static bool IsEmbedded(OSVersion osVersion)
        {
            switch (osVersion)
            {
                case OSVersion.XpEmbedded:
                case OSVersion.Win7Embedded:
                case OSVersion.Win7EmbeddedX64:
                    return true;
            }
            return false;
        }

        public static bool IsWinPe(OSVersion osVersion)
        {
            if (osVersion == OSVersion.WinPe)
                return true;

            return false;
        }

        /// <summary>
        /// Anything that is not listed as 64-bit counts as 32-bit, including Other, WinPe and
        /// XpEmbedded.
        /// </summary>
        public static bool IsOs32Bit(OSVersion osVersion)
        {
            return IsOs64Bit(osVersion) == false;
        }

        public static bool SupportsOfflineDomainJoin(OSVersion osVersion)
        {
            // Any Win7-or-later value passes, embedded Win7 included; XP, Vista, WinPe and Other
            // give false.
            return IsWin7OrHigherAnyBitness(osVersion);
        }

        #endregion

    }
}
