/*
 * Uploads an application layer built from files already on disk rather than from a live recording.
 * UploadFakeAppLayer chooses a source by checking whether the configured app stack directory
 * contains "AppRecipeDirForCloudService". One source reads prepared XML files and manifest.bin
 * straight from that directory; the other diffs post-recording files under the directory's SVROOT
 * tree against the pre-recording snapshot and translates the directory through AppStackBabelFish.
 * Either way a FakeCaptureIngredients bundle comes back: its XML objects go to the container's
 * gofer, and its manifest and file opener go to the agent's Upload. The VSS snapshot that was in
 * place before is kept in the bundle and restored in the upload callback.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Service
{
	class FakeCaptureHelper
	{
		/// <summary>
		/// Notified through OnPostUploadComplete once the agent reports that the upload has
		/// finished.
		/// </summary>
		LayerRecordingOperation layerRecordingOperation;

		public FakeCaptureHelper(LayerRecordingOperation layerRecordingOperation)
		{
			this.layerRecordingOperation = layerRecordingOperation;
		}

		public void UploadFakeAppLayer()
		{
			var marquee = T.Self.GetMarquee();

			var token = T.Self.CreateManualProgressToken();
			// A manual progress token shows the upload state until Upload returns its own token,
			// which then drives the marquee.
			marquee.Update(DesktopState.UploadChanges, token);

			FakeCaptureIngredients fakeCaptureIngredients = null;
			// Substring test on the configured path: any directory whose path contains that text
			// takes the recipe route, and every other path takes the diff route.
			if (AppStackDir().Contains("AppRecipeDirForCloudService"))
			{
				fakeCaptureIngredients = GetFakeCaptureIngredientsFromAppRecipeDir();
			}
			else
			{
				fakeCaptureIngredients = GetFakeCaptureIngredientsFromAppStackDir();
			}

			// setting up gofer for upload
			var container = T.Self.GetContainer();
			var gofer = container.Gofer;
			// These keys are the same file names that the recipe route reads from disk, so both
			// routes hand the gofer identically named objects.
			gofer.SetObject("machineInventory.xml", fakeCaptureIngredients.machineInventory);
			gofer.SetObject("dllProductIds.xml", fakeCaptureIngredients.dllProductIdMap);
			gofer.SetObject("driverBundle.xml", fakeCaptureIngredients.driverBundle);
			gofer.SetObject("macroDictionary.xml", fakeCaptureIngredients.macroDictionary);
			gofer.SetObject("hardLinkStore.xml", fakeCaptureIngredients.hardLinkStore);

			const bool bip = false;
			var imageInfo = new EndPointImageInfo(null, new ImageIdentifier[0], new ImageVersion(1, 1));
			// Clears cached signatures for the VSS file-system id before the upload begins, so
			// entries computed earlier under that id are gone.
			T.Self.GetAgent().GetSignatureCache().ResetCache(Constants.VssFileSystemId);
			// Upload returns at once with a token; the lambda runs later with the error and the
			// resulting version.
			token = T.Self.GetAgent().Upload(fakeCaptureIngredients.manifestToUpload,
									fakeCaptureIngredients.fileOpenerForUpload,
									imageInfo,
									(error, version) =>
									{
										// The snapshot saved while building the ingredients is put
										// back before the recording operation's post-upload
										// handling runs.
										Real.SetVssSnapshotReplacement(fakeCaptureIngredients.originalVssSnapshot);
										layerRecordingOperation.OnPostUploadComplete(error, version);
									}, bip
			);

			// Set as soon as Upload returns, using the upload's token, not when the completion
			// callback fires.
			marquee.Update(DesktopState.Idle, token);
		}

		/// <summary>
		/// Every input comes from the app stack directory: five XML files, manifest.bin, and an
		/// AppStackFakeVssSnapshot over the same directory that serves file data.
		/// </summary>
		FakeCaptureIngredients GetFakeCaptureIngredientsFromAppRecipeDir()
		{
			var fakeCaptureIngredients = new FakeCaptureIngredients();
			fakeCaptureIngredients.macroDictionary = DeserializeAppRecipeFile<List<MacroExpansion>>("macroDictionary.xml");
			fakeCaptureIngredients.hardLinkStore = DeserializeAppRecipeFile<HardLinkStore>("hardLinkStore.xml");
			fakeCaptureIngredients.machineInventory = DeserializeAppRecipeFile<MachineInventory>("machineInventory.xml");
			fakeCaptureIngredients.dllProductIdMap = DeserializeAppRecipeFile<DllProductId[]>("dllProductIds.xml");
			fakeCaptureIngredients.driverBundle = DeserializeAppRecipeFile<DriverBundle>("driverBundle.xml");

			var recipeManifestPath = PathUtils.FullPath(AppStackDir(), "manifest.bin");
			fakeCaptureIngredients.manifestToUpload = ManifestUtils.ReadManifest(recipeManifestPath);
			var fileOpenerForUpload = new AppStackFakeVssSnapshot(AppStackDir());
			fakeCaptureIngredients.fileOpenerForUpload = fileOpenerForUpload;
			// SetVssSnapshotReplacement returns the snapshot it replaces, and the upload callback
			// hands that value back to restore it.
			fakeCaptureIngredients.originalVssSnapshot = Real.SetVssSnapshotReplacement(fileOpenerForUpload);
			return fakeCaptureIngredients;
		}

		/// <summary>
		/// Resolves filename relative to the configured app stack directory before XML
		/// deserialization into T1.
		/// </summary>
		T1 DeserializeAppRecipeFile<T1>(string filename)
		{
			var filePath = PathUtils.FullPath(AppStackDir(), filename);
			return T.Self.XmlDeserializeObject<T1>(filePath);
		}

		/// <summary>
		/// Machine inventory, DLL product ids and driver bundle are post-recording files reduced by
		/// the pre-recording files in preDir; macros, hard links, manifest, opener and saved
		/// snapshot come from AppStackBabelFish.
		/// </summary>
		FakeCaptureIngredients GetFakeCaptureIngredientsFromAppStackDir()
		{
			var preDir = T.Self.GetPathLore().GetPath(SpecialPath.PreLayerRecordingPath);
			var fakeCaptureIngredients = new FakeCaptureIngredients();
			SubtractMachineInventoryForAppStack(fakeCaptureIngredients, preDir);

			SubtractDllProductIdMapForAppStack(preDir, fakeCaptureIngredients);
			SubtractDriverBundleForAppStack(preDir, fakeCaptureIngredients);

			var macroExpander = T.Self.CreateMacroExpander();
			var appStackBabelFish = new AppStackBabelFish(AppStackDir(), macroExpander);
			// Translate runs before any translator property or the shared expander's
			// MacroDictionary is read, since both are read only afterwards.
			appStackBabelFish.Translate();
			fakeCaptureIngredients.macroDictionary = macroExpander.MacroDictionary;

			fakeCaptureIngredients.hardLinkStore = appStackBabelFish.LayerHardLinkStore;
			fakeCaptureIngredients.manifestToUpload = appStackBabelFish.LayerManifest;
			fakeCaptureIngredients.fileOpenerForUpload = appStackBabelFish.FileOpener;
			fakeCaptureIngredients.originalVssSnapshot = appStackBabelFish.OriginalVssSnapshot;
			return fakeCaptureIngredients;
		}

		void SubtractMachineInventoryForAppStack(FakeCaptureIngredients fakeCaptureIngredients, string preDir)
		{
			var machineInventory = DeserializePostFileFromAppStack<MachineInventory>("machineInventory.xml");
			// The post inventory is compared against the pre-recording data in preDir, and the
			// result is stored.
			fakeCaptureIngredients.machineInventory = LayerRecordingOperation.CompareInventoryToPre(machineInventory, preDir);
		}

		void SubtractDriverBundleForAppStack(string preDir, FakeCaptureIngredients fakeCaptureIngredients)
		{
			var preDriverBundlePath = PathUtils.FullPath(preDir, "driverBundle.xml");
			var preDriverBundle = T.Self.XmlDeserializeObject<DriverBundle>(preDriverBundlePath);
			var postDriverBundle = DeserializePostFileFromAppStack<DriverBundle>("driverBundle.xml");
			// Post entries minus pre entries leaves the driver INF records present only after
			// recording; the new bundle carries nothing but InfInfo.
			var infInfos = T.Self.SubtractArrays(postDriverBundle.InfInfo, preDriverBundle.InfInfo);
			fakeCaptureIngredients.driverBundle = new DriverBundle { InfInfo = infInfos };
		}

		void SubtractDllProductIdMapForAppStack(string preDir, FakeCaptureIngredients fakeCaptureIngredients)
		{
			var preDllProductIdMapPath = PathUtils.FullPath(preDir, "dllProductIds.xml");
			var preDllProductIdMap = T.Self.XmlDeserializeObject<DllProductId[]>(preDllProductIdMapPath);
			var postDllProductIdMap = DeserializePostFileFromAppStack<DllProductId[]>("dllProductIds.xml");
			fakeCaptureIngredients.dllProductIdMap = T.Self.SubtractArrays(postDllProductIdMap, preDllProductIdMap);
		}

		/// <summary>
		/// Finds the file under the CocatoFileCapture special path, then moves that path into the
		/// app stack's SVROOT tree before reading.
		/// </summary>
		T1 DeserializePostFileFromAppStack<T1>(string filename)
		{
			var path = PathUtils.FullPath(
				T.Self.GetPathLore().GetPath(SpecialPath.CocatoFileCapture), filename);
			path = PathInAppVolumeRoot(path);
			return T.Self.XmlDeserializeObject<T1>(path);
		}

		static string AppStackDir()
		{
			return T.Self.GetConfiguration().GetConfigString("appStackDirForLayerCapture");
		}

		string PathInAppVolumeRoot(string originalPath)
		{
			// Joins the app stack directory, the literal SVROOT folder and the original path with
			// its volume removed by PathWithoutVolume.
			return PathUtils.FullPath(AppStackDir(), "SVROOT", PathUtils.PathWithoutVolume(originalPath));
		}

		/// <summary>
		/// Filled by one of the two builders and read only by UploadFakeAppLayer.
		/// </summary>
		class FakeCaptureIngredients
		{
			public MachineInventory machineInventory;
			public DllProductId[] dllProductIdMap;
			public DriverBundle driverBundle;
			public List<MacroExpansion> macroDictionary;
			public HardLinkStore hardLinkStore;
			public IStreamingManifest manifestToUpload;
			public IFileOpener fileOpenerForUpload;
			/// <summary>
			/// The snapshot that was current before the replacement; the upload callback restores
			/// it.
			/// </summary>
			public IVssSnapshot originalVssSnapshot;
		}
	}
}
