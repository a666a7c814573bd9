/*
 * Decides whether a loaded registry hive shows Office with SPP by probing indicator keys under
 * HKEY_LOCAL_MACHINE. The constructor builds the list of intermediate locations once.
 * OfficeWithSppInstalledInHive requires the hive's OS family to be Windows 8 or later, then tries
 * each indicator suffix. IsOfficeIndicatorPresent checks the plain path first and then each
 * location, stopping at the first key that has subkeys.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims {
    public class OfficeLore {
      /// <summary>
      /// Path pieces inserted between the hive and an indicator. With one prefix P it holds
      /// "\\Wow6432Node", P and P\Wow6432Node, so each indicator is probed at four paths in all.
      /// </summary>
      private List<string> locations;

      public OfficeLore() {
        InitOfficeSearchLocations();
      }

      private void InitOfficeSearchLocations() {
        locations = new List<string> {"\\Wow6432Node"};
        foreach (var prefix in Constants.OfficeWithSppClickToRunSoftwareKeysPrefix) {
          locations.Add(prefix);
          locations.Add(PathUtils.FullPath(prefix, "\\Wow6432Node"));
        }
      }

      public bool OfficeWithSppInstalledInHive(string hiveKeyName) {
        OSVersion osFamilyVersion = T.Self.GetOsFamilyVersion(hiveKeyName);
        if (!OsVersionUtils.IsWin8OrLaterAnyBitness(osFamilyVersion)) {
          return false;
        }
        foreach (var indicator in Constants.OfficeWithSppIndicatorKeysSuffix) {
          if (IsOfficeIndicatorPresent(hiveKeyName, indicator)) {
            return true;
          }
        }
        return false;
      }

      private bool IsOfficeIndicatorPresent(string hiveKeyName, string indicator) {
        var indicatorNoWowPath = PathUtils.FullPath(hiveKeyName, indicator);
        if (DoesKeyHaveSubkeys(indicatorNoWowPath)) {
          return true;
        }

        foreach (var location in locations) {
          var indicatorMaybeWowPath = PathUtils.FullPath(hiveKeyName, location, indicator);
          if (DoesKeyHaveSubkeys(indicatorMaybeWowPath)) {
            return true;
          }
        }
        return false;
      }


      /// <summary>
      /// A key counts only when it opens and has one or more subkeys; a null handle or an empty key
      /// both give false.
      /// </summary>
      private static bool DoesKeyHaveSubkeys(string officeKeyPath) {
        using (INativeKey officeWowKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, officeKeyPath, Win32Defs.RegSAM.QueryValue | Win32Defs.RegSAM.EnumerateSubKeys | Win32Defs.RegSAM.Read)) {
          if (officeWowKey == null) {
            return false;
          }
          if (officeWowKey.NumSubKeys == 0) {
            return false;
          }
        }
        return true;
      }
    }
}
