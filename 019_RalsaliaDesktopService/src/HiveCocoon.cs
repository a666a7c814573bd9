/*
 * Builds a merged hive file in the scratchpad folder from several versions of the same hive, then
 * hands it to the hive reviver for preparation. MergeHive copies the current hive to "<name>.Orig"
 * and "<name>". It then builds "<name>.Old" from the old bi and layers, "<name>.Changeset" from
 * the changeset and "<name>.New" from the pending bi and layers, and passes all these paths to the
 * reviver's MergeHive and PrepareHive. The static Superimpose helpers copy each image's hive to
 * "<name>.<id path>", prepare it, and apply the layers onto an output file. Restore methods copy
 * one hive into the scratchpad and prepare it.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
	public class HiveCocoon : IHiveCocoon
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof (HiveCocoon));
		/// <summary>
		/// Serves as the path translator for DownloadImage merges and for RestoreUserDataHive.
		/// </summary>
		private IVssSnapshot vssSnapshot = T.Self.GetVssSnapshot();
		/// <summary>
		/// The instance reviver does the merge and preparation steps; the static Superimpose
		/// helpers create their own reviver on each call.
		/// </summary>
		private IHiveReviver hiveReviver = T.Self.CreateHiveReviver();
		private IPathLore paths = T.Self.GetPathLore();
		private IContainer container = T.Self.GetContainer();

		public void MergeHive(string logicalPath)
		{
			MergeHive(logicalPath, CommitOperation.DownloadImage);
		}

		public void LiveMergeHive(string logicalPath)
		{
			// With the useLocalDiskAgentForLayers setting on, the hive is read from the logical
			// path with its volume letter changed to 't'; otherwise it is read from the first
			// changeset image.
			string source = ShouldUseLocalDiskAgent()
				? PathUtils.ChangeVolumeLetter(logicalPath, 't')
				: FirstAppLayerStagingPath(logicalPath);
			hiveReviver.LiveMergeHive(source);
		}

		public void RebaseMergeHive(string logicalPath)
		{
			MergeHive(logicalPath, CommitOperation.Rebase);
		}

		public void MigrationMergeHive(string logicalPath)
		{
			MergeHive(logicalPath, CommitOperation.Migration);
		}

		/// <summary>
		/// The order is required: PerformMerge reads the .Orig, .Old, .Changeset and .New files
		/// that the two earlier steps write.
		/// </summary>
		private void MergeHive(string logicalPath, CommitOperation operation)
		{
			SetupOrigin(logicalPath, operation);

			bool isChangesetEmpty;
			bool isNewBiInChangeset;
			Superimpose(logicalPath, operation, out isChangesetEmpty, out isNewBiInChangeset);

			PerformMerge(logicalPath, operation, isChangesetEmpty, isNewBiInChangeset);
		}

		private string FirstAppLayerStagingPath(string logicalPath)
		{
			// Precondition: the changeset holds at least one image, because a null or empty array
			// fails on the index.
			ImageIdentifier[] changeset = T.Self.GetLayersChangeSet(container);
			return GetHivePathForNewOrChangesetHive(logicalPath, changeset[0]);
		}

		private static bool ShouldUseLocalDiskAgent()
		{
			return T.Self.GetConfiguration().GetConfigBool("useLocalDiskAgentForLayers");
		}

		/// <summary>
		/// For a logical path ending in SYSTEM, the current hive is copied to
		/// scratchpad\SYSTEM.Orig, which is kept as the pre-merge original, and to
		/// scratchpad\SYSTEM, which later becomes the merge target.
		/// </summary>
		private void SetupOrigin(string logicalPath, CommitOperation operation)
		{
			string asLocalPath = TranslateToScratchpadPath(logicalPath);
			var hiveTranslator = CurrentHiveTranslator(operation);
			string machinePath = hiveTranslator.TranslatePath(logicalPath);
			string targetPath = asLocalPath + ".Orig";
			string targetPathCopy = asLocalPath;
			CopyFile(machinePath, targetPath);
			CopyFile(machinePath, targetPathCopy);
		}

		/// <summary>
		/// SuperimposeChangeset must run before SuperimposeNew, because SuperimposeNew copies
		/// .Changeset when the bi is in the changeset.
		/// </summary>
		private void Superimpose(string logicalPath, CommitOperation operation, out bool isChangesetEmpty,
			out bool isNewBiInChangeset)
		{
			SuperimposeOld(logicalPath, operation);
			SuperimposeChangeset(logicalPath, out isChangesetEmpty, out isNewBiInChangeset);
			SuperimposeNew(logicalPath);
		}

		private void SuperimposeOld(string logicalPath, CommitOperation operation)
		{
			// Machine cleanup takes precedence: .Old is then the current hive itself, not a
			// rebuild from the actual bi and layers.
			if (ContainerLore.MachineCleanupNeeded(container))
			{
				SuperimposeOldForMCleanup(logicalPath, operation);
				return;
			}

			// When this returns false (Migration, or no old bi and layers), no .Old file is built
			// and PerformMerge passes null in its place.
			if (!IsOldBiOrLayersRelevant(operation))
			{
				return;
			}

			string asLocal = TranslateToScratchpadPath(logicalPath);

			T.Self.SuperimposeImages(
				logicalPath,
				LayerSetContext.OldLayers,
				OldHivePathFunction(operation),
				container.ServerCvd.ActualBaseImageIdentifier,
				container.ServerCvd.ActualLayers,
				asLocal + ".Old");
		}

		private HivePathFunction OldHivePathFunction(CommitOperation operation)
		{
			// Only DownloadImage and Rebase reach this switch, because SuperimposeOld returns
			// earlier for Migration.
			switch (operation)
			{
				case CommitOperation.DownloadImage:
					return GetHivePathForOldHiveBI;

				case CommitOperation.Rebase:
					return GetHivePathForOldHiveRebase;

				default:
					throw new NotImplementedException();
			}
		}

		private void SuperimposeOldForMCleanup(string logicalPath, CommitOperation operation)
		{
			string asLocalPath = TranslateToScratchpadPath(logicalPath);

			var hiveTranslator = CurrentHiveTranslator(operation);

			string machinePath = hiveTranslator.TranslatePath(logicalPath);
			string targetPath = asLocalPath + ".Old";
			// The hive goes through a .MCleanup copy on its way to .Old, so that intermediate file
			// is left in the scratchpad.
			string intermediate = asLocalPath + ".MCleanup";
			CopyFile(machinePath, intermediate);
			CopyFile(intermediate, targetPath);
		}

		private IPathTranslator CurrentHiveTranslator(CommitOperation operation)
		{
			// Only DownloadImage, Rebase and Migration are supported, so the restore operations
			// cannot be merged through MergeHive.
			switch (operation)
			{
				case CommitOperation.DownloadImage:
					return vssSnapshot;

				case CommitOperation.Rebase:
					return CreateMachinePathTranslator();

				case CommitOperation.Migration:
					return GetNewBiTranslator();

				default:
					throw new NotImplementedException();
			}
		}

		private void SuperimposeNew(string logicalPath)
		{
			string asLocalPath = TranslateToScratchpadPath(logicalPath);

			if (T.Self.IsBiInChangeSet(container))
			{
				CopyFile(asLocalPath + ".Changeset", asLocalPath + ".New");
				return;
			}

			T.Self.SuperimposeImages(
				logicalPath,
				LayerSetContext.NewLayers,
				GetHivePathForNewOrChangesetHive,
				container.ServerCvd.PendingBaseImageIdentifier,
				container.ServerCvd.PendingLayers,
				string.Concat(asLocalPath, ".New"));
		}

		private void SuperimposeChangeset(string logicalPath, out bool isChangesetEmpty, out bool isNewBiInChangeset)
		{
			string asLocalPath = TranslateToScratchpadPath(logicalPath);

			ImageIdentifier[] changeset = T.Self.GetLayersChangeSet(container);
			isNewBiInChangeset = T.Self.IsBiInChangeSet(container);
			// Example: a null changeset with no bi in it counts as empty, so no .Changeset file is
			// written. An empty changeset with the bi in it is not empty, and the bi alone is
			// superimposed.
			isChangesetEmpty = IsNullOrEmpty(changeset) && !isNewBiInChangeset;

			if (isChangesetEmpty)
			{
				return;
			}

			var bi = isNewBiInChangeset ? container.ServerCvd.PendingBaseImageIdentifier : null;
			
			SuperimposeChangeSetImages(
				logicalPath,
				LayerSetContext.ChangesetLayers,
				GetHivePathForNewOrChangesetHive,
				bi,
				changeset,
				asLocalPath + ".Changeset");
		}

		private void SuperimposeChangeSetImages(
			string logicalPath,
			LayerSetContext layerSetContext,
			HivePathFunction hivePath,
			ImageIdentifier bi,
			ImageIdentifier[] layers,
			string outputPath)
		{
			// Without a usable bi, the first changeset layer serves as the base instead.
			if (bi == null || bi == PvdInfo.InvalidImageIdentifier)
			{
				T.Self.SuperimposeImagesWithoutBi(
					logicalPath, layerSetContext, hivePath, layers, outputPath);
			}
			else
			{
				T.Self.SuperimposeImages(
					logicalPath, layerSetContext, hivePath, bi, layers,
					outputPath);
			}
		}

		private void PerformMerge(string logicalPath, CommitOperation operation, bool isChangesetEmpty,
			bool isNewBiInChangeset)
		{
			string asLocalPath = TranslateToScratchpadPath(logicalPath);

			string newHivePathNewCache = asLocalPath + ".New";
			// Null tells the reviver that there is no changeset hive to merge.
			string changesetHivePathNewCache = isChangesetEmpty ? null : asLocalPath + ".Changeset";
			string origPath = asLocalPath + ".Orig";
			string oldHivePathNewCache = asLocalPath + ".Old";
			string targetPath = asLocalPath;
			hiveReviver.MergeHive(
				newHivePathNewCache,
				changesetHivePathNewCache,
				isNewBiInChangeset,
				targetPath,
				logicalPath,
				origPath,
				IsOldBiOrLayersRelevant(operation)
					? oldHivePathNewCache
					: null,
				operation);

			// PrepareHive resolves to the same scratchpad file as targetPath, so it prepares the
			// merge result.
			PrepareHive(logicalPath, operation);
		}

		/// <summary>
		/// The image id's AsPath form goes after a dot, so each image's copy of the same hive gets
		/// its own scratchpad file.
		/// </summary>
		private static string AddSuffix(string prefix, ImageIdentifier suffix)
		{
			return prefix + "." + suffix.AsPath();
		}

		private static void CopyFile(string source, string target)
		{
			logger.DebugFormat("CopyFile({0},{1})", source, target);
			T.Self.GetWin32FileSystem().CopyFile(source, target, false);
		}

		private IPathTranslator GetNewBiTranslator()
		{
			var imageInfo = new ImageInfo(container.ServerCvd.PendingBaseImageIdentifier, ImageType.BI);
			return T.Self.CreateSkeletonPathTranslator(imageInfo);
		}

		private IPathTranslator CreateMachinePathTranslator()
		{
			var imageInfo = new ImageInfo(null, ImageType.Machine);
			return T.Self.CreateSkeletonPathTranslator(imageInfo);
		}

		public void RestoreHive(string logicalPath)
		{
			var hiveTranslator = CreateMachinePathTranslator();
			CopyAndPrepareHive(logicalPath,
				hiveTranslator.TranslatePath(logicalPath), CommitOperation.Restore);
		}

		public void RestoreUserDataHive(string logicalPath)
		{
			// The hive is addressed by its file name under the system directory's config folder.
			// That machine path, not the logical path, is passed on to PrepareHive.
			string machinePath = GetLocalMachineHivePath(logicalPath);
			string volumePath = vssSnapshot.TranslatePath(machinePath);
			CopyAndPrepareHive(machinePath, volumePath, CommitOperation.RestoreUserData);
		}

		private string GetLocalMachineHivePath(string logicalPath)
		{
			string currentHiveFilename = PathUtils.FileName(logicalPath);
			string machineHiveFolder = PathUtils.FullPath(paths.GetPath(SpecialPath.SystemDir), "config");
			return PathUtils.FullPath(machineHiveFolder, currentHiveFilename);
		}

		private void CopyAndPrepareHive(string logicalPath, string source, CommitOperation operation)
		{
			string currentHiveFilename = PathUtils.FileName(logicalPath);
			string translatedPath = PathUtils.FullPath(paths.GetPath(SpecialPath.ScratchpadPath), currentHiveFilename);
			string targetPath = translatedPath;
			CopyFile(source, targetPath);
			PrepareHive(logicalPath, operation);
		}

		private bool IsOldBiOrLayersRelevant(CommitOperation operation)
		{
			if (operation == CommitOperation.Migration)
			{
				return false;
			}
			return
				ContainerLore.HasOldBiOrLayers(container)
				|| ContainerLore.MachineCleanupNeeded(container);
		}

		/// <summary>
		/// The scratchpad file is keyed only by the hive's file name, so it is the same file that
		/// CopyAndPrepareHive and PerformMerge write.
		/// </summary>
		private void PrepareHive(string logicalPath, CommitOperation operation)
		{
			string currentHiveFilename = PathUtils.FileName(logicalPath);
			string translatedPath = PathUtils.FullPath(paths.GetPath(SpecialPath.ScratchpadPath), currentHiveFilename);
			hiveReviver.PrepareHive(translatedPath, logicalPath, operation);
		}

		/// <summary>
		/// The bi hive is copied, prepared as a base-layer hive and copied to outputPath before any
		/// layer is applied. The bi must not be null, because AddSuffix dereferences it.
		/// </summary>
		public static void SuperimposeImages(
			string logicalPath,
			LayerSetContext layerSetContext,
			HivePathFunction hivePath,
			ImageIdentifier bi,
			ImageIdentifier[] layers,
			string outputPath)
		{
			IHiveReviver hiveReviver = T.Self.CreateHiveReviver();
			CopyHiveToScratchpad(logicalPath, hivePath, bi);
			PrepareBaseLayerHive(hiveReviver, logicalPath, layerSetContext, bi);
			CopyHiveFromScratch(logicalPath, bi, outputPath);

			if (IsNullOrEmpty(layers))
			{
				return;
			}

			SuperimposeLayers(hiveReviver, logicalPath, layerSetContext, hivePath, layers, outputPath);
		}

		public static void SuperimposeImagesWithoutBi(
			string logicalPath,
			LayerSetContext layerSetContext,
			HivePathFunction hivePath,
			ImageIdentifier[] layers,
			string outputPath)
		{
			// With null or empty layers, nothing is written to outputPath.
			if (IsNullOrEmpty(layers))
			{
				return;
			}

			// The first layer's unprepared hive becomes the starting output. SuperimposeLayers
			// then processes every layer, including this first one, again.
			CopyHiveToScratchpad(logicalPath, hivePath, layers[0]);
			CopyHiveFromScratch(logicalPath, layers[0], outputPath);

			IHiveReviver hiveReviver = T.Self.CreateHiveReviver();
			SuperimposeLayers(hiveReviver, logicalPath, layerSetContext, hivePath, layers, outputPath);
		}

		private static bool IsNullOrEmpty(ImageIdentifier[] layers)
		{
			return layers == null || layers.Length == 0;
		}

		private static void SuperimposeLayers(
			IHiveReviver hiveReviver,
			string logicalPath,
			LayerSetContext layerSetContext,
			HivePathFunction hivePath,
			ImageIdentifier[] layers,
			string outputPath)
		{
			// Every layer hive is copied and prepared in a first pass, before any of them is
			// superimposed.
			foreach (var pvdImage in layers)
			{
				CopyHiveToScratchpad(logicalPath, hivePath, pvdImage);
				PrepareAppLayerHive(hiveReviver, logicalPath, layerSetContext, pvdImage);
			}

			// Layers are applied to outputPath in array order, so a later layer is applied after
			// an earlier one.
			for (int i = 0; i < layers.Length; i++)
			{
				SuperimposeLayer(hiveReviver, logicalPath, layerSetContext, layers[i], outputPath, isBaseImage: false);
			}
		}

		private static void CopyHiveToScratchpad(
			string logicalPath,
			HivePathFunction hivePath,
			ImageIdentifier identifier)
		{
			string asLocal = AddSuffix(TranslateToScratchpadPath(logicalPath), identifier);
			string layerPath = hivePath(logicalPath, identifier);
			CopyFile(layerPath, asLocal);
		}

		private static void SuperimposeLayer(
			IHiveReviver hiveReviver,
			string logicalPath,
			LayerSetContext layerSetContext,
			ImageIdentifier identifier,
			string outputPath,
			bool isBaseImage)
		{
			string asLocal = AddSuffix(TranslateToScratchpadPath(logicalPath), identifier);
			hiveReviver.Superimpose(asLocal, outputPath, logicalPath, layerSetContext, identifier, isBaseImage);
		}

		private static void PrepareBaseLayerHive(
			IHiveReviver hiveReviver,
			string logicalPath,
			LayerSetContext layerSetContext,
			ImageIdentifier identifier)
		{
			string asLocal = AddSuffix(TranslateToScratchpadPath(logicalPath), identifier);
			hiveReviver.PrepareBaseLayerHive(asLocal, logicalPath, layerSetContext, identifier);
		}

		private static void PrepareAppLayerHive(
			IHiveReviver hiveReviver,
			string logicalPath,
			LayerSetContext layerSetContext,
			ImageIdentifier id)
		{
			string asLocal = AddSuffix(TranslateToScratchpadPath(logicalPath), id);
			hiveReviver.PrepareAppLayerHive(asLocal, logicalPath, layerSetContext, id);
		}

		/// <summary>
		/// Only the file name is kept, so all hives with the same file name share scratchpad files.
		/// </summary>
		private static string TranslateToScratchpadPath(string logicalPath)
		{
			return PathUtils.FullPath(
				T.Self.GetPathLore().GetPath(SpecialPath.ScratchpadPath),
				PathUtils.FileName(logicalPath));
		}

		private static void CopyHiveFromScratch(
			string logicalPath,
			ImageIdentifier identifier,
			string targetPath)
		{
			string asLocal = AddSuffix(TranslateToScratchpadPath(logicalPath), identifier);
			CopyFile(asLocal, targetPath);
		}

		public static string GetHivePathForNewOrChangesetHive(string logicalPath, ImageIdentifier id)
		{
			var info = new ImageInfo(id, ImageType.BI);
			IPathTranslator translator = T.Self.CreateSkeletonPathTranslator(info);
			return translator.TranslatePath(logicalPath);
		}

		public static string GetHivePathForOldHiveBI(string logicalPath, ImageIdentifier id)
		{
			IPathLore paths = T.Self.GetPathLore();
			// The unvolumized logical path is placed under the image cache folder of the given
			// image.
			return PathUtils.FullPath(paths.ImageCachePath(id), PathUtils.UnvolumizedPath(logicalPath));
		}

		public static string GetHivePathForOldHiveRebase(string logicalPath, ImageIdentifier id)
		{
			IPathLore paths = T.Self.GetPathLore();
			string imageCacheHive = PathUtils.FullPath(paths.ImageCachePath(id),
				PathUtils.UnvolumizedPath(logicalPath));
			// The same image-cache path as GetHivePathForOldHiveBI, but passed through the machine
			// skeleton translator.
			var info = new ImageInfo(null, ImageType.Machine);
			var machinePathTranslator = T.Self.CreateSkeletonPathTranslator(info);
			return machinePathTranslator.TranslatePath(imageCacheHive);
		}
	}
}
