using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.AppConvert
{
    /// <summary>
    /// The world of the app stack converter: the app stack setup of Real, the local path lore, the
    /// mounted layer's svroot served as drive c:, and the recording machine's policy and macros,
    /// which the converter hands in once it has read them from the stack.
    /// </summary>
    public class RealForAppStack : Real
    {
        private static IPathLore pathLore;
        private static DesktopPolicy policy;
        private static Ralsalia.Common.DesktopUtils.IMacroExpander macroExpander;

        public static void CreateSingletonForAppStackConverter()
        {
            CreateBasicObjectForAppStack();
            pathLore = new PathLore();
            CreateSingltonsForScanning();
        }

        public static void SetPolicy(DesktopPolicy desktopPolicy)
        {
            policy = desktopPolicy;
        }

        public static void SetMacroExpander(Ralsalia.Common.DesktopUtils.IMacroExpander expander)
        {
            macroExpander = expander;
        }

        public override IPathLore GetPathLore()
        {
            CheckSingleton<IPathLore>(pathLore);
            return pathLore;
        }

        public override IVssSnapshot GetVssSnapshot()
        {
            return new AppStackFakeVssSnapshot(PathConvert.VirtualDiskSvrFolder);
        }

        /// <summary>
        /// Macros expand as on the recording machine, once the converter has set them.
        /// </summary>
        public override Ralsalia.Common.DesktopUtils.IMacroExpander CreateMacroExpander()
        {
            return macroExpander ?? base.CreateMacroExpander();
        }
    }
}
