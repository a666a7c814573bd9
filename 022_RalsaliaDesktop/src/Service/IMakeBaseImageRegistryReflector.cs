#region

using System.Management;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

#endregion

namespace Ralsalia.Desktop.Service
{
	public interface IMakeBaseImageRegistryReflector
	{
		/// <summary>
		/// Removes the branch reflector key or replaces it with the default value if it smartly determines
		/// that this is needed
		/// </summary>
		void ProcessBranchReflectorKey();

		/// <summary>
		/// Logs the final registry override state.
		/// </summary>
		void LogFinalRegOverrideState();
	}
}
