/*
 * Picks the boot-configuration work for a restore from the future and local OS families and the
 * partition style given to the constructor. An XP future gets the XP boot fix. A Vista future over
 * a non-Vista local system gets Vista boot records. Anything else schedules a BCD rebuild when
 * needed; then, only when the families differ and both are Windows 7 or later, it schedules moving
 * the boot status file and the UEFI BCD fix.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Shims
{
    public class DiskLayoutFixerForRestore
    {
        private CommitParameters commitParameters;
        private OSVersion futureOsFamily;
        private OSVersion localOsFamily;
        private PartitionStyle partitionStyle;

        public DiskLayoutFixerForRestore(CommitParameters commitParameters, OSVersion futureOsFamily, OSVersion localOsFamily, PartitionStyle partitionStyle)
        {
            this.commitParameters = commitParameters;
            this.futureOsFamily = futureOsFamily;
            this.localOsFamily = localOsFamily;
            this.partitionStyle = partitionStyle;
        }

        public void Fix()
        {
            // XP is checked first, so an XP future never reaches the Vista or BCD branches.
            if(futureOsFamily == OSVersion.XP)
            {
                FixBootConfigurationForXp();
            }
            else if (IsNonVistaToVista())
            {
                ForceVistaBootRecords();
            }
            else
            {
                DiskLayoutUtils.ScheduleRebuildBcdIfNeeded(commitParameters.LoadedMergedSoftwareHive, partitionStyle);

                // The same family in any bitness needs nothing beyond the BCD rebuild check.
                // Differing families where either side is older than Windows 7 also end with no
                // further change.
                if (IsLocalAndFutureSameOsFamily())
                {
                    return;
                }
                else if (IsLocalAndFutureWin7OrLater())
                {
                    DiskLayoutUtils.ScheduleMoveBootStatFile(commitParameters.PivotDrafter);
                    T.Self.FixBcdUefi(commitParameters.PivotDrafter, commitParameters.Report, futureOsFamily);
                }
            }
        }

        private void FixBootConfigurationForXp()
        {
            T.Self.FixBootConfigurationForXp(commitParameters);
        }

        private void ForceVistaBootRecords()
        {
            T.Self.CreateBootRecordFix(commitParameters.PivotDrafter, commitParameters.Report).ForceVistaBootRecords();
        }

        private bool IsLocalAndFutureSameOsFamily()
        {
            return OsVersionUtils.IsSameOsFamilyAnyBitness(futureOsFamily, localOsFamily);
        }

        private bool IsLocalAndFutureWin7OrLater()
        {
            return OsVersionUtils.IsWin7OrHigherAnyBitness(futureOsFamily) && OsVersionUtils.IsWin7OrHigherAnyBitness(localOsFamily);
        }

        private bool IsNonVistaToVista()
        {
            return OsVersionUtils.IsVistaAnyBitness(futureOsFamily) && !OsVersionUtils.IsVistaAnyBitness(localOsFamily);
        }
    }
}
