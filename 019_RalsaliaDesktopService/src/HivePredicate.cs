/*
 * Decides, for manifest nodes, whether a node is a base image hive file. A looser check also
 * accepts the image cache folder and everything under it or under the V2 hive cache. The hive path
 * set is filled once at construction and compared without regard to case.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using T = Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
	public class HivePredicate : IHivePredicate
	{
		/// <summary>
		/// Fixed after the constructor, so hive paths the bee keeper reports later are not seen.
		/// </summary>
		private HashSet<string> hivePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private string imageCachePath = T.Self.GetPathLore().GetPath(SpecialPath.ImageCachePath);

		public HivePredicate()
		{
			var beeKeeper = T.Self.CreateBeeKeeper();
			var paths = beeKeeper.GetBaseImageHivePaths();
			foreach (var path in paths)
			{
				hivePaths.Add(path);
			}
		}

		public bool IsBaseImageHiveWithCache(ManifestNode node)
		{
			// We don't want to change the dir size or time, so we'll downlod it as is
			if (IsImageCacheDir(node))
			{
				return true;
			}

			if (IsInImageCache(node.Path))
			{
				return true;
			}

			// Cache entries have been accepted above; outside the cache, only file nodes can match
			// a hive path.
			if (node.Type != EntryType.File)
			{
				return false;
			}

			return hivePaths.Contains(node.Path);
		}

		private bool IsImageCacheDir(ManifestNode node)
		{
			return node.Type == EntryType.Directory &&
				string.Compare(node.Path, imageCachePath, StringComparison.OrdinalIgnoreCase) == 0;
		}

		public bool IsBaseImageHive(ManifestNode node)
		{
			if (node.Type != EntryType.File)
			{
				return false;
			}

			return hivePaths.Contains(node.Path);
		}

		private bool IsInImageCache(string path)
		{
			// Matches anything under the image cache folder or any path the V2 hive cache check
			// accepts.
			return PathUtils.IsSubDirectory(imageCachePath, path) || T.Self.IsInV2HiveCache(path);
		}
	}
}
