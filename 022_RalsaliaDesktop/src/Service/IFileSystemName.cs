/*
 * Describes a path as a name with its parts, parent and delimiter. ResetNameParts takes a new path
 * for those parts, and the RVA helpers translate between logical paths and targets.
 */
#region

using System.Management;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

#endregion

namespace Ralsalia.Desktop.Service
{
	public interface IFileSystemName
	{
		string Name { get; }

		string Log { get; }

		char NameSegmentDelimiter { get; }

		void ResetNameParts(string path);

		string[] NameParts { get; }

		string Parent { get; }

		string[] ParentParts { get; }

		string FileStaleName { get; }

		string GetRvaTarget(uint rva);

		ManifestRva TryCreateRva(string logicalPath);

		/// <summary>
		/// for use by ManifestsCorrectionCoordinator ONLY
		/// </summary>
		bool RuleIsCompromised { get; set; }

		string UpdateTemporaryStaleName();
	}
}
