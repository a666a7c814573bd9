using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Ralsalia.Common;

namespace Ralsalia.Desktop.Common
{
  [SuppressMessage("Microsoft.Security", "CA5122:PInvokesShouldNotBeSafeCriticalFxCopRule")]
  public class Win32Shell
  {
    /// <summary>
    /// A profile token of -1 selects the Default User profile instead of the caller's own. Flag 1
    /// asks for the current path rather than the default one.
    /// </summary>
    public static string GetSpecialFolderAsDefaultUser(int nFolder)
    {
      // To avoid extra string allocation costs, and since paths are usually shorter than
      // MAX_PATH we allocate a buffer of MAX_PATH.
      var strPath = new StringBuilder(Win32Defs.MAX_PATH);
      IntPtr hWnd = IntPtr.Zero;
      IntPtr hProfile = new IntPtr(-1);
      T.Self.GetWin32Api().SHGetFolderPath(hWnd, nFolder, hProfile, 1u, strPath);
      // The HRESULT is ignored, so an empty buffer is the only sign that the call failed.
      if (strPath.Length == 0)
      {
          return null;
      }
      return strPath.ToString();
    }

    /// <summary>
    /// Returns null on XP, where the known-folder API does not exist, and on any failure or empty
    /// path.
    /// </summary>
    public static string GetKnownFolderForCurrentUser(Guid knownFolderId)
    {
      if (IsWinXP())
      {
        return null;
      }

      string knownFolderPath = SHGetKnownFolderForCurrentUser(knownFolderId);

      if (string.IsNullOrEmpty(knownFolderPath))
      {
        return null;
      }
      return knownFolderPath;
    }

    [SuppressMessage("Microsoft.Design", "CA1045:DoNotPassTypesByReference")]
    private static string SHGetKnownFolderForCurrentUser(Guid knownFolderId)
    {
      // A null token selects the current user.
      var hTokenCurrentUser = new IntPtr(0);

      // Called for non XP system, It's safe to assume that windows version will be at least Vista
      uint dwFlags = 0;
      // The following API is a Windows Vista or later API
      string szPath = null;
      int hr = T.Self.SHGetKnownFolderPath(knownFolderId, dwFlags, hTokenCurrentUser, out szPath);
      // Any nonzero HRESULT is returned as null rather than raised as an error.
      if (hr != 0)
      {
        return null;
      }

      return szPath;
    }

    private static bool IsWinXP()
    {
      return OsVersionUtils.IsXp(T.Self.GetOsVersion());
    }
  }
}
