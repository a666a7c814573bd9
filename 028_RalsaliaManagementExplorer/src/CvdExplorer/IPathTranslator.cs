/*
 * Declares a mapping from a path to a string key paired with the file accessor that should serve
 * it.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Explorer.Cache;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.UserProfiles;

namespace Ralsalia.Management.Explorer.CvdExplorer
{
	public interface IPathTranslator
	{
		KeyValuePair<string, IExplorerFileAccessor> TranslatePath(string path);
	}
}
