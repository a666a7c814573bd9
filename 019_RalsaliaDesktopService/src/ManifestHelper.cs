using System;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;
using System.IO;

namespace Ralsalia.Desktop.Service
{
	public class ManifestHelper
	{
		static ILogger logger = LogFactory.GetLogger(typeof (ManifestHelper));

		/// <summary>
		/// adds a path (volume shold be present), represnting a file, 
		/// as a file entry in the manifest, implicitely and explicitely
		/// creating containers to add it to
		/// </summary>
		public static FileEntry AddFileToManifest(IManifest manifest, string path)
		{
			return (FileEntry) AddEntryToManifest(manifest, path, EntryType.File);
		}

		/// <summary>
		/// adds a path (volume shold be present), represnting a directory, 
		/// as a dir entry in the manifest, implicitely and explicitely
		/// creating containers to add it to
		/// </summary>
		public static DirectoryEntry AddDirToManifest(IManifest manifest, string path)
		{
			return (DirectoryEntry) AddEntryToManifest(manifest, path, EntryType.Directory);
		}

		/// <summary>
		/// adds a path (volume shold be present), 
		/// as a node entry in the manifest, implicitely and explicitely
		/// creating containers to add it to
		/// </summary>
		public static ManifestNode AddEntryToManifest(IManifest manifest, string path, EntryType type)
		{
			// Splits on both backslash and colon, so "C:\a\b.txt" becomes C, a and b.txt and the
			// volume name has no colon.
			var segments = path.Split(new char[]{Path.DirectorySeparatorChar, Path.VolumeSeparatorChar}, StringSplitOptions.RemoveEmptyEntries);
			var volumeName = segments[0];
			var leafName = segments[segments.Length - 1];

			// add volume if not present ...
			EntryContainer currentParent = AddVolumeToManifest(manifest, volumeName);

			// A path of a bare volume returns the volume entry itself, whatever type was asked
			// for.
			if (segments.Length == 1)
			{
				return currentParent;
			}

			// add dirs if not present ...
			for (var i = 1; i < segments.Length - 1; i++)
			{
				currentParent = AddDirectoryToNode(currentParent, segments[i]);
			}

			// add endpoint ...
			return AddLeafEntry(currentParent, leafName, type);
		}

		public static VolumeEntry AddVolumeToManifest(IManifest manifest, string volumeName)
		{
			// The cast assumes a node found under the volume name is a volume entry.
			var volumeEntry = (VolumeEntry) manifest.GetNode(volumeName);

			if (null == volumeEntry)
			{
				volumeEntry = manifest.AddVolume(volumeName);
			}

			return volumeEntry;
		}

		public static DirectoryEntry AddDirectoryToNode(EntryContainer parent, string name)
		{
			var dirEntry = (DirectoryEntry) parent.GetEntry(name);

			if (dirEntry != null)
			{
				return dirEntry;
			}

			dirEntry = parent.AddDirectoryEntry(name);

			return dirEntry;
		}

		public static ManifestNode AddLeafEntry(EntryContainer currentParent, string fileName, EntryType type)
		{
			switch (type)
			{
				case EntryType.Directory:
					return currentParent.AddDirectoryEntry(fileName);
				case EntryType.File:
					// will fail if alreay present
					return currentParent.AddFileEntry(fileName);
				default:
					throw new ArgumentException("Invalid node type:" + type);
			}
		}

		/// <summary>
		/// determines if the given path is of a volume, i.e. "C:\\"
		/// </summary>
		public static bool IsVolume(String path)
		{
			// Needs at least two characters. Both "C:" and "C:\" count as a volume.
			return ((path.Length <= 3) && (path[1] == Path.VolumeSeparatorChar));
		}

		/// <summary>
		/// Skips deleted nodes, files whose content is IMAGE, and hard-link slaves, because their
		/// data is not downloaded.
		/// </summary>
		public static bool NotDownloadNode(ManifestNode node)
		{
			return IsDeleteNode(node) || FileWithoutContent(node) || FileIsSlave(node);
		}

		private static bool IsDeleteNode(ManifestNode node)
		{
			return (node.Operation == ManifestOperation.Delete);
		}

		private static bool FileWithoutContent(ManifestNode node)
		{
			return (node.Type == EntryType.File) && (node.Content == ManifestContent.Data);
		}

		private static bool FileIsSlave(ManifestNode node)
		{
			var manifestCatalog = T.Self.GetManifestCatalog();
		    // With no delta hard-link bouncer, no file is treated as a slave.
		    if(manifestCatalog.DeltaHardLinkBouncer == null)
		    {
		        return false;
		    }

			if (node.Type != EntryType.File)
			{
				return false;
			}

			if (manifestCatalog.DeltaHardLinkBouncer.IsHardLinkSlave(node.Path))
			{
				logger.VerboseFormat("File {0} is slave, pruning from download manifest", node.Path);
				return true;
			}

			return false;
		}
	}
}
