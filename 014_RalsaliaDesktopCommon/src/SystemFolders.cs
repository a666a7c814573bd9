/*
 * Derives Windows folder paths from the system directory returned by T.Self.GetFolderPath.
 */
using System;
using System.Security.Principal;
using System.Windows;
using SID = System.Security.Principal.SecurityIdentifier;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Common
{
  public class SystemFolders
  {
    public static string GetSystemVolume()
    {
      // Only the length of "C:" is used, so the first two characters of the system directory are
      // returned; "D:\Windows\system32" gives "D:".
      int pos = ("C:").Length;

      var tmp = GetSystemDirectory();

      return tmp.Substring(0, pos);
    }

    public static string GetSystemDirectory()
    {
      return T.Self.GetFolderPath(Environment.SpecialFolder.System);
    }

    public static string GetWindowsDirectory()
    {
      string system32 = GetSystemDirectory();
      return PathUtils.DirName(system32);
    }

    public static string GetSysWow64Directory()
    {
      string windir = GetWindowsDirectory();

      // The syswow64 folder is built from the Windows directory, which is in turn derived from the
      // system directory.
      return PathUtils.FullPath(windir, "\\syswow64");
    }
  }
}
