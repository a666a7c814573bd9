/*
 * Expands a string into an array of strings and exposes the list of MacroExpansion entries as
 * MacroDictionary.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common.DesktopUtils
{
    public interface IMacroExpander
    {
        string[] Expand(string s);
        List<MacroExpansion> MacroDictionary { get; }
    }
}
