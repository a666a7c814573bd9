/*
 * Carries the service's reports: policy, activation and service status, streaming state, page-file
 * state per drive, per-process I/O start and finish, and branch-cache results keyed by process id.
 */
#region

using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

#endregion

namespace Ralsalia.Desktop.Service
{
	public interface IServiceClient
	{
		void SetPolicy(DesktopPolicy policy);

		void SetMachineActivatedState(ActivationState state);

		void SetDesktopServiceStatus(DesktopServiceStatus status);

		void DeactivatedStatus();

		/// <summary>
		/// UpdateStreamingState comes in two forms: one takes a native pointer to drive letters,
		/// the other an array of local paths.
		/// </summary>
		void UpdateStreamingState(IntPtr driveLetters);

		void UpdateStreamingState(string[] localPaths);

		void PageFileNotEmpty(string driveLetter);

		void PageFileEmpty(string driveLetter);

		void ProcessIOStarted(uint pid);

		void ProcessIOFinished(uint pid);

		void SetBranchCacheCalculationResult(uint pid, string path, DesktopBranchCacheState desktopBranchCacheState);

		void HashDigestReady(uint pid, uint bytesPerSlice);

		void SetBranchCacheCalculationNotNeeded(uint pid);
	}
}
