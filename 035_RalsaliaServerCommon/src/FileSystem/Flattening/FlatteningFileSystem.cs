/*
 * Manages a root of numbered layer directories plus a "tmp" staging folder. Commit turns tmp into
 * a new numbered layer, and flattening folds the layers nearer the front of the sorted list into
 * the entry behind them until at most one non-archive layer is left. For each pair of layers it
 * first applies the work layer's deletion list to the base, then replaces the base's .bi folder,
 * then moves or merges every file and subfolder, then moves any .archive marker and removes the
 * work directory. An archive is an empty file under "<layer>\.archive" whose name is the
 * ArchiveInfo text, added or dropped as ArchiveManager decides. Readers get
 * LayeredFileSystem-based openers, staging areas and dedup indexes, either over all layers or
 * pinned to one archive's layer.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Randomness;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.Environments;

#endregion

namespace Ralsalia.Server.Common.FileSystem.Flattening
{
	public class FlatteningFileSystem : IFlatteningFileSystem, IFlatteningFileSystemArchiveStriper, IDeleteMarkerSupplier
	{
		/// <summary>
		/// Per-layer name of the deletion list at the layer root; also the file name passed to
		/// PathUtils.GetTempPath for the delete-marker list.
		/// </summary>
		public const String DeletionListFilename = "delList";
		/// <summary>
		/// Root-level file names in a layer that FlattenFile never carries into the base layer (see
		/// IsSpecialFile).
		/// </summary>
		public const String DeletionListFilenameMergedTmp = "delListMergedTmp";
		public const String SpecialFolderPrefix = ".";
		/// <summary>
		/// Name of the lowest layer; a negative file flattened into this layer is deleted instead
		/// of moved.
		/// </summary>
		public const String FirstVer = "0";
		private const String DeletionListProcessState = "delListProcessState";
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(FlatteningFileSystem));
		/// <summary>
		/// Shared counters; ArchiveAboutToRun is raised on commits and archive removals and lowered
		/// on archive creation and on each flattening step while above zero.
		/// </summary>
		private static readonly StatManager<CounterNames> statManager = StatManager<CounterNames>.Instance;
		/// <summary>
		/// Location of the delete-marker list, built once from the temp path of
		/// DeletionListFilename and used by both marker accessors.
		/// </summary>
		private readonly FileProperties delListProperties;

		/// <summary>
		/// Sub-root inside the global file system; null or empty means the layers live directly at
		/// the global root.
		/// </summary>
		private readonly String root;
		private readonly IFileSystem underlyingFileSystem;
		private readonly IDedupIndex underlyingDedupIndex;
		private readonly IServerCommonEnvironment serverCommonEnvironment;
		private readonly IFileSystem globalFileSystem;
		private readonly IDedupIndex globalDedupIndex;
		/// <summary>
		/// Handed through unchanged to every LayeredStagingArea this class creates.
		/// </summary>
		private readonly Volume volume;

		public FlatteningFileSystem(IServerCommonEnvironment serverCommonEnvironment, IFileSystem globalFileSystem,
			IDedupIndex globalDedupIndex, String root, Volume volume)
		{
			this.serverCommonEnvironment = serverCommonEnvironment;
			this.globalFileSystem = globalFileSystem;
			this.globalDedupIndex = globalDedupIndex;
			this.root = root;
			this.volume = volume;
			// With a root, both the file system and the dedup index are mounted views scoped to
			// it, so every layer path in this class is relative to that root.
			this.underlyingFileSystem = String.IsNullOrEmpty(root) ? globalFileSystem : new MountedFileSystem(globalFileSystem, root);
			this.underlyingDedupIndex = String.IsNullOrEmpty(root) ? globalDedupIndex : new MountedDedupIndex(globalDedupIndex, root);
			// The path comes from PathUtils.GetTempPath, not from a layer name. This keeps the
			// delete-marker list apart from the per-layer "delList" files that DelListProcessor
			// merges.
			this.delListProperties = FileProperties.DiskOnly(PathUtils.GetTempPath(DeletionListFilename));
		}

		public IList<String> GetSortedVersions()
		{
			return GetSortedVersions(null);
		}

		/// <summary>
		/// Get sorted list of versions, up to maxId included
		/// </summary>
		/// <param name="maxId">Max id to return, or null to return all</param>
		/// <returns></returns>
		public IList<String> GetSortedVersions(String maxId)
		{
			return GetSortedVersions(maxId, true);
		}

		/// <summary>
		/// Get sorted list of versions, up to maxId included
		/// </summary>
		/// <param name="maxId">Max id to return, or null to return all</param>
		/// <param name="inclusive">Determines if maxId is included in the list of returned layers</param>
		/// <returns></returns>
		public IList<String> GetSortedVersions(String maxId, Boolean inclusive)
		{
			// Lists the directories at the root, "tmp" included. The static overload filters and
			// sorts them.
			return GetSortedVersions((IList<String>)underlyingFileSystem.ListDirectories(String.Empty), maxId, inclusive);
		}

		/// <summary>
		/// Drops "tmp", keeps only names that pass the comparison against maxId (all names when
		/// maxId is null), and sorts with LayerComparer. Callers such as Commit and GetHead treat
		/// index 0 as the highest-numbered layer.
		/// </summary>
		public static IList<String> GetSortedVersions(IList<String> availableLayers, String maxId, Boolean inclusive)
		{
			var res = new List<String>();
			foreach (var dir in availableLayers)
			{
				if (IsServiceFolder(dir)) continue;
				if (maxId == null || ShouldIncludeVersion(dir, maxId, inclusive))
				{
					res.Add(dir);
				}
			}
			res.Sort(LayerComparer.Compare);
			return res;
		}

		/// <summary>
		/// The inclusive flag only decides whether a name equal to maxId under LayerComparer
		/// (comparison result 0) is kept.
		/// </summary>
		private static Boolean ShouldIncludeVersion(String dir, String maxId, Boolean inclusive)
		{
			if (inclusive)
			{
				return LayerComparer.Compare(dir, maxId) >= 0;
			}
			return LayerComparer.Compare(dir, maxId) > 0;
		}

		/// <summary>
		/// For each layer (starting from the requested one up to the last version), takes all the objects that this layer depends on.
		/// </summary>
		/// <param name="archiveInfo">The archive info of the requested version</param>
		/// <returns>A list of the layer objects</returns>
		public IList<String> GetCvdObjectListByLayerId(ArchiveInfo archiveInfo)
		{
			var cvdObjectList = new List<String>();
			String revisionId = GetIdForArchiveInfo(archiveInfo);
			IList<String> availableRevisions = GetSortedVersions(revisionId);
			foreach (String layerId in availableRevisions)
			{
				IList<String> thisLayerCvdObjects = GetCvdObjectListByLayerId(layerId);

				// A layer with an empty ".objects" folder returns null and adds nothing.
				if (thisLayerCvdObjects == null) continue;
				foreach (String object_ in thisLayerCvdObjects)
				{
					if (!cvdObjectList.Contains(object_))
					{
						cvdObjectList.Add(object_);
					}
				}
			}
			return cvdObjectList;
		}

		/// <summary>
		/// "tmp" is the only service folder. It is skipped when counting, sorting and archiving
		/// layers, and FullClearTemp deletes it.
		/// </summary>
		internal static Boolean IsServiceFolder(String dir)
		{
			return String.Equals(dir, "tmp");
		}

		/// <summary>
		/// A layer counts as an archive only if its ".archive" entry exists. "tmp" is never an
		/// archive, even if it holds one.
		/// </summary>
		private Boolean IsArchive(String layerId)
		{
			if (IsServiceFolder(layerId))
			{
				return false;
			}

			return underlyingFileSystem.Exists(new FileProperties
			                                   	{
			                                   		path = StringUtils.ConcatPath(layerId, ".archive"),
			                                   		type = FileType.DiskOnlyData
			                                   	});
		}

		/// <summary>
		/// Splits at the first backslash and keeps that backslash in the path. For example,
		/// "5\a\b.txt" gives layer "5" and path "\a\b.txt", so revision + path rebuilds a full
		/// path. A path with no backslash throws ArgumentException.
		/// </summary>
		private static void SplitLayerAndPath(String originalPath, out String layer, out String path)
		{
			int index = originalPath.IndexOf('\\');
			if (index == -1)
			{
				throw new ArgumentException(String.Format("Path ({0}) is not breakable", originalPath));
			}

			layer = originalPath.Substring(0, index);
			path = originalPath.Substring(index);
		}

		/// <summary>
		/// Null input means the live head and returns null. Otherwise it scans the root in listing
		/// order and returns the first archive layer whose parsed info equals the request. No match
		/// throws ArgumentException.
		/// </summary>
		private String GetIdForArchiveInfo(ArchiveInfo info)
		{
			if (info == null)
			{
				return null;
			}

			foreach (String id in underlyingFileSystem.ListDirectories(String.Empty))
			{
				if (!IsArchive(id)) continue;
				var info2 = GetArchiveInfo(id);
				if (info2 == null || !info2.Equals(info)) continue;
				return id;
			}

			throw new ArgumentException(String.Format("Version '{0}' not found", info));
		}

		public IList<ArchiveInfo> GetArchivedVersions()
		{
			// Sorting first lets duplicates be caught by comparing each info only with the last
			// one added.
			List<String> availableVersions = underlyingFileSystem.ListDirectories(String.Empty);
			availableVersions.Sort(LayerComparer.Compare);
			var archivedVersions = new List<ArchiveInfo>();
			foreach (String version in availableVersions)
			{
				if (!IsArchive(version)) continue;
				ArchiveInfo info = null;
				// Reading the archive marker can hit a sharing violation, so it tries up to five
				// times with a random 100–400 ms pause between attempts. On success, break skips
				// the pause.
				for (int attempt = 0; attempt < 5; attempt++)
				{
					try
					{
						info = GetArchiveInfo(version);
						break;
					}
					catch (SharingViolationException)
					{
					}
					Thread.Sleep(RandomUtils.GetSleepTime(100, 400));
				}
				// A layer whose marker stayed unreadable, or whose ".archive" folder has no file,
				// is left out instead of failing the listing.
				if (info == null) continue;
				if (archivedVersions.Count == 0 || !archivedVersions[archivedVersions.Count - 1].Equals(info))
				{
					archivedVersions.Add(info);
				}
			}
			return archivedVersions;
		}

		/// <summary>
		/// Same walk as GetArchivedVersions, but each entry also records the layer directory it was
		/// found in. ArchiveManager and RemoveArchive need that location.
		/// </summary>
		public IList<ArchiveLocationInfo> GetArchivedVersionsWithLocation()
		{
			List<String> availableVersions = underlyingFileSystem.ListDirectories(String.Empty);
			availableVersions.Sort(LayerComparer.Compare);
			var archivedVersions = new List<ArchiveLocationInfo>();
			foreach (String version in availableVersions)
			{
				if (!IsArchive(version)) continue;
				ArchiveInfo info = null;
				for (int attempt = 0; attempt < 5; attempt++)
				{
					try
					{
						info = GetArchiveInfo(version);
						break;
					}
					catch (SharingViolationException)
					{
					}
					Thread.Sleep(RandomUtils.GetSleepTime(100, 400));
				}
				if (info == null) continue;
				if (archivedVersions.Count == 0 || !archivedVersions[archivedVersions.Count - 1].ArchiveInfo.Equals(info))
				{
					archivedVersions.Add(new ArchiveLocationInfo(info, version));
				}
			}
			return archivedVersions;
		}

		public Boolean IsFlatteningNeeded(IConfigEnvironment configEnvironment)
		{
			IArchiveManager archiveManager = new ArchiveManager(configEnvironment);
			// Counts every non-"tmp" layer, archived or not, against the sum of both limits. For
			// example, with limits 3 and 2, a sixth layer makes flattening needed.
			return CountLayersIncludingArchives() > archiveManager.GetMaxLayersExcludingArchives() + archiveManager.GetMaxArchives();
		}

		public IFileSystem GlobalFileSystem
		{
			get { return globalFileSystem; }
		}

		public IDedupIndex GlobalDedupIndex
		{
			get { return globalDedupIndex; }
		}

		public string CvdRoot
		{
			get { return root; }
		}

		public IFileSystem UnderlyingFileSystem
		{
			get { return underlyingFileSystem; }
		}

		public void SetMetadata(String path, MetaData metaData)
		{
			// The metadata is written as PlainData on the path PathUtils.GetTempPath gives for the
			// caller's path.
			underlyingFileSystem.SetMetadata(new FileProperties
			                                 {
			                                 	path = PathUtils.GetTempPath(path),
			                                    type = FileType.PlainData
			                                 }, metaData);
		}

		/// <summary>
		/// Creates, or truncates per the underlying CreateFile, the delete-marker list. The marker
		/// also gets a layered view of all layers (null layer id) and a view mounted on "tmp".
		/// </summary>
		public IDeleteMarker CreateDeleteMarker()
		{
			IFileStream deletionListStream = underlyingFileSystem.CreateFile(delListProperties, FileStreamFlags.AsyncIoFlag);
			return new DeleteMarker(deletionListStream, new LayeredFileSystem(this, null), new MountedFileSystem(underlyingFileSystem, "tmp"));
		}

		/// <summary>
		/// Reuses an existing delete-marker list, opened exclusively for read and write, and
		/// creates one when none exists.
		/// </summary>
		public IDeleteMarker GetDeleteMarker()
		{
			if (!underlyingFileSystem.Exists(delListProperties))
			{
				return CreateDeleteMarker();
			}
			IFileStream deletionListStream = underlyingFileSystem.OpenFile(delListProperties, FileMode.Open, FileAccess.ReadWrite, FileShare.None, FileStreamFlags.AsyncIoFlag);
			return new DeleteMarker(deletionListStream, new LayeredFileSystem(this, null), new MountedFileSystem(underlyingFileSystem, "tmp"), true);
		}

		/// <summary>
		/// A fresh ContextBasedConfigEnvironment is passed only because Commit needs one; with
		/// canArchive false it is never used.
		/// </summary>
		public void CommitWithoutArchiving(ImageVersion machineVersion)
		{
			Commit(machineVersion, new ContextBasedConfigEnvironment(), false);
		}

		public void Commit(ImageVersion machineVersion, IConfigEnvironment configEnvironment, Boolean canArchive)
		{
			// Without a "tmp" directory there is nothing staged, so no layer is created and no
			// counter changes.
			if (!underlyingFileSystem.IsDir("tmp"))
			{
				logger.TraceFormat("No temp files to commit, skipping");
				return;
			}

			IList<String> availableRevisions = GetSortedVersions();
			// The first commit renames tmp to "0" and returns early, so it neither raises
			// ArchiveAboutToRun nor considers archiving.
			if (availableRevisions.Count == 0)
			{
				logger.TraceFormat("Committing temp files to layer '0'");
				underlyingFileSystem.MoveDir("tmp", "0");
				return;
			}

			// The next layer number is the head plus one. For example, with "7" at index 0, tmp
			// becomes "8". A non-numeric head name makes Int32.Parse throw.
			int currNum = Int32.Parse(availableRevisions[0]);
			currNum++;
			logger.TraceFormat("Committing temp files to layer '{0}'", currNum);
			underlyingFileSystem.MoveDir("tmp", currNum.ToString());
			// Raised for every non-first commit, even when canArchive is false.
			statManager.Increment(CounterNames.ArchiveAboutToRun);
			if (canArchive)
			{
				IArchiveManager archiveManager = new ArchiveManager(configEnvironment);
				CreateNewArchiveWhenNeeded(archiveManager, machineVersion, currNum.ToString());
			}
		}

		/// <summary>
		/// Stamps the new layer with the machine version and the current UTC time. If
		/// ArchiveManager accepts it, the new entry goes at the front of the existing archive list
		/// before processing; otherwise the list is still processed so that expired archives can be
		/// removed.
		/// </summary>
		private void CreateNewArchiveWhenNeeded(IArchiveManager archiveManager, ImageVersion machineVersion, String location)
		{
			var info = new ArchiveInfo(machineVersion, DateTime.UtcNow);
			IList<ArchiveLocationInfo> archives = GetArchivedVersionsWithLocation();
			ArchiveFrequencyConfig config = archiveManager.GetArchiveFrequencyConfig();
			var newArchiveChangeListInfo = new ArchiveLocationInfo(info, location);
			if (archiveManager.ShouldCreateNewArchive(newArchiveChangeListInfo, archives, config))
			{
				archives.Insert(0, newArchiveChangeListInfo);
				ProcessArchiveList(archiveManager, archives, config, newArchiveChangeListInfo);
				return;
			}
			ProcessArchiveList(archiveManager, archives, config, null); // just process the list
		}

		/// <summary>
		/// The removal list is computed before the new marker is written. If writing the marker
		/// fails, no archives are removed and false is returned. A null info skips the write and
		/// counts as success.
		/// </summary>
		private Boolean ProcessArchiveList(IArchiveManager archiveManager, IList<ArchiveLocationInfo> archives, ArchiveFrequencyConfig config, ArchiveLocationInfo info)
		{
			ArchiveListProcessingResult processResults = archiveManager.ProcessArchiveList(archives, config);
			if (!AddArchive(info))
			{
				return false;
			}
			return RemoveArchive(processResults.ArchivesToRemove);
		}

		public Boolean Flatten()
		{
			// Runs without external stop requests but still under the 15-second bound of
			// Flatten(IQueueStatus).
			return Flatten(new DummyQueueStatus());
		}

		/// <summary>
		/// Walks from the last sorted entry toward index 0. currentRevision is the base that
		/// absorbs each earlier entry in turn. An archived base is skipped and the next entry
		/// becomes the base. When an archive layer is folded in, its marker moves to the base, so
		/// the following pass skips that base.
		/// </summary>
		private void NarrowFlattenedDirs(IQueueStatus queueStatus, ITaskBound taskBound)
		{
			IList<String> availableRevisions = GetSortedVersions();
			if (availableRevisions.Count == 0) return;
			logger.TraceFormat("Starting flatten process, total version count: {0}", availableRevisions.Count);
			String currentRevision = availableRevisions[availableRevisions.Count - 1];
			// Index 0 is never a base by itself; it is only folded in as the work layer of the
			// final pass.
			for (int i = availableRevisions.Count - 1; i > 0; i--)
			{
				String nextRevision = availableRevisions[i - 1];
				if (IsArchive(currentRevision))
				{
					currentRevision = nextRevision;
					continue;
				}
				FlattenDirToDir(currentRevision, queueStatus, nextRevision, taskBound);
				// Each completed pass lowers the counter by one, but never below zero.
				if (statManager.Get(CounterNames.ArchiveAboutToRun) > 0)
				{
					statManager.Decrement(CounterNames.ArchiveAboutToRun);
				}
			}
		}

		/// <summary>
		/// Stop and I/O exceptions pass to the caller here, unlike in Flatten(IQueueStatus).
		/// </summary>
		public void Flatten(IQueueStatus queueStatus, ITaskBound taskBound)
		{
			NarrowFlattenedDirs(queueStatus, taskBound);
		}

		public Boolean Flatten(IQueueStatus queueStatus)
		{
			// Limits a run to 15 seconds. Once the bound reports expiry, the next check throws
			// TaskStoppedException and the method returns false. The layers stay partly flattened,
			// and a later call continues from there.
			var bound = new TimeTaskBound(serverCommonEnvironment.TimeService, TimeSpan.FromMilliseconds(15000));
			try
			{
				NarrowFlattenedDirs(queueStatus, bound);
			}
			catch (TaskStoppedException e)
			{
				logger.TraceFormat("Flatten stopped to allow other tasks to run: {0}", e.Message);
				return false;
			}
			catch (IOException e)
			{
				if (logger.isTraceEnabled)
				{
					logger.Trace("Exception in flatten:", e);
				}
				else if (logger.IsDebugEnabled)
				{
					logger.DebugFormat("IOException in flatten: {0}", e.Message);
				}
				return false;
			}
			catch (UnauthorizedAccessException e)
			{
				logger.DebugFormat("UnauthorizedAccessException in flatten: {0}", e.Message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// The deletion list runs first. Its deletions apply inside baseDir, so running it after
		/// the move would also hit files just brought in from workDir. .bi is moved before
		/// FlattenDir so it is not merged file by file. .archive is left out by FlattenDir and
		/// shifted afterwards.
		/// </summary>
		private void FlattenDirToDir(String baseDir, IQueueStatus queueStatus, String workDir, ITaskBound taskBound)
		{
			logger.TraceFormat("Flattening layers: {0} -> {1}", workDir, baseDir);
			ProcessDeleteList(baseDir, workDir, queueStatus, taskBound);
			MergeBiInfo(baseDir, workDir); // base info should be overwritten by work info
			FlattenDir(baseDir, workDir, String.Empty, queueStatus, taskBound);
			if (IsArchive(workDir)) // process archive info
			{
				ShiftArchiveInfo(workDir, baseDir);
			}
			logger.TraceFormat("Deleting remains of layer {0}", workDir);
			underlyingFileSystem.DeleteDir(new FileProperties
			                               	{
			                               		path = workDir,
			                                	type = FileType.DiskOnlyData
			                               	}, false);
			logger.TraceFormat("Flattened layers: {0} -> {1}", workDir, baseDir);
			queueStatus.ThrowIfShouldStop();
		}

		/// <summary>
		/// When the work layer has layer info, it fully replaces the base's .bi folder instead of
		/// being merged into it. Without work info, the base keeps its own.
		/// </summary>
		private void MergeBiInfo(String baseDir, String workDir)
		{
			String workInfoDir = StringUtils.ConcatPath(workDir, ".bi");
			if (underlyingFileSystem.Exists(new FileProperties { path = workInfoDir, type = FileType.DiskOnlyData }))
			{
				ClearLayersInfo(baseDir);
				String baseInfoDir = StringUtils.ConcatPath(baseDir, ".bi");
				logger.TraceFormat("Merging BI info from {0} to {1}", workInfoDir, baseInfoDir);
				underlyingFileSystem.MoveDir(workInfoDir, baseInfoDir);
			}
		}

		/// <summary>
		/// Hands DelListProcessor the base and work deletion lists, a merge scratch file and a
		/// progress-state file, all inside the layer directories. It also gets a deleter that
		/// resolves paths against baseDir, and a flag that is true only when the base is layer "0".
		/// </summary>
		private void ProcessDeleteList(String baseDir, String workDir, IQueueStatus queueStatus, ITaskBound taskBound)
		{
			var baseDelListPath = StringUtils.ConcatPath(baseDir, DeletionListFilename);
			var workDelListPath = StringUtils.ConcatPath(workDir, DeletionListFilename);
			var baseDelListTmpPath = StringUtils.ConcatPath(baseDir, DeletionListFilenameMergedTmp);
			var processStatePath = StringUtils.ConcatPath(baseDir, DeletionListProcessState);
			DelListProcessor.IPathDeleter pathDeleter = new PathDeleter(this, baseDir);
			var flattenToFirst = String.Equals(baseDir, "0");

			var dlProcessor = new DelListProcessor(underlyingFileSystem, pathDeleter, baseDelListPath, workDelListPath, baseDelListTmpPath, processStatePath);
			dlProcessor.Run(flattenToFirst, queueStatus, taskBound);
		}

		/// <summary>
		/// Recursive merge of one work directory into the matching place under baseDir. subPath is
		/// empty at the layer root and otherwise ends in a backslash, for example "a\b\". Stop
		/// requests are checked on entry to every directory.
		/// </summary>
		private void FlattenDir(String baseDir, String workDir, String subPath, IQueueStatus queueStatus, ITaskBound taskBound)
		{
			queueStatus.ThrowIfShouldStop();
			if (taskBound != null && taskBound.TaskShouldStop())
			{
				throw new TaskStoppedException();
			}

			String activeTarget = PathUtils.BuildPath(baseDir, subPath);
			logger.VerboseFormat("Moving file system dir: {0} -> {1}", workDir, activeTarget);
			// If the base has no directory at this path, any file of that name is removed and the
			// whole work subtree is moved in one step. This counts as one claimed item, however
			// many files it holds.
			if (!underlyingFileSystem.IsDir(activeTarget)) // no directory overwriting hazzle
			{
				underlyingFileSystem.DeleteFile(new FileProperties { path = activeTarget.TrimEnd('\\'), type = FileType.DiskOnlyData });
				underlyingFileSystem.MoveDir(workDir, activeTarget);
				statManager.Increment(CounterNames.ArchiveItemsClaimedOk);
				return;
			}
			logger.VerboseFormat("Enumerating contents of {0}", workDir);
			IEnumerable<FileEntryInfo> list = underlyingFileSystem.EnumerateDirectoryContents(workDir);
			foreach (FileEntryInfo entry in list)
			{
				if (entry.IsDir)
				{
					// Only ".archive" at the layer root is skipped; ShiftArchiveInfo handles it
					// later.
					if (!IsSpecialFolder(subPath, entry.Name))
					{
						FlattenDir(baseDir, StringUtils.ConcatPath(workDir, entry.Name), subPath + entry.Name + '\\', queueStatus, taskBound);
					}
				}
				else
				{
					FlattenFile(entry.Name, baseDir, subPath, workDir, queueStatus, taskBound);
				}
			}

			logger.VerboseFormat("Removing directory {0}", workDir);
			// Nested work directories are removed once emptied. The layer root is left for
			// FlattenDirToDir, which still needs it for ShiftArchiveInfo.
			if (!String.IsNullOrEmpty(subPath)) // do not remove work-dir (delete it later)
			{
				underlyingFileSystem.DeleteDir(new FileProperties { path = workDir, type = FileType.DiskOnlyData }, false);
			}
		}

		public ICombinedFileOpener GetCombinedFileOpener()
		{
			IFileOpener fileOpener = GetLayeredFileOpener();
			return new CombinedFileOpener(fileOpener, GetDedupIndex());
		}

		/// <summary>
		/// A null archive gives a null layer id, which means the view over all current layers.
		/// GetLayeredFileOpener relies on this.
		/// </summary>
		public IFileOpener GetArchiveOpener(ArchiveInfo archiveInfo)
		{
			String layerId = GetIdForArchiveInfo(archiveInfo);
			return new LayeredFileOpener(serverCommonEnvironment, new LayeredFileSystem(this, layerId), underlyingFileSystem.Id);
		}

		public ICombinedFileOpener GetCombinedArchiveOpener(ArchiveInfo archiveInfo)
		{
			IFileOpener archiveFileOpener = GetArchiveOpener(archiveInfo);
			return new CombinedFileOpener(archiveFileOpener, GetDedupIndex());
		}

		/// <summary>
		/// Writes go to the "tmp" directory, and reads also see the layered view of all current
		/// layers.
		/// </summary>
		public IFileSystem GetTempFileSystem()
		{
			return new LayeredTempArea(underlyingFileSystem, "tmp", new LayeredFileSystem(this, null), serverCommonEnvironment);
		}

		/// <summary>
		/// Deletes every service folder, which in practice is only "tmp", discarding all
		/// uncommitted staged changes.
		/// </summary>
		public void FullClearTemp()
		{
			foreach (var dir in underlyingFileSystem.ListDirectories(String.Empty))
			{
				if (IsServiceFolder(dir))
				{
					underlyingFileSystem.DeleteDir(new FileProperties
					                               {
					                               	path = dir,
					                                type = FileType.DiskOnlyData
					                               }, true);
				}
			}
		}

		public Boolean IsFlattenCompletedIncludingServiceFolders()
		{
			// Unlike IsFlattenCompleted, "tmp" counts here. For example, "5", archived "3" and
			// "tmp" give 3 − 1 = 2, which is not complete.
			var layerCount = underlyingFileSystem.ListDirectories(String.Empty).Count;
			var archiveCount = GetArchivedVersions().Count;
			return layerCount - archiveCount <= 1; // 1 - for the last non-flattened layer
		}

		/// <summary>
		/// Layer identity is stored as empty files under "tmp\.bi". The core layer is named by its
		/// identifier and each valid app layer by "&lt;identifier&gt;.layer000". The old folder is
		/// cleared first so nothing stale survives. Commit later carries the folder into the new
		/// layer.
		/// </summary>
		public void SetLayersInfo(LayersInfo layersInfo)
		{
			ClearLayersInfo("tmp");
			IFileSystem tempFileSystem = GetTempFileSystem();
			if (layersInfo.CoreLayer != null)
			{
				using (tempFileSystem.CreateFile(new FileProperties
				                                 {
				                                 	path = StringUtils.ConcatPath(".bi", layersInfo.CoreLayer.ToString()),
				                                 	type = FileType.DiskOnlyData
				                                 }, FileStreamFlags.AsyncIoFlag))
				{
				}
			}

			if (layersInfo.AppLayers != null)
			{
				foreach (ImageIdentifier appLayer in layersInfo.AppLayers)
				{
					if ((appLayer != null) && !appLayer.Equals(ImageIdentifier.InvalidImageIdentifier))
					{
						using (tempFileSystem.CreateFile(new FileProperties
						                                 {
						                                 	path = StringUtils.ConcatPath(".bi", appLayer + ".layer000"),
						                                 	type = FileType.DiskOnlyData
						                                 }, FileStreamFlags.AsyncIoFlag))
						{
						}
					}
				}
			}
		}

		private void ClearLayersInfo(string layerId)
		{
			underlyingFileSystem.DeleteDir(new FileProperties
			                               {
			                               	path = StringUtils.ConcatPath(layerId, ".bi"),
			                                type = FileType.DiskOnlyData
			                               }, true);
		}

		/// <summary>
		/// Gets back all the iterations until we find one where we have backup info
		/// </summary>
		/// <param name="archiveInfo"></param>
		/// <returns></returns>
		public LayersInfo GetLayersInfo(ArchiveInfo archiveInfo)
		{
			// Walks the layers chosen by GetSortedVersions for this archive in sorted order and
			// returns the first layer info that has a core layer. If none has one, it returns no
			// core and an empty app list.
			String layerId = GetIdForArchiveInfo(archiveInfo);
			IList<String> availableRevisions = GetSortedVersions(layerId);

			foreach (var rev in availableRevisions)
			{
				var info = GetLayerIdentifiers(rev);
				if (info.CoreLayer != null)
				{
					// An invalid core identifier still stops the search, but it is reported as no
					// core layer.
					if (info.CoreLayer.Equals(ImageIdentifier.InvalidImageIdentifier)) // #1490
					{
						info.CoreLayer = null;
					}
					return info;
				}
			}
			return new LayersInfo
			       	{
			       		CoreLayer = null,
			       		AppLayers = new ImageIdentifier[0]
			       	};
		}

		/// <summary>
		/// Collects the valid core and app identifiers recorded in every non-"tmp" layer. Sorting
		/// does not change the contents of the set.
		/// </summary>
		public HashSet<ImageIdentifier> ListUsedLayers()
		{
			List<String> availableRevisions = underlyingFileSystem.ListDirectories(String.Empty);
			availableRevisions.Sort(LayerComparer.Compare);
			var layerIdentifiers = new HashSet<ImageIdentifier>();
			foreach (String layerId in availableRevisions)
			{
				if (IsServiceFolder(layerId)) continue;
				LayersInfo info = GetLayerIdentifiers(layerId);
				if ((info.CoreLayer != null) && !info.CoreLayer.Equals(ImageIdentifier.InvalidImageIdentifier))
				{
					layerIdentifiers.Add(info.CoreLayer);
				}
				if (info.AppLayers != null)
				{
					foreach (var appLayer in info.AppLayers)
					{
						if (!appLayer.Equals(ImageIdentifier.InvalidImageIdentifier))
						{
							layerIdentifiers.Add(appLayer);
						}
					}
				}
			}
			return layerIdentifiers;
		}

		/// <summary>
		/// Rebuilds LayersInfo from the file names SetLayersInfo wrote. A name ending in
		/// ".layer000" has the suffix removed and is parsed as an app layer, for example
		/// "X.layer000" gives "X". Any other name is the core layer; if there are several, the last
		/// one listed wins.
		/// </summary>
		private LayersInfo GetLayerIdentifiers(String layerId)
		{
			String bInfoDir = StringUtils.ConcatPath(layerId, ".bi");
			IList<String> files = underlyingFileSystem.ListFiles(bInfoDir);
			var ret = new LayersInfo
			          	{
			          		CoreLayer = null,
			          		AppLayers = new List<ImageIdentifier>()
			          	};
			foreach (String image in files)
			{
				if (!image.Contains(".layer000"))
				{
					ret.CoreLayer = ImageIdentifier.Parse(image);
				}
				else
				{
					ret.AppLayers.Add(ImageIdentifier.Parse(image.Substring(0, image.Length
					                                                           -
					                                                           ".layer000".Length)));
				}
			}
			return ret;
		}

		public Boolean IsFlattenCompleted()
		{
			var layers = underlyingFileSystem.ListDirectories(String.Empty);
			return IsFlattened(layers);
		}

		/// <summary>
		/// Complete means at most one layer is neither an archive nor "tmp". Any number of archives
		/// is allowed.
		/// </summary>
		private Boolean IsFlattened(IEnumerable<String> layers)
		{
			Boolean foundOne = false;
			foreach (var layer in layers)
			{
				if (!IsArchive(layer) && !IsServiceFolder(layer))
				{
					if (foundOne)
					{
						return false;
					}
					foundOne = true;
				}
			}
			return true;
		}

		private Int32 CountLayersIncludingArchives()
		{
			var layers = underlyingFileSystem.ListDirectories(String.Empty);
			var ret = 0;
            foreach (var layer in layers)
            {
                if (!IsServiceFolder(layer))
                {
	                ret += 1;
                }
            }
            return ret;
		}

		/// <summary>
		/// Index 0 of the sorted list is the head. With no layers, the list indexer throws.
		/// </summary>
		public String GetHead()
		{
			return GetSortedVersions()[0];
		}

		public IFileOpener GetLayeredFileOpener()
		{
			return GetArchiveOpener(null);
		}

		public IStagingArea GetStagingArea()
		{
			return GetStagingArea((IDedupIndex)null);
		}

		public IStagingArea GetStagingArea(IDedupIndex warmedDedupIndex)
		{
			return GetStagingArea(null, warmedDedupIndex);
		}

		public IStagingArea GetArchivedStagingArea(ArchiveInfo archiveInfo)
		{
			return GetStagingArea(archiveInfo, null);
		}

		public IDedupIndex GetDedupIndex()
		{
			return new LayeredDedupIndex(new LayeredFileSystem(this, null), underlyingDedupIndex);
		}

		/// <summary>
		/// Archives the head layer unless it already is one, in which case it returns true without
		/// any change. The new entry goes at the front of the existing archives, and ArchiveManager
		/// may drop older ones as a result. The result is false when writing or removing a marker
		/// fails.
		/// </summary>
		public Boolean MarkAsArchive(ArchiveInfo archiveInfo, IConfigEnvironment configEnvironment)
		{
			IArchiveManager archiveManager = new ArchiveManager(configEnvironment);
			IList<String> sortedVersions = GetSortedVersions();
			if (!IsArchive(sortedVersions[0]))
			{
				var newArchiveInfo = new ArchiveLocationInfo(archiveInfo, sortedVersions[0]);
				IList<ArchiveLocationInfo> existingList = GetArchivedVersionsWithLocation();
				existingList.Insert(0, newArchiveInfo);
				ArchiveFrequencyConfig config = archiveManager.GetArchiveFrequencyConfig();
				return ProcessArchiveList(archiveManager, existingList, config, newArchiveInfo);
			}
			return true;
		}

		/// <summary>
		/// A null argument is a no-op that succeeds. I/O and access errors are logged and turned
		/// into false instead of being thrown.
		/// </summary>
		private Boolean AddArchive(ArchiveLocationInfo archiveLocationInfo)
		{
			try
			{
				if (archiveLocationInfo != null)
				{
					logger.TraceFormat("Requested mark as archive ({0})", archiveLocationInfo);
					SetArchiveInfo(archiveLocationInfo.Location, archiveLocationInfo.ArchiveInfo);
					statManager.Decrement(CounterNames.ArchiveAboutToRun);
					logger.InfoFormat("Created archive {0} on layer {1}", archiveLocationInfo.ArchiveInfo, archiveLocationInfo.Location);
				}
			}
			catch (IOException e)
			{
				logger.WarnFormat("Failed to archive {0} - {1}", archiveLocationInfo, e);
				return false;
			}
			catch (UnauthorizedAccessException e)
			{
				logger.WarnFormat("Failed to archive {0} - {1}", archiveLocationInfo, e);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Works from the end of the caller's list and removes each entry after clearing its
		/// marker, so the caller's list is emptied. On failure, the last remaining entry is the one
		/// that failed and it is logged. Each removal raises ArchiveAboutToRun, because the layer
		/// has become eligible for flattening again.
		/// </summary>
		public Boolean RemoveArchive(IList<ArchiveLocationInfo> archivesToRemove)
		{
			if ((archivesToRemove == null) || (archivesToRemove.Count == 0))
			{
				return true;
			}
			try
			{
				while (archivesToRemove.Count > 0)
				{
					ClearArchiveInfo(archivesToRemove[archivesToRemove.Count - 1].Location);
					statManager.Increment(CounterNames.ArchiveAboutToRun);
					logger.TraceFormat("Cleared archive info for {0}", archivesToRemove[archivesToRemove.Count - 1]);
					archivesToRemove.RemoveAt(archivesToRemove.Count - 1);
				}
				return true;
			}
			catch (IOException e)
			{
				logger.WarnFormat("Failed to remove archive {0} - {1}", archivesToRemove[archivesToRemove.Count - 1], e);
				return false;
			}
			catch (UnauthorizedAccessException e)
			{
				logger.WarnFormat("Failed to remove archive {0} - {1}", archivesToRemove[archivesToRemove.Count - 1], e);
				return false;
			}
		}

		private IList<String> GetCvdObjectListByLayerId(String layerId)
		{
			String cvdObjectsFolder = StringUtils.ConcatPath(layerId, ".objects");
			IList<String> files = underlyingFileSystem.ListFiles(cvdObjectsFolder);

			if (files.Count == 0)
			{
				return null;
			}

			return files;
		}

		/// <summary>
		/// Any old marker is deleted first, so the layer's ".archive" folder holds exactly one
		/// file, named by the info's text. GetArchiveInfo parses it back from that name.
		/// </summary>
		private void SetArchiveInfo(String layerId, ArchiveInfo archiveInfo)
		{
			ClearArchiveInfo(layerId);
			String path = StringUtils.ConcatPath(".archive", archiveInfo.ToString());
			using (underlyingFileSystem.CreateFile(new FileProperties
			                                       {
			                                       	path = StringUtils.ConcatPath(layerId, path),
			                                        type = FileType.DiskOnlyData
			                                       }, FileStreamFlags.AsyncIoFlag))
			{
			}
		}

		/// <summary>
		/// The destination's own marker is replaced by the source's marker.
		/// </summary>
		private void ShiftArchiveInfo(String srcLayer, String dstLayer)
		{
			ClearArchiveInfo(dstLayer);
			String srcDir = StringUtils.ConcatPath(srcLayer, ".archive");
			String dstDir = StringUtils.ConcatPath(dstLayer, ".archive");
			underlyingFileSystem.MoveDir(srcDir, dstDir);
		}

		private void ClearArchiveInfo(String layerId)
		{
			underlyingFileSystem.DeleteDir(new FileProperties {path = StringUtils.ConcatPath(layerId, ".archive")}, true);
		}

		/// <summary>
		/// The first file name listed under ".archive" is parsed back into the ArchiveInfo. An
		/// empty folder gives null.
		/// </summary>
		private ArchiveInfo GetArchiveInfo(String layerId)
		{
			String path = StringUtils.ConcatPath(layerId, ".archive");
			var archiveInfo = underlyingFileSystem.ListFiles(path);
			if (archiveInfo.Count == 0)
			{
				return null;
			}
			return ArchiveInfo.Parse(archiveInfo[0]);
		}

		/// <summary>
		/// True only at the layer root (empty subPath) for a directory named ".archive".
		/// </summary>
		private static Boolean IsSpecialFolder(String root, IEquatable<String> dirName)
		{
			return String.IsNullOrEmpty(root) && (dirName.Equals(".archive"));
		}

		/// <summary>
		/// The deletion-list working files count as special only at the layer root. A file of the
		/// same name deeper in the tree is flattened normally.
		/// </summary>
		private static Boolean IsSpecialFile(String root, IEquatable<String> fileName)
		{
			if (!String.IsNullOrEmpty(root)) return false;
			return fileName.Equals(DeletionListFilename) || fileName.Equals(DeletionListFilenameMergedTmp) || fileName.Equals(DeletionListProcessState);
		}

		/// <summary>
		/// Puts one work file into place at the same relative path in the base. A directory at the
		/// target is removed first; a file at the target is either merged with the work file as a
		/// diff or deleted. The work file is then deleted if it was merged, and moved in otherwise.
		/// </summary>
		private void FlattenFile(String fileToMove, String baseDir, String subPath, String workDir, IQueueStatus queueStatus, ITaskBound taskBound)
		{
			if (IsSpecialFile(subPath, fileToMove)) return;
			var workDiskPath = StringUtils.ConcatPath(workDir, fileToMove);
			var activeTarget = PathUtils.BuildPath(baseDir, subPath + fileToMove);

			logger.VerboseFormat("Flattening file: {0} -> {1}", workDiskPath, activeTarget);
			var merged = false;
			Boolean isSrcNegativeFile = false;
			var activeTargetProps = new FileProperties { path = activeTarget, type = FileType.DiskOnlyData };
			if (underlyingFileSystem.Exists(activeTargetProps))
			{
				if (underlyingFileSystem.IsDir(activeTarget))
				{
					DeleteBaseDir(queueStatus, taskBound, activeTarget);
				}
				else
				{
					// On failure the base file is deleted, so the work copy fully replaces it.
					merged = TryMergeDiffFiles(workDiskPath, activeTarget, out isSrcNegativeFile, queueStatus);
					if (!merged) underlyingFileSystem.DeleteFile(activeTargetProps);
				}
			}

			// isSrcNegativeFile is only set when a plain file already sat at the target. A
			// negative file with nothing under it in "0" is still moved. For example, negative
			// "a.txt" over an existing non-diff "a.txt" in "0" leaves neither file.
			if (merged|| IsFlatteningNegativeFileToFirstVer(isSrcNegativeFile, workDiskPath, baseDir))
			{
				logger.VerboseFormat("File: {0} was merged", workDiskPath);
				underlyingFileSystem.DeleteFile(new FileProperties { path = workDiskPath, type = FileType.DiskOnlyData });
			}
			else
			{
				logger.VerboseFormat("File: {0} was moved -> {1}", workDiskPath, activeTarget);
				underlyingFileSystem.MoveFile(new FileProperties { path = workDiskPath, type = FileType.DiskOnlyData }, activeTarget);
			}
			statManager.Increment(CounterNames.ArchiveItemsClaimedOk);
			queueStatus.ThrowIfShouldStop();
			if (taskBound != null && taskBound.TaskShouldStop())
			{
				throw new TaskStoppedException();
			}
		}

		/// <summary>
		/// True only for a negative source going into layer "0"; FlattenFile then deletes it
		/// instead of moving it.
		/// </summary>
		private static bool IsFlatteningNegativeFileToFirstVer(bool isSrcNegativeFile, String src, string baseDir)
		{
			bool ret;
			ret = isSrcNegativeFile && String.Equals(baseDir, FlatteningFileSystem.FirstVer);
			if (ret)
			{
				logger.TraceFormat("Flattening a negative file '{0}' to first layer (deleting file)", src);
			}
			return ret;
		}

		/// <summary>
		/// Decides from the diff markers, and tells the caller whether the source is negative. Any
		/// merge failure is rethrown with the source and destination paths added to the exception's
		/// Data.
		/// </summary>
		private Boolean TryMergeDiffFiles(String src, String dst, out Boolean isSrcNegativeFile, IQueueStatus queueStatus)
		{
			if (!ShouldTryMergeDiffFiles(src, dst, out isSrcNegativeFile)) return false;
			try
			{
				return TryMergeDiffFiles(src, dst, queueStatus);
			}
			catch (Exception ex)
			{
				ex.Data["src"] = src;
				ex.Data["dst"] = dst;
				throw;
			}
		}

		/// <summary>
		/// Merges only when the base opens for write, both files are diff files and the work file
		/// is not a diff base. The work file's dedup signature, its data, its hash cache and its
		/// negative flag are then applied to the base, in that order. Any false result leaves both
		/// files unchanged.
		/// </summary>
		private bool TryMergeDiffFiles(string src, string dst, IQueueStatus queueStatus)
		{
			IFileStream openedBaseStream;
			try
			{
				openedBaseStream = underlyingFileSystem.OpenFile(FileProperties.DiskOnly(dst), FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
			}
			catch (InvalidOperationException)
			{
				// The base file is opened for shadowing - cannot merge a diff file!  
				logger.TraceFormat("Not merging diff files - base stream '{0}' is in SIS[2] (can't be diff-file)", dst);
				return false;
			}

			using (IFileStream baseStream = openedBaseStream)
			{
				if (!FileStreamUtils.IsDiffFile(baseStream))
				{
					logger.TraceFormat("Not merging diff files - base stream '{0}' is not a diff-file", dst);
					return false;
				}

				logger.TraceFormat("Trying to merge diff files - base stream '{0}' is a diff-file", dst);
				var properties = FileProperties.DiskOnly(src);
				using (IFileStream workStream = underlyingFileSystem.OpenFileRead(properties))
				{
					if (!FileStreamUtils.IsDiffFile(workStream))
					{
						logger.TraceFormat("Not merging diff files - work stream '{0}' is a not diff-file", src);
						return false;
					}
					if (FileStreamUtils.IsDiffBase(workStream))
					{
						logger.TraceFormat("Not merging diff files - work stream '{0}' is a base diff-file", src);
						return false;
					}

					Signature dedupSignature = underlyingDedupIndex.GetDedupIndexFileInfo(properties).DataSignature;
					MergeDiffFileData(src, baseStream, workStream, dedupSignature, queueStatus);
					MergeDiffFileSignatureCache(src, dst, queueStatus);
					CopyNegativeFlagIfNeeded(src, dst);
					return true;
				}
			}
		}

		/// <summary>
		/// A path is a diff when its ":DiffFile" companion exists. The negative flag is reported
		/// only for a source that is not a diff. A destination that is not a diff is only logged.
		/// </summary>
		private Boolean ShouldTryMergeDiffFiles(String src, String dst, out Boolean isSrcNegativeFile)
		{
			isSrcNegativeFile = false;
			if (!IsDiff(src))
			{
				if (IsNegativeFile(src))
				{
					isSrcNegativeFile = true;
					logger.TraceFormat("Not trying to merge diff files, since source file '{0}' is a negative-file", src);
				}
				return false;
			}
			if (!IsDiff(dst))
			{
				if (IsNegativeFile(dst))
				{
					logger.TraceFormat("Not trying to merge diff files, since destination file '{0}' is a negative-file", dst);
				}
				return false;
			}
			return true;
		}

		private void MergeDiffFileData(String workName, IFileStream baseStream, IFileStream workStream, Signature workSig,
			IQueueStatus queueStatus)
		{
			logger.TraceFormat("Going to merge diff files - work stream '{0}' is a diff-file", workName);
			// The work data is applied onto the open base stream, guided by the work file's dedup
			// signature.
			serverCommonEnvironment.DiffFileMerger.Merge(workSig, workStream, baseStream, queueStatus);
		}

		/// <summary>
		/// The base's cache is deleted first, so it never outlives a merge. If the work file has no
		/// cache (a null stream), the base ends up with none.
		/// </summary>
		private void MergeDiffFileSignatureCache(String workName, String baseName, IQueueStatus queueStatus)
		{
			underlyingFileSystem.DeleteFile(new FileProperties { path = baseName + ":HashCache", type = FileType.DiskOnlyData });
			using (IFileStream workStream = underlyingFileSystem.OpenFileRead(new FileProperties { path = workName + ":HashCache", type = FileType.DiskOnlyData }))
			{
				if (workStream == null)
				{
					return;
				}
				using (IFileStream baseStream = underlyingFileSystem.CreateFile(new FileProperties { path = baseName + ":HashCache", type = FileType.DiskOnlyData }))
				{
					DataUtils.CopyContent(workStream, baseStream, queueStatus);
				}
			}
		}

		/// <summary>
		/// Makes the base's ":NegativeFile" flag match the work file's: created when present,
		/// deleted otherwise.
		/// </summary>
		private void CopyNegativeFlagIfNeeded(String workName, String baseName)
		{
			if (underlyingFileSystem.Exists(new FileProperties { path = workName + ":NegativeFile", type = FileType.DiskOnlyData }))
			{
				underlyingFileSystem.CreateFile(new FileProperties { path = baseName + ":NegativeFile", type = FileType.DiskOnlyData }).Dispose();
			}
			else
			{
				underlyingFileSystem.DeleteFile(new FileProperties { path = baseName + ":NegativeFile", type = FileType.DiskOnlyData });
			}
		}

		private Boolean IsDiff(String path)
		{
			return underlyingFileSystem.Exists(new FileProperties { path = path + ":DiffFile", type = FileType.DiskOnlyData });
		}

		private Boolean IsNegativeFile(String path)
		{
			return underlyingFileSystem.Exists(new FileProperties { path = path + ":NegativeFile", type = FileType.DiskOnlyData });
		}

		/// <summary>
		/// A null archive gives the live layered view. Without a warmed index, the plain underlying
		/// dedup index is layered under the staging area.
		/// </summary>
		private IStagingArea GetStagingArea(ArchiveInfo archiveInfo, IDedupIndex dedupIndex = null)
		{
			String layerId = GetIdForArchiveInfo(archiveInfo);
			var target = new LayeredFileSystem(this, layerId);
			IDedupIndex targetDedupIndex = new LayeredDedupIndex(target, (dedupIndex ?? underlyingDedupIndex));
			return new LayeredStagingArea(serverCommonEnvironment, target, targetDedupIndex, volume);
		}

		/// <summary>
		/// Deletes a base-layer directory depth-first. Before deleting a negative file, it tags the
		/// matching diff file in another layer via MarkPreviousVersionAsFinal. Stop requests are
		/// checked before each subdirectory and after each file, so a stop can leave the directory
		/// partly deleted.
		/// </summary>
		private void DeleteBaseDir(IQueueStatus queueStatus, ITaskBound bound, String path)
		{
			var pathPrefix = path + '\\';
			IEnumerable<FileEntryInfo> list = underlyingFileSystem.EnumerateDirectoryContents(path);
			foreach (var entry in list)
			{
				if (entry.IsDir)
				{
					queueStatus.ThrowIfShouldStop();
					DeleteBaseDir(queueStatus, bound, pathPrefix + entry.Name);
				}
				else
				{
					var filePath = pathPrefix + entry.Name;
					if (IsNegativeFile(filePath))
					{
						MarkPreviousVersionAsFinal(filePath);
					}
					underlyingFileSystem.DeleteFile(new FileProperties { path = filePath, type = FileType.DiskOnlyData });

                    queueStatus.ThrowIfShouldStop();
					if (bound != null && bound.TaskShouldStop())
					{
						throw new TaskStoppedException();
					}
				}
			}
			underlyingFileSystem.DeleteDir(new FileProperties { path = path, type = FileType.DiskOnlyData }, true);
		}

		/// <summary>
		/// Splits off the layer, for example "3\a\b.txt" into "3" and "\a\b.txt". It then looks
		/// through the layers that compare strictly greater than "3" in sorted order, and gives the
		/// first one holding a diff at "\a\b.txt" a ":NegativeFile" flag.
		/// </summary>
		private void MarkPreviousVersionAsFinal(String path)
		{
			String layer, pathWithoutLayer;
			SplitLayerAndPath(path, out layer, out pathWithoutLayer);

			IList<String> availableRevisions = GetSortedVersions(layer, false);
			foreach (String revision in availableRevisions)
			{
				var path2 = revision + pathWithoutLayer;
				if (IsDiff(path2))
				{
					underlyingFileSystem.CreateFile(new FileProperties { path = path2 + ":NegativeFile", type = FileType.DiskOnlyData }).Dispose();
					break;
				}
			}
		}

		/// <summary>
		/// Lets DelListProcessor delete listed paths inside the base layer. It reuses the
		/// negative-aware recursive delete for directories.
		/// </summary>
		private class PathDeleter : DelListProcessor.IPathDeleter
		{
			private readonly FlatteningFileSystem ffs;
			private readonly String baseDir;

			public PathDeleter(FlatteningFileSystem ffs, String baseDir)
			{
				this.ffs = ffs;
				this.baseDir = baseDir;
			}

			/// <summary>
			/// The listed path is resolved against baseDir. A missing path is silently skipped, so
			/// replaying a list is harmless.
			/// </summary>
			public void DeletePath(String path, IQueueStatus queueStatus, ITaskBound iterativeBound)
			{
				var activeDstPath = StringUtils.ConcatPath(baseDir, path);
				var activeTargetProps = new FileProperties { path = activeDstPath, type = FileType.DiskOnlyData };
				if (ffs.underlyingFileSystem.IsDir(activeDstPath))
				{
					ffs.DeleteBaseDir(queueStatus, iterativeBound, activeDstPath);
				}
				else if (ffs.underlyingFileSystem.Exists(activeTargetProps))
				{
					ffs.underlyingFileSystem.DeleteFile(activeTargetProps);
				}
			}
		}
	}
}
