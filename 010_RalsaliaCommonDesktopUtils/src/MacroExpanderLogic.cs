/*
 * Expands a path by substituting one macro's values, working entirely in lower case. The first
 * macro in list order whose name occurs in the path is replaced by each of its values, giving one
 * path per value; a path with no macro comes back alone.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common.DesktopUtils
{
    public class MacroExpanderLogic : IMacroExpander
    {
        private readonly List<MacroExpansion> macros;

        public MacroExpanderLogic(List<MacroExpansion> macros)
        {
            this.macros = macros;
        }

        public String[] Expand(String s)
        {
            return ExpandMultipleMacros(s.ToLowerInvariant());
        }

        public List<MacroExpansion> MacroDictionary
        {
            get { return macros; }
        }

        private String[] ExpandMultipleMacros(String lowerPath)
        {
            foreach (var expansion in macros)
            {
                if (lowerPath.Contains(expansion.Name.ToLowerInvariant()))
                {
                    return ExpandMacro(lowerPath, expansion);
                }
            }
            return new[] { lowerPath };
        }

        private String[] ExpandMacro(String lowerPath, MacroExpansion macroExpansion)
        {
            // Null Values yields no paths; every occurrence of the name is replaced, so %m%\a with
            // values C: and D: gives c:\a and d:\a.
            if (macroExpansion.Values == null) return new string[0];
            var retValPaths = new List<String>();
            foreach (var expansionValue in macroExpansion.Values)
            {
                var expandedPath = lowerPath.Replace(macroExpansion.Name.ToLowerInvariant(), expansionValue.ToLowerInvariant());
                retValPaths.Add(expandedPath);
            }
            return retValPaths.ToArray();
        }
    }
}
