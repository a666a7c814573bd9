using System.IO;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Puts the pivot program that the service ships into the system folder, where the boot runs
    /// it, replacing an older copy.
    /// </summary>
    public static class PivotInstaller
    {
        public static void Install()
        {
            IPathLore pathLore = T.Self.GetPathLore();
            string target = pathLore.GetPath(SpecialPath.PivotExeFilePath);
            string source = PathUtils.FullPath(pathLore.GetPath(SpecialPath.ProgramDir), Path.GetFileName(target));
            File.Copy(source, target, true);
        }
    }
}
