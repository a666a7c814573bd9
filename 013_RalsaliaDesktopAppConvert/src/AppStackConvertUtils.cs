/*
 * Reads the conversion inputs from the app stack. The policy comes from PolicyPath. Macro
 * expansions and container characteristics come from XML files under
 * CurrentLogBookPath\ContainerCharacteristics. All these paths are resolved through one shared
 * static AppStackPathLore.
 */
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Service;
using System.Collections.Generic;

namespace Ralsalia.Desktop.AppConvert
{
    public class AppStackConvertUtils
    {
        /// <summary>
        /// Static and shared, so every call here resolves paths against the app stack layout rather
        /// than the working path.
        /// </summary>
        private static readonly IPathLore appStackPathLore = new AppStackPathLore();

        public static DesktopPolicy GetDesktopPolicyFromAppStack()
        {
            return T.Self.XmlDeserializeObject<DesktopPolicy>(appStackPathLore.GetPath(SpecialPath.PolicyPath));
        }

        /// <summary>
        /// Reads CVDObject-Macros.xml again on each call instead of reusing an earlier result.
        /// </summary>
        public static IMacroExpander GetMacroExpanderFromAppStack()
        {
            return new MacroExpanderLogic(GetMacroExpansionsFromAppStack());

        }

        public static List<MacroExpansion> GetMacroExpansionsFromAppStack()
        {
            var macroExpansionsPath = PathUtils.FullPath(new[] { appStackPathLore.GetPath(SpecialPath.CurrentLogBookPath), "ContainerCharacteristics", "CVDObject-Macros.xml" });
            return T.Self.XmlDeserializeObject<List<MacroExpansion>>(macroExpansionsPath);
        }

        public static ContainerCharacteristics GetContainerCharacteristicsFromAppStack()
        {
            var containerCharacteristicsPath = PathUtils.FullPath(new[] { appStackPathLore.GetPath(SpecialPath.CurrentLogBookPath), "ContainerCharacteristics", "CVDObject-Characteristics.xml" });
            return T.Self.XmlDeserializeObject<ContainerCharacteristics>(containerCharacteristicsPath);
        }
    }
}
