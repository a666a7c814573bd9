/*
 * Works out which drive volumes the desktop policy protects and cuts path lists down to paths on
 * those volumes. BuildPolicyVolumesList turns a DesktopPolicy into lowercase two-character volume
 * names such as "c:". A candidate is kept only if it passes the fixed-drive, bus and accessibility
 * checks, and the system volume may then be added. Filter keeps only the paths whose first two
 * characters match an entry of the container's PolicyVolumes, ignoring case; it reads that
 * collection and does not call BuildPolicyVolumesList itself. Drive checks go through the Win32
 * file-system wrapper and configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.UtilityWrapper;

using IOPath = Ralsalia.Common.PathUtils;

namespace Ralsalia.Desktop.Service
{
    public class VolumeFilter
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VolumeFilter));
    
        /// <summary>
        /// Returns a new list of only the paths that lie on a protected volume, in input order.
        /// Duplicates are kept, and an empty input gives an empty list.
        /// </summary>
        public static List<string> Filter(IEnumerable<string> paths)
        {
            List<string> ret = new List<string>();
            foreach (string path in paths)
            {
                // A path shorter than two characters makes Substring throw
                // ArgumentOutOfRangeException, and a null path throws NullReferenceException.
                if (!IsFiltered(path))
                {
                    ret.Add(path);
                }
            }
            return ret;
        }
    
        /// <summary>
        /// True when the path should be dropped, that is, when its volume is not protected. The
        /// volume is the first two characters as they stand, so "C:\a\b.txt" gives "C:", while
        /// "\\server\share" gives "\\" and never matches.
        /// </summary>
        private static bool IsFiltered(string path)
        {
            string pathVolume = path.Substring(0, 2); // e.g. C:\...\b.txt ==> C:
            return !IsProtectedVolume(pathVolume);
        }
    
        /// <summary>
        /// Scans the container's PolicyVolumes on every call with a case-insensitive ordinal
        /// compare, so "C:" matches a stored "c:".
        /// </summary>
        private static bool IsProtectedVolume(string pathVolume)
        {
            ICollection<string> volumesSet = T.Self.GetContainer().PolicyVolumes;
            foreach (string volume in volumesSet)
            {
                if (string.Equals(volume, pathVolume, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    
        /// <summary>
        /// A null policy yields an empty list. Example: with ProtectAllFixedVolumes set and
        /// ExtraVolume ["D:"], the set holds "a:" through "z:", and the extra becomes "d:" and
        /// merges with the one already there. The filters then might keep only "c:" and "d:".
        /// IncludeSystemVolume adds its volume after the filters, so that volume skips those
        /// checks.
        /// </summary>
        public static List<string> BuildPolicyVolumesList(DesktopPolicy policy)
        {
            if (policy == null)
            {
                return new List<string>();
            }
            
            // This set uses the default case-sensitive comparer, which is why extra volumes are
            // lowercased before the union.
            HashSet<string> volumePaths = new HashSet<string>();
            if (policy.Volumes.ProtectAllFixedVolumes)
            {
                volumePaths.UnionWith(GetAllVolumes());
            }
            if (policy.Volumes.ExtraVolume != null)
            {
                // Lowercases the policy's own ExtraVolume array in place, so the policy object is
                // changed too.
                volumePaths.UnionWith(ToLowerInvariantStringArray(policy.Volumes.ExtraVolume));
            }
            // From here on, both filters return sets that ignore case.
            volumePaths = FilterFixedVolumes(volumePaths);
            volumePaths = FilterInaccessibleVolumes(volumePaths);
            if (policy.Volumes.IncludeSystemVolume)
            {
                volumePaths.Add(SystemFolders.GetSystemVolume().ToLowerInvariant());
            }
            return new List<string>(volumePaths);
        }
    
        /// <summary>
        /// Keeps a volume only if the drive root built from its first character by VolumizeLetter
        /// exists in the Win32 file system wrapper. Each skipped volume is logged at info level.
        /// </summary>
        private static HashSet<string> FilterInaccessibleVolumes(HashSet<string> volumePaths)
        {
            IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
            HashSet<string> validVolumes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string volume in volumePaths)
            {
                string driveString = IOPath.VolumizeLetter(volume[0]);
                if (!win32FileSystem.Exists(driveString))
                {
                    logger.InfoFormat("Not including inaccessible volume on {0}", volume);
                    continue;
                }
                validVolumes.Add(volume);
            }
            return validVolumes;
        }
    
        /// <summary>
        /// Lazily yields the 26 strings "a:" through "z:" in order, in lowercase to match the
        /// lowercased extras.
        /// </summary>
        private static IEnumerable<string> GetAllVolumes()
        {
            for (char drive = 'a'; drive <= 'z'; drive++)
            {
                yield return drive + ":";
            }
        }
    
        /// <summary>
        /// Keeps entries whose drive letter, the first character ("d:" gives "d"), is fixed and
        /// whose drive is recognized. Because of &amp;&amp;, IsDriveUnrecognized is only asked
        /// about drives already judged fixed. An empty string makes Substring throw.
        /// </summary>
        private static HashSet<string> FilterFixedVolumes(IEnumerable<string> volumePaths)
        {
            HashSet<string> uniqueVolumesList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in volumePaths)
            {
                string driveString = path.Substring(0, 1);
                if (IsFixed(driveString) &&
                    !IsDriveUnrecognized(path))
                {
                    uniqueVolumesList.Add(path);
                }
            }
            return uniqueVolumesList;
        }

        /// <summary>
        /// Passes the volume through RemoveTrailingSlash and appends one backslash, so the wrapper
        /// gets a root path of the "c:\" form.
        /// </summary>
        private static bool IsDriveUnrecognized(string volume)
        {
            IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
            string dirName = string.Format(@"{0}\", IOPath.RemoveTrailingSlash(volume));
            return win32FileSystem.IsDriveUnrecognized(dirName);
        }

        /// <summary>
        /// Any failure counts as not fixed, which leaves the drive out of the protected set. A
        /// UtilityWrapperException while the quit event is set returns false with no warning;
        /// otherwise its error codes are logged.
        /// </summary>
        private static bool IsFixed(string driveString)
        {
            try 
            {
                return UnsafeIsFixed(driveString);
            }
            catch (UtilityWrapperException ex)
            {
                if (T.Self.GetQuitEvent().IsQuitEventSet())
                {
                    return false;
                }
                logger.WarnFormat("IsFixed: Failed determining drive bus. (driveString={0}, errorCode={1}, lastError={2})", driveString, ex.ErrorCode, ex.LastError);
                return false;
            }
            catch(Exception ex)
            {
                logger.WarnFormat("IsFixed: Failed determining whether drive is fixed (driveString={0}, message={1})", driveString, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Lets exceptions reach IsFixed. The drive must report DriveType.Fixed, and only then is
        /// its bus looked up; a Fixed drive whose bus id appears in nonFixedBusIds is still
        /// rejected.
        /// </summary>
        private static bool UnsafeIsFixed(string driveString)
        {
            if (T.Self.GetDriveType(driveString) != System.IO.DriveType.Fixed)
            {
                return false;
            }
            string driveBus = T.Self.GetDriveBus(driveString[0]);
            HashSet<string> nonFixedBusIds = NonFixedBusIds();
            if (nonFixedBusIds.Contains(driveBus))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rebuilt from configuration on every call. The value is split on semicolons and empty
        /// entries are dropped, so "a;;b;" gives {"a","b"}, which are then matched ignoring case.
        /// </summary>
        private static HashSet<string> NonFixedBusIds()
        {
            string busIds = T.Self.GetConfiguration().GetConfigString("nonFixedBusIds");
            string[] nonFixedBusIdsArray = busIds.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            return new HashSet<string>(nonFixedBusIdsArray, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns only the bus hardware id from GetControllerHardwareIdsForDrive and discards the
        /// other out values.
        /// </summary>
        public static string GetDriveBus(char driveLetter)
        {
            string driveDevicePath;
            string busHardwareId;
            string[] compatibleIds;
            string matchingDeviceId;
            string busPnpParentDeviceId;
            string[] matchingDeviceKeyStrings;
            T.Self.GetControllerHardwareIdsForDrive(driveLetter, out driveDevicePath, out busHardwareId, out compatibleIds, out matchingDeviceId, out busPnpParentDeviceId, out matchingDeviceKeyStrings);
            return busHardwareId;
        }

        /// <summary>
        /// Lowercases each element in place and returns the same array instance; a null element
        /// would throw.
        /// </summary>
        private static string[] ToLowerInvariantStringArray(string[] input)
        {
            for (int i = 0; i < input.Length; i++)
            {
                input[i] = input[i].ToLowerInvariant();
            }
            return input;
        }
    }
}
