using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Ranks files by whether the policy's streaming sieve covers them.
    /// </summary>
    public class PathStreamingConductor : IStreamingConductor
    {
		ISieve sieve;
        public PathStreamingConductor(IMacroExpander macroExpander)
        {
            sieve = Self.CreateMachineAreaSieve(Self.GetContainer().Policy, macroExpander, MachineSieveType.StreamingPriority);
        }

		/// <summary>
		/// Is in sieves which are defined in policy
		/// </summary>
		/// <param name="fileEntry"></param>
		/// <returns>Medium file priority if is included in sieves. Zero otherwise</returns>
    	public uint GetFilePriority(FileEntry fileEntry)
    	{
			var dirPath = PathUtils.DirName(fileEntry.Path);
			var fileName = PathUtils.FileName(fileEntry.Path);

			// Files outside the sieve get LOW and files inside get MEDIUM. No other value is
			// returned.
			if (sieve.IsFileNotInSieve(dirPath, fileName))
			{
				return (uint)StreamingPriorityEnum.LOW;
			}

    	    return (uint) StreamingPriorityEnum.MEDIUM;
    	}
    }
}
