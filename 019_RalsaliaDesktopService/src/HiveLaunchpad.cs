/*
 * Counts completed downloads of each hive by file name and reports a hive for revival when its
 * count reaches the number expected for the current desktop state. OnDownloadItemComplete can swap
 * in a ported cache path, checks revival and returns a normalized path or null.
 * VerifyAllHivesArrived checks that every base image hive reached the expected count, and
 * ClearState resets the counts between runs.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using T = Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
	public class HiveLaunchpad : IHiveLaunchpad
	{
		private readonly ILogger logger = LogFactory.GetLogger(typeof(HiveLaunchpad));

		private IMarquee marquee = T.Self.GetMarquee();
		private IPathLore paths = T.Self.GetPathLore();
		private IBeeKeeper beeKeeper = T.Self.CreateBeeKeeper();
		private IContainer container = T.Self.GetContainer();
		/// <summary>
		/// Keyed by file name only, ignoring case, so copies of one hive from different images and
		/// folders add to a single count.
		/// </summary>
		private Dictionary<string, int> completedHivesCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		public void OnDownloadItemComplete(string logicalPath, out string logicalHiveToRevive)
		{
			logger.VerboseFormat("OnDownloadItemComplete logicalPath={0}", logicalPath);

			string portedCacheLogicalPath;
			if (T.Self.PortStagingAreaHiveCacheIfNeeded(logicalPath, out portedCacheLogicalPath))
			{
				logicalPath = portedCacheLogicalPath;
			}

			// The out value stays null unless this completion is the one that makes the hive
			// ready.
			logicalHiveToRevive = null;
			if (!NeedsRevival(logicalPath))
			{
				return;
			}

			logger.TraceFormat("Revival Needed: logicalPath={0}", logicalPath);
			logicalHiveToRevive = NormalizeHivePath(logicalPath);
		}

		public void VerifyAllHivesArrived()
		{
			bool hiveMissing = false;
			foreach (var hive in beeKeeper.GetBaseImageHivePaths())
			{
				// The |= keeps the loop running past the first missing hive, so every hive is
				// checked and logged before the throw.
				hiveMissing |= VerifyHiveArrived(hive);
			}

			if (hiveMissing)
			{
				throw new FailedToVerifyArrivalOfAllHives();
			}
		}

		/// <summary>
		/// Returns true when the hive is missing or incomplete, which is the opposite of what the
		/// name suggests.
		/// </summary>
		private bool VerifyHiveArrived(string hive)
		{
			var filename = PathUtils.FileName(hive);
			if (!completedHivesCount.ContainsKey(filename))
			{
				logger.WarnFormat("Hive {0} was not merged properly", hive);
				return true;
			}

			if (completedHivesCount[filename] != ExpectedHiveCountForRevival())
			{
				logger.WarnFormat("Hive {0} was not merged properly, completed {1} hives, expected {2} hives", hive, completedHivesCount[filename], ExpectedHiveCountForRevival());

				return true;
			}

			return false;
		}

		private string NormalizeHivePath(string path)
		{
			// During Rebase, an image-cache copy is reported under the normal hive path it stands
			// for.
			if (marquee.State == DesktopState.Rebase &&
				IsInImageCache(path))
			{
				return ImageCachePathToNormalHivePath(path);
			}

			return path;
		}

		private bool IsInImageCache(string path)
		{
			return PathUtils.IsSubDirectory(paths.GetPath(SpecialPath.ImageCachePath), path);
		}

		public void ClearState()
		{
			logger.TraceFormat("ClearState: clearing hives count dictionary");
			completedHivesCount.Clear();
		}

		private bool NeedsRevival(string path)
		{
			if (!IsRevivedHive(path))
			{
				return false;
			}

			// An equality test, not at-least, so revival fires once, on the completion that
			// reaches the count. Only hives that pass IsRevivedHive are counted.
			return CompletedHive(path) == ExpectedHiveCountForRevival();
		}

		private int CompletedHive(string path)
		{
			logger.DebugFormat("Completed Hive: {0}", path);

			var filename = PathUtils.FileName(path);
			if (!completedHivesCount.ContainsKey(filename))
			{
				completedHivesCount[filename] = 1;
			}
			else
			{
				completedHivesCount[filename]++;
			}
			
			return completedHivesCount[filename];
		}

		private bool IsRevivedHive(string path)
		{
			if (IsBaseImageHive(path))
			{
				return true;
			}

			if (marquee.State == DesktopState.Migration && IsCvdHivePath(path))
			{
				return true;
			}

			if (marquee.State != DesktopState.Rebase)
			{
				return false;
			}

			// While we're committing a new bi we'll try to revive hives in the image cache even if they're not
			// pvd hives (that's what the app layers live in).
			return ContainerLore.HasOldBi(container) && IsHivePathInImageCache(path);
		}

		private bool IsCvdHivePath(string realPath)
		{
			var hashSet = new HashSet<string>(beeKeeper.GetCvdHivePaths(), StringComparer.OrdinalIgnoreCase);
			return hashSet.Contains(realPath);
		}

		/// <summary>
		/// Drops the first folder inside the image cache and checks whether the remaining path is a
		/// base image hive.
		/// </summary>
		private bool IsHivePathInImageCache(string path)
		{
			if (!IsInImageCache(path))
			{
				return false;
			}

			string normalPath = ImageCachePathToNormalHivePath(path);
			if (normalPath == null)
			{
				return false;
			}

			return IsBaseImageHive(normalPath);
		}

		private bool IsBaseImageHive(string realPath)
		{
			var hashSet = new HashSet<string>(beeKeeper.GetBaseImageHivePaths(), StringComparer.OrdinalIgnoreCase);
			return hashSet.Contains(realPath);
		}

		private int ExpectedHiveCountForRevival()
		{
			// The PendingReboot flag is cleared, so Rebase combined with PendingReboot still
			// counts as Rebase. For any other state the count is 0, and since a count is at least
			// 1, revival never fires.
			DesktopState noOffline = marquee.State & ~DesktopState.PendingReboot;

			switch (noOffline)
			{
				case DesktopState.Restore:
					return 1;

				case DesktopState.Rebase:
					return ExpectedHiveCountForRebase();

				case DesktopState.DownloadImage:
				case DesktopState.Provisioning:
					return ExpectedHiveCountForDownloadImage();

				case DesktopState.LiveAppDelivery:
					return ExpectedHiveCountForLiveAppDelivery();

				case DesktopState.Migration:
					return 1;

				default:
					return 0;
			}
		}

		/// <summary>
		/// Example: 3 pending layers plus an old bi with 2 actual layers gives 2 + 3 + 1 + 2 = 8.
		/// </summary>
		private int ExpectedHiveCountForRebase()
		{
			int expectedCount = 2;
			if (container.ServerCvd.PendingLayers != null)
			{
				expectedCount += container.ServerCvd.PendingLayers.Length;
			}

			if (ContainerLore.HasOldBi(container))
			{
				expectedCount++;
				if (container.ServerCvd.ActualLayers != null)
				{
					expectedCount += container.ServerCvd.ActualLayers.Length;
				}
			}

			return expectedCount;
		}

		private int ExpectedHiveCountForDownloadImage()
		{
			int expectedCount = 1;

			if (container.ServerCvd.PendingLayers != null)
			{
				expectedCount += container.ServerCvd.PendingLayers.Length;
			}

			return expectedCount;
		}

		private int ExpectedHiveCountForLiveAppDelivery()
		{
			return container.ServerCvd.PendingLayers.Length;
		}

		private string ImageCachePathToNormalHivePath(string path)
		{
			// The path must start with the image cache path, which callers check with
			// IsInImageCache first. Example: cache\img\Windows\SYSTEM becomes img\Windows\SYSTEM,
			// then Windows\SYSTEM, which is passed to VolumizePath.
			var relativeToSuspend = PathUtils.RemoveFrontSlash(path.Substring(paths.GetPath(SpecialPath.ImageCachePath).Length));
			if (relativeToSuspend.Length == 0) // We were passed the actual cache folder:
			{
				return null;
			}

			string noSubFolder = RemoveFirstSubFolder(relativeToSuspend);
			if (noSubFolder == null)
			{
				return null;
			}

			return PathUtils.VolumizePath(noSubFolder);
		}

		private string RemoveFirstSubFolder(string path)
		{
			// Example: "img\Windows" gives "Windows". "img" and "img\" both give null.
			int index = path.IndexOf('\\');
			if (index == -1)
			{
				return null;
			}

			string noSubFolder = PathUtils.RemoveFrontSlash(path.Substring(index));
			if (noSubFolder.Length == 0)
			{
				return null;
			}
			return noSubFolder;
		}
	}
}
