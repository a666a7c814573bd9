/*
 * Builds a boolean permission table for each transfer flow and answers lookups against those
 * tables. Rows are indexed by the numeric value of the device OS and columns by the numeric value
 * of the applied OS. The constructor fills each table through the generator methods, which mark
 * cells with the exact-cell or any-bitness setters and sometimes clear single cells afterwards.
 * The RestoreAny and Rebase tables are derived from tables built before them, so generator order
 * matters. After construction the query methods only read the map, either testing one cell or
 * scanning a row or column over the defined OSVersion values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common
{
    /// <summary>
    /// This class holds and manages the legal OS support determination tables for all our different transferring
    /// flows.
    /// </summary>
    public class OsFlowUtils : IOsFlowUtils
    {
        // The os flow map contains an os-flow map per flow which defines whether a flow with a corresponding OS is
        // allowed.
        private readonly Dictionary<OsFlow, bool[,]> flowMap = new Dictionary<OsFlow, bool[,]>();
        /// <summary>
        /// Holds the defined OSVersion values and is shared by all instances. The scans in
        /// IsAllowedDeviceOs, IsAllowedAppliedOs and AllowSameValues walk this list, so they never
        /// visit indexes that no OSVersion value uses.
        /// </summary>
        private static readonly IList<OSVersion> allOses = Enum.GetValues(typeof(OSVersion)).Cast<OSVersion>().ToList();
        /// <summary>
        /// Holds the same defined values as allOses but as ints, so the Get...ForDevice and
        /// Get...ForAppliedOs methods can index the tables directly.
        /// </summary>
        private readonly int[] existingVersions;
        /// <summary>
        /// Each table is tableSize by tableSize, and indexes that no OSVersion value uses stay
        /// false.
        /// </summary>
        private readonly int tableSize;


        public OsFlowUtils()
        {
            existingVersions = Enum.GetValues(typeof (OSVersion)).Cast<OSVersion>().Select(x=>(int)x).ToArray();
            // The enum values need not be contiguous, so the size comes from the largest value,
            // not the count: values 0, 1 and 5 would give a 6 by 6 table with rows and columns 2
            // to 4 unused.
            tableSize = existingVersions.Max() + 1;

            // RestoreAny needs the three restore tables and Rebase needs the Restore Full table,
            // so those tables must be generated before these two calls.
            var restoreFull = GenerateRestoreFullTable();
            var restoreApplicationAndSettings = GenerateRestoreApplicationAndSettingsTable();
            var restoreUserData = GenerateRestoreUserDataTable();
            var restoreAny = GenerateRestoreAnyTable(restoreFull, restoreApplicationAndSettings, restoreUserData);
            var rebase = GenerateRebaseTable(restoreFull);
            var migration = GenerateMigrationTable();
            var provisioning = GenerateProvisioningTable();
            var forceUpload = GenerateForceUploadTable();

            // Dictionary.Add throws on a repeated key, so each flow can be registered only once.
            // Any query for a flow not added here throws KeyNotFoundException.
            flowMap.Add(OsFlow.RestoreFull, restoreFull);
            flowMap.Add(OsFlow.RestoreApplicationAndSettings, restoreApplicationAndSettings);
            flowMap.Add(OsFlow.RestoreUserData, restoreUserData);
            flowMap.Add(OsFlow.RestoreAny, restoreAny);
            flowMap.Add(OsFlow.Rebase, rebase);
            flowMap.Add(OsFlow.Migration, migration);
            flowMap.Add(OsFlow.DeviceProvisioning, provisioning);
            flowMap.Add(OsFlow.ForceUpload, forceUpload);
        }

        #region Generators

        /// <summary>
        /// A new bool array starts all false, so every combination is disallowed until a generator
        /// allows it.
        /// </summary>
        private bool[,] CreateEmptyTable()
        {
            return new bool[tableSize, tableSize];
        }

        /// <summary>
        /// Most calls use the any-bitness setter, so each one opens every pairing of the two OSes
        /// with their upgraded-bitness forms. Newer device OSes may take older images, such as a
        /// Win10 device with a Win7 image.
        /// </summary>
        private bool[,] GenerateRestoreFullTable()
        {
            var table = CreateEmptyTable();

            // XP uses the exact-bitness setter, so only these exact values are allowed
            // for it in Restore Full.
            AllowTableValue(table, OSVersion.XP, OSVersion.XP);
            AllowTableValue(table, OSVersion.XP, OSVersion.XP);
            AllowTableValueAnyBitness(table, OSVersion.Vista, OSVersion.XP);
            AllowTableValueAnyBitness(table, OSVersion.Vista, OSVersion.Vista);
            AllowTableValueAnyBitness(table, OSVersion.Win7, OSVersion.XP);
            AllowTableValueAnyBitness(table, OSVersion.Vista, OSVersion.Vista);
            AllowTableValueAnyBitness(table, OSVersion.Win7, OSVersion.Vista);
            AllowTableValueAnyBitness(table, OSVersion.Win7, OSVersion.Win7);
            AllowTableValueAnyBitness(table, OSVersion.Win8_0, OSVersion.Win7);
            AllowTableValueAnyBitness(table, OSVersion.Win8_1, OSVersion.Win7);
            AllowTableValueAnyBitness(table, OSVersion.Win8_0, OSVersion.Win8_0);
            AllowTableValueAnyBitness(table, OSVersion.Win8_1, OSVersion.Win8_1);
            AllowTableValueAnyBitness(table, OSVersion.Win10, OSVersion.Win7);
            AllowTableValueAnyBitness(table, OSVersion.Win10, OSVersion.Win10);

            // Unknown to unknown is allowed
            AllowTableValue(table, OSVersion.Other, OSVersion.Other);

            return table;
        }

        /// <summary>
        /// Only the exact-cell setter is used here, so a 64-bit variant is open only where listed.
        /// For example, Win7x64 to Win7x64 is allowed, but Win7 to Win7x64 and Win7x64 to Win7 are
        /// not.
        /// </summary>
        private bool[,] GenerateRestoreApplicationAndSettingsTable()
        {
            var table = CreateEmptyTable();

            AllowTableValue(table, OSVersion.XP, OSVersion.XP);
            AllowTableValue(table, OSVersion.XP, OSVersion.XP);
            AllowTableValue(table, OSVersion.Win7, OSVersion.Win7);
            AllowTableValue(table, OSVersion.Win7x64, OSVersion.Win7x64);
            AllowTableValue(table, OSVersion.Vista, OSVersion.Vista);
            AllowTableValue(table, OSVersion.Vistax64, OSVersion.Vistax64);
            AllowTableValue(table, OSVersion.Win10x64, OSVersion.Win10x64);

            return table;
        }

        /// <summary>
        /// Each any-bitness allow is followed by a clear of the cell pairing the plain device OS
        /// with the upgraded applied OS. The other three pairings stay open.
        /// </summary>
        private bool[,] GenerateRestoreUserDataTable()
        {
            var table = CreateEmptyTable();

            AllowTableValueAnyBitness(table, OSVersion.Vista, OSVersion.XP);
            AllowTableValueAnyBitness(table, OSVersion.Vista, OSVersion.Vista);
            // This must come after the four-way allow on the line above. It clears the one case of
            // a 32-bit Vista device with a 64-bit Vista image. Swapping the two lines would
            // turn that cell back on.
            SetTableValue(table, OSVersion.Vista, OSVersion.Vistax64, false);

            AllowTableValueAnyBitness(table, OSVersion.Win7, OSVersion.XP);
            AllowTableValueAnyBitness(table, OSVersion.Vista, OSVersion.Vista);
            SetTableValue(table, OSVersion.Vista, OSVersion.Vistax64, false);

            // The same allow-then-clear pattern continues, and each later call touches only its
            // own cells, so none of the earlier clears is undone.
            AllowTableValueAnyBitness(table, OSVersion.Win7, OSVersion.Vista);
            SetTableValue(table, OSVersion.Win7, OSVersion.Vistax64, false);

            AllowTableValueAnyBitness(table, OSVersion.Win7, OSVersion.Win7);
            SetTableValue(table, OSVersion.Win7, OSVersion.Win7x64, false);
            AllowTableValueAnyBitness(table, OSVersion.Win8_0, OSVersion.Win8_0);
            SetTableValue(table, OSVersion.Win8_0, OSVersion.Win8_0x64, false);

            AllowTableValueAnyBitness(table, OSVersion.Win8_1, OSVersion.Win8_1);
            SetTableValue(table, OSVersion.Win8_1, OSVersion.Win8_1x64, false);
            AllowTableValueAnyBitness(table, OSVersion.Win8_0, OSVersion.Win7);
            SetTableValue(table, OSVersion.Win8_0, OSVersion.Win7x64, false);

            AllowTableValueAnyBitness(table, OSVersion.Win8_1, OSVersion.Win7);
            SetTableValue(table, OSVersion.Win8_1, OSVersion.Win7x64, false);

            AllowTableValueAnyBitness(table, OSVersion.Win10, OSVersion.Win10);
            SetTableValue(table, OSVersion.Win10, OSVersion.Win10x64, false);
            AllowTableValueAnyBitness(table, OSVersion.Win10, OSVersion.Win7);
            SetTableValue(table, OSVersion.Win10, OSVersion.Win7x64, false);
            return table;
        }

        /// <summary>
        /// A cell is allowed for RestoreAny when any of the three restore tables allows it. For
        /// example, if only Restore User Data allowed Win10 to Win7, RestoreAny would still allow
        /// it.
        /// </summary>
        private bool[,] GenerateRestoreAnyTable(bool[,] restoreFullTable, bool[,] restoreApplicationAndSettingsTable, bool[,] restoreUserDataTable)
        {
            var table = CreateEmptyTable();

            for(var deviceOs = 0; deviceOs < tableSize; ++deviceOs)
            {
                for(var appliedOs = 0; appliedOs < tableSize; ++appliedOs)
                {
                    table[deviceOs, appliedOs] = restoreFullTable[deviceOs, appliedOs] ||
                    restoreApplicationAndSettingsTable[deviceOs, appliedOs] ||
                    restoreUserDataTable[deviceOs, appliedOs];
                }
            }

            return table;
        }

        private bool[,] GenerateRebaseTable(bool[,] restoreFullTable)
        {
            // Rebase matches Restore Full, except for a few cross-bitness combinations
            var table = CreateEmptyTable();

            // Copies cell by cell into a new array, so the clears below leave the Restore Full
            // table itself untouched.
            for(var deviceOs = 0; deviceOs < tableSize; ++deviceOs)
            {
                for(var appliedOs = 0; appliedOs < tableSize; ++appliedOs)
                {
                    table[deviceOs, appliedOs] = restoreFullTable[deviceOs, appliedOs];
                }
            }

            // These clears must come after the copy. The upgraded-bitness Win8 devices lose the
            // plain Win7 image, and the plain Win8 devices lose the Win7x64 image.
            SetTableValue(table, OSVersion.Win8_0x64, OSVersion.Win7, false);
            SetTableValue(table, OSVersion.Win8_1x64, OSVersion.Win7, false);

            SetTableValue(table, OSVersion.Win8_0, OSVersion.Win7x64, false);
            SetTableValue(table, OSVersion.Win8_1, OSVersion.Win7x64, false);

            return table;
        }

        /// <summary>
        /// Each allowed pair goes from an older device OS to a newer applied OS, apart from the
        /// single Win7 to Win7x64 cell set last.
        /// </summary>
        private bool[,] GenerateMigrationTable()
        {
            var table = CreateEmptyTable();

            AllowTableValueAnyBitness(table, OSVersion.XP, OSVersion.Vista);
            AllowTableValueAnyBitness(table, OSVersion.XP, OSVersion.Win7);
            AllowTableValueAnyBitness(table, OSVersion.Vista, OSVersion.Win7);
            // Runs after the four-way allow above and clears only the Vistax64 device with a plain
            // Win7 image, leaving the other three pairings open.
            SetTableValue(table, OSVersion.Vistax64, OSVersion.Win7, false);

            AllowTableValueAnyBitness(table, OSVersion.Win7, OSVersion.Win8_1);
            SetTableValue(table, OSVersion.Win7x64, OSVersion.Win8_1, false);

            AllowTableValueAnyBitness(table, OSVersion.Win7, OSVersion.Win10);
            SetTableValue(table, OSVersion.Win7x64, OSVersion.Win10, false);

            // Sets a single exact cell last, so no earlier call in this method can change it: a
            // plain Win7 device may take a Win7x64 image.
            SetTableValue(table, OSVersion.Win7, OSVersion.Win7x64, true);

            return table;
        }

        /// <summary>
        /// No cell is ever cleared here, so each listed pair opens all of its bitness pairings. For
        /// example, Win2012R2 devices may take XP, Vista, Win7, Win8_1 and Win10 images.
        /// </summary>
        private bool[,] GenerateProvisioningTable()
        {
            var table = CreateEmptyTable();

            AllowTableValueAnyBitness(table, OSVersion.XP, OSVersion.Vista);

            AllowTableValueAnyBitness(table, OSVersion.Vista, OSVersion.Vista);

            AllowTableValueAnyBitness(table, OSVersion.Vista, OSVersion.Win7);

            AllowTableValueAnyBitness(table, OSVersion.XP, OSVersion.Win7);

            AllowTableValueAnyBitness(table, OSVersion.XP, OSVersion.XP);

            AllowTableValueAnyBitness(table, OSVersion.XP, OSVersion.XP);

            AllowTableValueAnyBitness(table, OSVersion.Vista, OSVersion.Win7);

            AllowTableValueAnyBitness(table, OSVersion.Win7, OSVersion.Win7);

            AllowTableValueAnyBitness(table, OSVersion.Win7, OSVersion.Win8_1);

            AllowTableValueAnyBitness(table, OSVersion.Win8_1, OSVersion.Win8_1);

            AllowTableValueAnyBitness(table, OSVersion.Win8_1, OSVersion.Win7);

            AllowTableValueAnyBitness(table, OSVersion.Win8_0, OSVersion.Win8_1);

            AllowTableValueAnyBitness(table, OSVersion.Win2012R2, OSVersion.Win7);

            AllowTableValueAnyBitness(table, OSVersion.Win2012R2, OSVersion.Vista);

            AllowTableValueAnyBitness(table, OSVersion.Win2012R2, OSVersion.Win8_1);

            AllowTableValueAnyBitness(table, OSVersion.Win2012R2, OSVersion.Win10);

            AllowTableValueAnyBitness(table, OSVersion.Win2012R2, OSVersion.XP);

            AllowTableValueAnyBitness(table, OSVersion.Win7, OSVersion.Win10);

            AllowTableValueAnyBitness(table, OSVersion.Win10, OSVersion.Win7);

            AllowTableValueAnyBitness(table, OSVersion.Win10, OSVersion.Win10);

            return table;
        }

        private bool[,] GenerateForceUploadTable()
        {
            var table = CreateEmptyTable();

            // Force upload allows only the diagonal: the device OS must equal the applied OS,
            // including Other.
            AllowSameValues(table);

            return table;
        }

        #endregion

        #region Table Helpers

        private static void AllowTableValue(bool[,] table, OSVersion deviceOs, OSVersion appliedOs)
        {
            SetTableValue(table, deviceOs, appliedOs, true);
        }

        /// <summary>
        /// Casts both enums to short to use them as indexes. The result stays below tableSize for
        /// every defined OSVersion, because tableSize is one more than the largest value.
        /// </summary>
        private static void SetTableValue(bool[,] table, OSVersion deviceOs, OSVersion appliedOs, bool allowed)
        {
            table[(short) deviceOs, (short) appliedOs] = allowed;
        }

        private static void AllowTableValueAnyBitness(bool[,] table, OSVersion deviceOs, OSVersion appliedOs)
        {
            SetTableValueAnyBitness(table, deviceOs, appliedOs, true);
        }

        /// <summary>
        /// Writes up to four cells: device with applied, device with upgraded applied, upgraded
        /// device with applied, and upgraded device with upgraded applied. If
        /// UpgradeOsVersionBitness returns its input unchanged, the same cell is written more than
        /// once, so fewer distinct cells change.
        /// </summary>
        private static void SetTableValueAnyBitness(bool[,] table, OSVersion deviceOs, OSVersion appliedOs, bool allowed)
        {
            // Sets the value for every combination of the given OSes and their upgraded bitness.
            var deviceOss = new[] { deviceOs, OsVersionUtils.UpgradeOsVersionBitness(deviceOs) };
            var appliedOss = new[] { appliedOs, OsVersionUtils.UpgradeOsVersionBitness(appliedOs) };

            foreach(var d in deviceOss)
            {
                foreach(var a in appliedOss)
                {
                    table[(short)d, (short)a] = allowed;
                }
            }
        }

        /// <summary>
        /// Walks only the defined values, so a diagonal cell at an unused index stays false.
        /// </summary>
        private static void AllowSameValues(bool[,] table)
        {
            foreach(var os in allOses)
            {
                SetTableValue(table, os, os, true);
            }
        }

        #endregion

        #region IOsFlowUtils implementation

        /// <summary>
        /// Casts both enums to short and forwards to the int overload, which does the lookup.
        /// </summary>
        public bool IsAllowed(OsFlow flow, OSVersion deviceOs, OSVersion appliedOs)
        {
            return IsAllowed(flow, (short) deviceOs, (short) appliedOs);
        }

        /// <summary>
        /// Does no range check: an index outside 0 to tableSize - 1 throws
        /// IndexOutOfRangeException, and an unregistered flow throws KeyNotFoundException.
        /// </summary>
        public bool IsAllowed(OsFlow flow, int deviceOs, int appliedOs)
        {
            return flowMap[flow][deviceOs, appliedOs];
        }

        /// <summary>
        /// Returns true when the device row has at least one allowed cell among the defined OS
        /// values. For ForceUpload every defined device OS passes, because its own diagonal cell is
        /// set.
        /// </summary>
        public bool IsAllowedDeviceOs(OsFlow flow, OSVersion deviceOs)
        {
            return allOses.Any(os => flowMap[flow][(int)deviceOs, (int)os]);
        }

        /// <summary>
        /// Works the same way as IsAllowedDeviceOs, but scans the applied OS column over all
        /// defined device OS values.
        /// </summary>
        public bool IsAllowedAppliedOs(OsFlow flow, OSVersion appliedOs)
        {
            return allOses.Any(os => flowMap[flow][(int)os, (int)appliedOs]);
        }

        /// <summary>
        /// Returns the allowed columns of the device row in the order of existingVersions. An empty
        /// list means no applied OS is allowed for that device OS in this flow.
        /// </summary>
        public List<OSVersion> GetAllowedAppliedOsForDevice(OsFlow flow, OSVersion deviceOs)
        {
            var flows = flowMap[flow];
            var deviceIndex = (int)deviceOs;
            return existingVersions.Where(version => flows[deviceIndex, version]).Select(version => (OSVersion)version).ToList();
        }

        public List<OSVersion> GetDisallowedAppliedOsForDevice(OsFlow flow, OSVersion deviceOs)
        {
            var flows = flowMap[flow];
            var deviceIndex = (int)deviceOs;
            // This lists every defined OSVersion not allowed, including Other, but never the
            // undefined gap indexes.
            return existingVersions.Where(version => !flows[deviceIndex, version]).Select(version => (OSVersion)version).ToList();
        }

        /// <summary>
        /// This is the column counterpart of GetAllowedAppliedOsForDevice. Together with
        /// GetDisallowedDevicesForAppliedOs it covers each defined OSVersion exactly once.
        /// </summary>
        public List<OSVersion> GetAllowedDevicesForAppliedOs(OsFlow flow, OSVersion appliedOs)
        {
            var flows = flowMap[flow];
            var appliedIndex = (int)appliedOs;
            return existingVersions.Where(version => flows[version, appliedIndex]).Select(version => (OSVersion)version).ToList();
        }

        public List<OSVersion> GetDisallowedDevicesForAppliedOs(OsFlow flow, OSVersion appliedOs)
        {
            var flows = flowMap[flow];
            var appliedIndex = (int)appliedOs;
            return existingVersions.Where(version => !flows[version, appliedIndex]).Select(version => (OSVersion)version).ToList();
        }

        /// <summary>
        /// Returns the dictionary's own key collection rather than a copy.
        /// </summary>
        public IEnumerable<OsFlow> GetConfiguredFlows()
        {
            return flowMap.Keys;
        }

        /// <summary>
        /// Returns the stored array itself, so any write to it changes what later queries for that
        /// flow return.
        /// </summary>
        public bool[,] GetFlowTable(OsFlow flow)
        {
            return flowMap[flow];
        }

        #endregion
    }
}
