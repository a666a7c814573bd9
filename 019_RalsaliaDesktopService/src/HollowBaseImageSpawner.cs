/*
 * Builds image ingredients for a base image without a real identifier. Only the manifest has
 * content: one file entry for each local base image hive path that the bee keeper reports. The
 * inventory and maps are new and empty. Each hive path is translated by the BeeNuc translator and
 * then by the VSS file system. File attributes are read from the resulting full path, and the data
 * and meta signatures from the cache-area path.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.Win32Defs;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Service
{
	public class HollowBaseImageSpawner
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(HollowBaseImageSpawner));

		public IImageIngredients Spawn()
		{
			// The identifier is PvdInfo.InvalidImageIdentifier, and the inventory, the dictionary
			// and the certificate map are all fresh.
			return new ImageIngredients(PvdInfo.InvalidImageIdentifier,
										CreateMinimalHivesManifest(),
										T.Self.CreateMacroExpander(),
										T.Self.CreateHardLinkSteward().GetHardLinkVolumeMap(),
										new MachineInventory(),
										new Dictionary<string, HashSet<string>>(),
										new CertificateBundleMap());
		}

		IManifest CreateMinimalHivesManifest()
		{
			IManifest minimalHivesManifest = new Manifest();
			// One VSS file system and one path translator are shared across all hives.
			var vssFileSystem = T.Self.CreateVssFileSystem(T.Self.CreateNativeFileOpenerForSignatures());
			var beeNucPathTranslator = T.Self.CreateBeeNucPathTranslator();
			var beeKeeper = T.Self.CreateBeeKeeper();
			foreach (var hivePath in beeKeeper.GetLocalBaseImageHivePaths())
			{
				AddHiveToManifest(hivePath, minimalHivesManifest, beeNucPathTranslator, vssFileSystem);
			}
			// Signed once, after every hive has been added.
			minimalHivesManifest.SignManifest();
			return minimalHivesManifest;
		}
		
		static void AddHiveToManifest(string hivePath, IManifest minimalHivesManifest, IPathTranslator beeNucPathTranslator, IVssFileSystem vssFileSystem)
		{
			// The manifest entry keeps the original hivePath, while file info uses the full VSS
			// path and the signatures use the cache-area path.
			var hiveImageCacheAreaPath = beeNucPathTranslator.TranslatePath(hivePath);
			var fullHiveVssPath = vssFileSystem.TranslatePath(hiveImageCacheAreaPath);

			logger.DebugFormat("AddHiveToManifest " +
                "HivePath: {0}; " +
                "hiveImageCacheAreaPath: {1}; " +
                "fullHiveVssPath: {2}",
                hivePath, hiveImageCacheAreaPath, fullHiveVssPath);
			
			var hiveFileInfo = T.Self.GetWin32FileSystem().GetFileInfo(fullHiveVssPath);

			// Cached data and meta entries for this path are removed before either signature is
			// calculated below.
			ClearAgentSignaturesCacheForPath(vssFileSystem, hiveImageCacheAreaPath);

			var hiveFileDataInfo = T.Self.CalculateDataSignatureAndSize(vssFileSystem, hiveImageCacheAreaPath);
			var metaSignature = T.Self.CalculateMetaSignature(vssFileSystem, hiveImageCacheAreaPath);
			AddManifestNodeWithSignatureAndSize(minimalHivesManifest, hivePath, hiveFileDataInfo, hiveFileInfo, metaSignature);
		}

		static void ClearAgentSignaturesCacheForPath(IVssFileSystem vssFileSystem, string hiveImageCacheAreaPath)
		{
			var cache = T.Self.GetAgent().GetSignatureCache();
			cache.ClearDataEntry(vssFileSystem.Id, hiveImageCacheAreaPath);
			cache.ClearMetaEntry(vssFileSystem.Id, hiveImageCacheAreaPath);
		}

		static void AddManifestNodeWithSignatureAndSize(IManifest minimalHivesManifest, string hivePath, FileDataInfo hiveFileDataInfo, System.Nullable<FileSystemEntryInfo> hiveFileInfo, Ralsalia.Common.Signatures.Signature metaSignature)
		{
			var fileEntry = ManifestHelper.AddFileToManifest(minimalHivesManifest, hivePath);

			// Value throws InvalidOperationException if GetFileInfo returned null.
			FileInformation.CopyAttributes(hiveFileInfo.Value, fileEntry);
			// Only the data signature is taken from hiveFileDataInfo.
			fileEntry.DataSignature = hiveFileDataInfo.DataSignature;

			fileEntry.MetaSignature = metaSignature;
		}
	}
}
