/*
 * Classifies a USMT executable by its product version and returns a display name with the Windows
 * versions it supports, or throws InvalidDataException for versions it does not accept. Only
 * major.minor picks the branch. The full four-part version is checked only for 6.1 and 10.0, each
 * of which has a minimum build. Known versions map to fixed names and osSupportMap entries. Any
 * other version at or above 6.1 gets a name built from its number plus the USMT 6.3 support list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Logger;

namespace Ralsalia.Common
{
    public static class UsmtVersionAnalyzer
    {
        public static readonly Version Usmt4Version = new Version(6, 1);
        public static readonly Version Usmt4VersionHotfix = new Version(6, 1, 7601, 21645);
        public static readonly Version Usmt5Version = new Version(6, 2);
        public static readonly Version Usmt6Version = new Version(6, 3);
        public static readonly Version Usmt10Version = new Version(10, 0);
        public static readonly Version Usmt10VersionHotfix = new Version(10, 0, 10586, 0);

        /// <summary>
        /// USMT 4 and USMT 5 get lists with the same contents, and each list object is shared by
        /// every UsmtVersion built from it.
        /// </summary>
        private static readonly IDictionary<Version, IList<OSVersion>> osSupportMap = new Dictionary<Version, IList<OSVersion>>
        {
            {Usmt4Version, new[] {OSVersion.Win7, OSVersion.Win7x64, OSVersion.Win8_1, OSVersion.Win8_1x64, OSVersion.XP, OSVersion.XP, OSVersion.Vista, OSVersion.Vistax64}},
            {Usmt5Version, new[] {OSVersion.Win7, OSVersion.Win7x64, OSVersion.Win8_1, OSVersion.Win8_1x64, OSVersion.XP, OSVersion.XP, OSVersion.Vista, OSVersion.Vistax64}},
            {Usmt6Version, new[] {OSVersion.Win8_0, OSVersion.Win8_0x64, OSVersion.Win8_1, OSVersion.Win8_1x64}},
            {Usmt10Version, new[] {OSVersion.Win10, OSVersion.Win10x64}}
        };

        private const string UsmtPrefix = "USMT ";
        private const string Usmt4Name = "USMT 4";
        private const string Usmt5Name = "USMT 5";
        private const string Usmt6Name = "USMT 6.3";
        private const string Usmt10Name = "USMT 10.0";

        /// <summary>
        /// Pairs a display name with its supported OS list; both are fixed at construction.
        /// </summary>
        public class UsmtVersion
        {
            private readonly string userVersion;
            private readonly IList<OSVersion> supportedOses;

            public UsmtVersion(string userVersion, IList<OSVersion> supportedOses)
            {
                this.userVersion = userVersion;
                this.supportedOses = supportedOses;
            }

            public string UserVersion
            {
                get { return userVersion; }
            }

            public IList<OSVersion> SupportedOses
            {
                get { return supportedOses; }
            }
        }

        public static UsmtVersion AnalyzeVersion(FileVersionInfoWrapper fileVersion)
        {
            // Drops build and revision, so the equality checks below match any build of a release,
            // e.g. 6.3.x.y becomes 6.3.
            var productVersion = new Version(fileVersion.ProductVersion.Major, fileVersion.ProductVersion.Minor);

            if (productVersion.Equals(Usmt4Version))
            {
                // For example, 6.1.7601.17514 is below 6.1.7601.21645 and is rejected.
                if (fileVersion.ProductVersion < Usmt4VersionHotfix)
                {
                    throw new InvalidDataException("USMT version is not supported: USMT 4 without hotfix is not supported");
                }
                return new UsmtVersion(Usmt4Name, osSupportMap[Usmt4Version]);
            }
            if (productVersion.Equals(Usmt5Version))
            {
                return new UsmtVersion(Usmt5Name, osSupportMap[Usmt5Version]);
            }
            if (productVersion.Equals(Usmt6Version))
            {
                return new UsmtVersion(Usmt6Name, osSupportMap[Usmt6Version]);
            }
            if (productVersion.Equals(Usmt10Version))
            {
                // Builds before 10.0.10586.0 are rejected; 10.0.10586.0 itself and later builds
                // pass.
                if (fileVersion.ProductVersion < Usmt10VersionHotfix)
                {
                    throw new InvalidDataException("USMT version is not supported: USMT 10 version older than 1511 is not supported");
                }
                return new UsmtVersion(Usmt10Name, osSupportMap[Usmt10Version]);
            }
            // Reached only for versions not listed above: anything below 6.1, such as 6.0, is
            // rejected, while 6.4 or 11.0 continue.
            if (productVersion < Usmt4Version)
            {
                throw new InvalidDataException("USMT version is not supported: USMT 4-hotfix or higher is required");
            }
            // Version.ToString on a two-part version gives "6.4", so the name becomes "USMT 6.4".
            string usmtVersion = UsmtPrefix + productVersion;

            return new UsmtVersion(usmtVersion, osSupportMap[Usmt6Version]);
        }
    }
}
