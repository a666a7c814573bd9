/*
 * Copies the policy file from the program directory to the special policy path. The source file
 * name is taken from the destination path's file name.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Service {
	public static class PolicyPlacer {
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(PolicyPlacer));

		public static void CopyDefaultPolicyToDataDir() {
			try {
				var destWindowsSearchPolicyFileName = T.Self.GetPathLore().GetPath(SpecialPath.PolicyPath);
				var windowsSearchPolicyFilePath = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.ProgramDir), PathUtils.FileName(destWindowsSearchPolicyFileName));
				T.Self.GetWin32FileSystem().CopyFile(windowsSearchPolicyFilePath, destWindowsSearchPolicyFileName, false);
			}
			catch (Exception ex) {
				// The failure is logged and then rethrown, so callers still receive the original
				// exception.
				logger.WarnFormat("Copy Default Policy To WVI failed (error: {0}), ", ex.Message);
				throw;
			}
		}
	}
}
