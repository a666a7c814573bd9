/*
 * Identity path translator: each path maps to itself, paired with the single accessor given at
 * construction.
 */
using System.Collections.Generic;

namespace Ralsalia.Management.Explorer.CvdExplorer
{
	public class AdminPathTranslator : IPathTranslator
	{
		readonly IExplorerFileAccessor accessor;

		public AdminPathTranslator(IExplorerFileAccessor accessor)
		{
			this.accessor = accessor;
		}

		public KeyValuePair<string, IExplorerFileAccessor> TranslatePath(string path)
		{
			return new KeyValuePair<string, IExplorerFileAccessor>(path, accessor);
		}
	}
}
