/*
 * Supplies the filter sieve with an expander that returns each pattern unchanged and offers no
 * macros.
 */
using System.Collections.Generic;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.SerializedObjects;

namespace RegDiff
{
	class RegMacroExpander : IMacroExpander
	{
		public string[] Expand(string s)
		{
			return new string[] { s };
		}

		public List<MacroExpansion> MacroDictionary
		{
			get { return new List<MacroExpansion>(); }
		}
	}
}
