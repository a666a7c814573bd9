/*
 * Serves explorer reads against the archived versions of a Cvd. Each operation mounts the Cvd
 * volume's dedup file system and dedup index, builds a Cvd accessor from them and works on its
 * machine file system. It then resolves the requested image version to an archive. Listings, file
 * info and entry types come from that archive's manifest through the shared caching manifest
 * fetcher, profile lists come through the shared profile cache, and file contents are opened
 * through the explorer task observer. When a user SID is given, listings hide entries whose EFS
 * user list excludes it, and file info or file reads for such entries raise a permission fault.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Events;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.UserProfiles;
using ManagementEnvironment = Ralsalia.Server.Common.Management.Server.Server.ManagementEnvironment;

namespace Ralsalia.Management.Explorer.CvdExplorer
{
	public class ExplorerFileAccessor : IExplorerFileAccessor
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof (ExplorerFileAccessor));

		private readonly ICvdAccessorCreator accessorCreator;

		public ExplorerFileAccessor(ICvdAccessorCreator accessorCreator)
		{
			this.accessorCreator = accessorCreator;
		}

		/// <summary>
		/// Mounts the same way GetCvdFileSystem does. It then enriches every archived version of
		/// the machine file system with extended info, using a fresh server environment.
		/// </summary>
		public IList<ExtendedArchiveInfo> GetCvdArchives(Pvd cvd)
		{
			var fileSystem = ManagementEnvironment.GetVolumeMounter().MountDedupFileSystem(cvd.Volume);

			var dedupIndex = ManagementEnvironment.GetVolumeMounter().MountDedupIndex(cvd.Volume);

			var accessor = accessorCreator.CreateCvdAccessor(cvd, cvd.Volume, fileSystem, dedupIndex);

			var machineFileSystem = accessor.MachineFileSystem;

			var extendedArchiveInfoFetcher = new ExtendedArchiveInfoFetcher(ManagementEnvironment.CreateServerEnvironment());

			return extendedArchiveInfoFetcher.GetExtendedInfo(machineFileSystem.GetArchivedVersions(), machineFileSystem);
		}

		/// <summary>
		/// Opens the resolved archive and reads its profile list, taken from the profile cache when
		/// present. Returns null when the archive has no cvd.info file.
		/// </summary>
		public IList<ExtendedUserProfileInfo> GetUserProfileInfos(Pvd cvd, ImageVersion version)
		{
			var ffs = GetCvdFileSystem(cvd);

			var archiveInfo = ResolveArchiveInfo(ffs, version);
			var cvdFileSystem = ffs.GetArchiveOpener(archiveInfo);

			var profileInfos = GetUserProfiles(cvd, version, cvdFileSystem);

			return profileInfos;
		}

		public ArchiveInfo ResolveArchiveInfo(Pvd cvd, ImageVersion version)
		{
			var ffs = GetCvdFileSystem(cvd);

			return ResolveArchiveInfo(ffs, version);
		}

		public DirContentsWithArchiveInfo GetDirectoryContents(Pvd cvd, ImageVersion version, string path, string userSid)
		{
			var ffs = GetCvdFileSystem(cvd);

			var archiveInfo = ResolveArchiveInfo(ffs, version);
			var cvdFileSystem = ffs.GetArchiveOpener(archiveInfo);

			var accessor = ExplorerEnvironment.CachingManifestFetcher.FetchManifest(cvdFileSystem);

			// The path is normalised by TrimPath before the manifest lookup, and the listing is
			// then filtered for the user SID.
			return FilterDirectoryContents(accessor.GetDirectoryContents(cvd, archiveInfo, TrimPath(path)), userSid);
		}

		public IFileStream OpenFileStream(Pvd cvd, ImageVersion version, string path, string userSid)
		{
			var ffs = GetCvdFileSystem(cvd);

			var archiveInfo = ResolveArchiveInfo(ffs, version);

			// Reads use the combined archive opener, and its FileOpener also supplies the
			// manifest.
			var combinedArchiveOpener = ffs.GetCombinedArchiveOpener(archiveInfo);

			var cvdPath = TrimPath(path);

			var accessor = ExplorerEnvironment.CachingManifestFetcher.FetchManifest(combinedArchiveOpener.FileOpener);

			var fileInfo = accessor.GetFileInfo(cvd, archiveInfo, cvdPath);

			// The EFS check runs before any data is opened, so an excluded user never gets a
			// stream.
			CheckEfsRightForFile(cvd, path, userSid, fileInfo);

			// When the file info names a Source, the data is read from that base image instead.
			// The base image is looked up in storage, its file system is mounted from the same
			// volume, and it is paired with this Cvd's dedup index.
			if (fileInfo.Source.HasValue)
			{
				var baseImage = ManagementEnvironment.Storage.RunQuery(s => ManagementEnvironment.CreateServerEnvironment().CommonStorageOperations.GetBaseImage(s, fileInfo.Source.Value));

				var baseImageFileSystem = MountingUtils.MountBiFileSystem(ManagementEnvironment.GetVolumeMounter().MountDedupFileSystem(cvd.Volume), baseImage.GetImageIdentifier());

				combinedArchiveOpener = new CombinedFileOpener(baseImageFileSystem, ffs.GetDedupIndex());
			}

			// The manifest's data signature is passed along with the trimmed path. A null stream
			// is reported as path not found, quoting the untrimmed path.
			var fileStream = ManagementEnvironment.CreateExplorerTaskObserver()
				.OpenFileRead(cvd.PvdId, combinedArchiveOpener, cvdPath, fileInfo.DataSignature);

			if (fileStream == null)
			{
				throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(cvd.PvdId,
					ServerEventMajorCode.ExplorerFileRead, ServerEventMinorCode.ExplorerPathNotFound, path));
			}

			return fileStream;
		}

		public ManagementFileInfo GetFileInfo(Pvd cvd, ImageVersion version, string path, string userSid)
		{
			var ffs = GetCvdFileSystem(cvd);

			var archiveInfo = ResolveArchiveInfo(ffs, version);
			var cvdFileSystem = ffs.GetArchiveOpener(archiveInfo);

			var accessor = ExplorerEnvironment.CachingManifestFetcher.FetchManifest(cvdFileSystem);

			var cvdPath = TrimPath(path);

			var fileInfo = accessor.GetFileInfo(cvd, archiveInfo, cvdPath);

			// A listing drops excluded entries without error, but a single-file request from an
			// excluded user fails with permission denied.
			CheckEfsRightForFile(cvd, path, userSid, fileInfo);

			return fileInfo;
		}

		public EntryType GetEntryType(Pvd cvd, ImageVersion version, string path, string userSid)
		{
			var ffs = GetCvdFileSystem(cvd);

			var archiveInfo = ResolveArchiveInfo(ffs, version);
			var cvdFileSystem = ffs.GetArchiveOpener(archiveInfo);

			var accessor = ExplorerEnvironment.CachingManifestFetcher.FetchManifest(cvdFileSystem);

			var cvdPath = TrimPath(path);

			// No EFS check is made here, so the entry type is returned whatever the user SID.
			return accessor.GetEntryType(cvd, archiveInfo, cvdPath);
		}

		private static List<ExtendedUserProfileInfo> GetUserProfiles(Pvd cvd, ImageVersion version, IFileOpener cvdFileSystem)
		{
			// A cache hit skips opening cvd.info entirely.
			var profileInfos = ExplorerEnvironment.ProfileInfoCache.Get(cvd.PvdId, version);

			if (profileInfos == null)
			{
				// A missing cvd.info returns null and caches nothing, so the next call reads it
				// again.
				using (var userProfileStream = cvdFileSystem.OpenFileRead(new FileProperties { path = "cvd.info", type = FileType.MANIFEST_FILE }))
				{
					if (userProfileStream == null)
					{
						return null;
					}

					var cvdInfoBuffer = ArrayAllocator<byte>.Allocate(userProfileStream.Length);

					// The whole file is read, over as many calls as needed. Files of 2 GB or more
					// would not fit the int count.
					userProfileStream.ReadFully(cvdInfoBuffer, (int)userProfileStream.Length);

					var serializer = new CvdObjectsSerializer();

					profileInfos = serializer.Deserialize(cvdInfoBuffer).ExtendedProfileInfos;

					// The cache weight is the buffer length, so a 65,536-byte cvd.info counts
					// 65,536 bytes against the profile cache budget.
					ExplorerEnvironment.ProfileInfoCache.Add(cvd.PvdId, version, profileInfos, cvdInfoBuffer.Length);
				}
			}

			return profileInfos;
		}

		private IFlatteningFileSystem GetCvdFileSystem(Pvd cvd)
		{
			var fileSystem = ManagementEnvironment.GetVolumeMounter().MountDedupFileSystem(cvd.Volume);

			var dedupIndex = ManagementEnvironment.GetVolumeMounter().MountDedupIndex(cvd.Volume);

			var accessor = accessorCreator.CreateCvdAccessor(cvd, cvd.Volume, fileSystem, dedupIndex);

			return accessor.MachineFileSystem;
		}

		/// <summary>
		/// A null version selects no archive and yields null rather than a fault. Otherwise the
		/// first archived version equal to the request is returned. If none matches, a fault is
		/// thrown, and that fault carries no Cvd id.
		/// </summary>
		private static ArchiveInfo ResolveArchiveInfo(IFlatteningFileSystem ffs, ImageVersion version)
		{
			if (version == null)
			{
				return null;
			}

			var manifests = ffs.GetArchivedVersions();

			foreach (var archiveInfo in manifests)
			{
				if (archiveInfo.Version.Equals(version))
				{
					return archiveInfo;
				}
			}

			logger.DebugFormat("Version {0} is no longer available", version);

			throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(ServerEventMajorCode.ExplorerArchiveNotFound, ServerEventMinorCode.ExplorerArchiveNotFoundIndex));
		}

		private static string TrimPath(string path)
		{
			return path.TrimTrailingBackSlash().TrimBackSlashFromStart();
		}

		private static DirContentsWithArchiveInfo FilterDirectoryContents(DirContentsWithArchiveInfo fullContents, string sid)
		{
			// A null SID means no filtering, so the listing is returned unchanged.
			if (sid == null)
			{
				return fullContents;
			}

			var forDeletion = new List<int>();

			for (int i = 0; i < fullContents.Contents.Count; i++)
			{
				// Directories are never filtered. A non-directory entry is dropped only when its
				// EFS user list exists and lacks the SID, so an entry with a null list stays
				// visible to everyone.
				if (fullContents.Contents[i].GetType() != typeof(ManagementDirectoryInfo))
				{
					var efs = fullContents.Contents[i].EfsUsers;

					if (efs != null && !efs.Contains(sid))
					{
						forDeletion.Add(i);
					}
				}
			}

			// With nothing to drop, the original object is returned without copying.
			if (forDeletion.Count == 0)
			{
				return fullContents;
			}

			// Kept entries keep their order. For example, with 5 entries and indices 1 and 3
			// dropped, entries 0, 2 and 4 fill a list sized 5 - 2 = 3.
			var newContents = new List<ManagementFileSystemElementInfo>(fullContents.Contents.Count - forDeletion.Count);

			for (int i = 0; i < fullContents.Contents.Count; i++)
			{
				if (!forDeletion.Contains(i))
				{
					newContents.Add(fullContents.Contents[i]);
				}
			}

			return new DirContentsWithArchiveInfo(fullContents.ArchiveInfo, newContents);
		}

		private static void CheckEfsRightForFile(Pvd cvd, string path, string userSid, ManagementFileSystemElementInfo fileInfo)
		{
			// The check applies only when both a SID and an EFS user list are present. A null list
			// means the file is not restricted.
			if (userSid != null && fileInfo.EfsUsers != null && !fileInfo.EfsUsers.Contains(userSid))
			{
				throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(cvd.PvdId,
					ServerEventMajorCode.ExplorerFileRead, ServerEventMinorCode.ExplorerPermissionDenied, path));
			}
		}
	}
}
