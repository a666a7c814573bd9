/*
 * Loads registry hive files under temporary key names beneath HKEY_LOCAL_MACHINE, then merges,
 * subtracts and prunes them with sieve rules, calling the injector before or after the merges.
 * Each public entry point first calls SetRegistryPaths, whose five key-name fields are then read
 * by the private helpers during the same call. Calls on one instance must therefore not overlap,
 * because a second call would overwrite the names the first is still using. For the system hive,
 * every key name goes through ActualKeyPath, which redirects it to the default control set.
 * PrepareHive instead writes configuration values into a staged software hive, or a streaming flag
 * into a staged system hive.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
	public class HiveReviver : IHiveReviver
	{
		private readonly ILogger logger = LogFactory.GetLogger(typeof(HiveReviver));
		/// <summary>
		/// Role-specific key names for the current hive, rebuilt by SetRegistryPaths at the start
		/// of each public operation.
		/// </summary>
		private string registryTargetKey;
		private string registryPatchKey;
		private string registryChangesetKey;
		private string registryOriginalKey;
		private string registryOldKey;

		/// <summary>
		/// Collaborators are obtained once per instance and shared by all calls.
		/// </summary>
		private IBeeKeeper beeKeeper = T.Self.CreateBeeKeeper();
		private IInjector injector = T.Self.GetInjector();
		/// <summary>
		/// Source of the values copied into the staged software hive by the Preserve* methods.
		/// </summary>
		private IVolatileConfiguration onlineConfig = T.Self.GetVolatileConfiguration();

		public void PrepareHive(string stagingPath, string finalPath, CommitOperation operation)
		{
			logger.InfoFormat("PrepareHive(stagingPath={0}, finalPath={1}, operation={2})", stagingPath, finalPath, operation);
			// Only the key name of finalPath decides the branch; for any hive other than software
			// or system, nothing is done.
			HiveKey hiveKey = beeKeeper.GetHiveKey(finalPath);

			if (IsSoftwareHiveKeyName(hiveKey.keyName))
			{
				PreserveAndInitializeConfigValues(stagingPath, operation);
			}
			else if (IsSystemHiveKeyName(hiveKey.keyName))
			{
				SetStreamingValueIfNeeded(stagingPath);
			}
		}

		public void LiveMergeHive(string changesetPath)
		{
			logger.InfoFormat("LiveMergeHive (changesetPath={0})", changesetPath);
			string keyName = beeKeeper.GetHiveKey(changesetPath).keyName;
			// The .default hive is skipped with a case-insensitive match, so ".DEFAULT" is skipped
			// too.
			if (keyName.Equals(".default", StringComparison.OrdinalIgnoreCase))
			{
				logger.DebugFormat("Ignoring default hive");
				return;
			}

			bool isSystemHive = IsSystemHiveKeyName(keyName);

			// Must run before the changeset key name below is read.
			SetRegistryPaths(keyName);

			using (ILoadedHive changeset = T.Self.CreateLoadedHive(registryChangesetKey, changesetPath))
			{
				// The merge target is the hive's own key name, not a staged copy, so changes go
				// straight into the hive already mounted under that name.
				string mergeTargetHive = ActualKeyPath(keyName, isSystemHive);
				string changesetHive = ActualKeyPath(registryChangesetKey, isSystemHive);

				// The injector gets the changeset before the merge, so anything it changes there
				// is included in the merge.
				injector.PrepareLiveAppLayerHive(changesetPath, changesetHive, T.Self.GetManifestCatalog());

				// Unlike the other operations, this sieve is built from the changeset file path
				// rather than a logical path.
				IHiveSieve hiveSieve = T.Self.CreateHiveSieve(changesetPath, HiveSieveRulesType.LayerApply);

				using (INativeKey mergeTarget = OpenNativeKey(mergeTargetHive, Win32Defs.RegSAM.Read | Win32Defs.RegSAM.Write))
				using (INativeKey mergeFrom = OpenNativeKey(changesetHive, Win32Defs.RegSAM.Read))
				{
					// Values flow from the read-only changeset key into the target key opened for
					// read and write, filtered by the LayerApply sieve.
					T.Self.MergeRegistry(mergeFrom, mergeTarget, hiveSieve, "");
				}
			}
		}

		public void MergeHive(string patchPath, string changesetPath, bool isNewBiInChangeset, string mergeTargetPath, string logicalPath, string origPath,
							  string oldBiPath, CommitOperation operation)
		{
			logger.InfoFormat("MergeHive(patchPath={0}, changesetPath={1}, isNewBiInChangeset={2}, mergeTargetPath={3}, logicalPath={4} origPath={5} oldBiPath={6} operation={7})",
							  patchPath, changesetPath, isNewBiInChangeset, mergeTargetPath, logicalPath, origPath, oldBiPath, operation);
			// The hive is identified by logicalPath, while the five file paths below supply the
			// contents loaded under the role-specific names.
			string keyName = beeKeeper.GetHiveKey(logicalPath).keyName;
			bool isSystemHive = IsSystemHiveKeyName(keyName);

			SetRegistryPaths(keyName);
			
			// All five hives stay loaded for the whole pre-inject, patch and post-inject sequence
			// and are disposed in reverse order when the block ends.
			using (T.Self.CreateLoadedHive(registryTargetKey, mergeTargetPath))
			using (T.Self.CreateLoadedHive(registryPatchKey, patchPath))
			using (T.Self.CreateLoadedHive(registryChangesetKey, changesetPath))
			using (T.Self.CreateLoadedHive(registryOriginalKey, origPath))
			using (T.Self.CreateLoadedHive(registryOldKey, oldBiPath))
			{
				// oldBiPath and changesetPath may be null; these flags carry that down so later
				// steps skip the keys that were not supplied.
				bool oldLayer = oldBiPath != null;
				bool changeSetEmpty = changesetPath == null;

				// Order matters: the pre-merge injector sees the target before ApplyPatch changes
				// it, and the post-merge injector sees the result.
				CallPreInjector(logicalPath, oldBiPath, isSystemHive, changeSetEmpty, operation);

				ApplyPatch(logicalPath, isSystemHive, oldLayer, changeSetEmpty, isNewBiInChangeset);

				CallPostInjector(logicalPath, oldBiPath, isSystemHive, changeSetEmpty);
			}
		}

		public void PrepareBaseLayerHive(string patchPath, string logicalPath, LayerSetContext layerSetContext, ImageIdentifier identifier)
		{
			logger.InfoFormat("PrepareBaseLayerHive(patchPath={0}, logicalPath={1}, whichLayerSet={2}, identifier={3}",
							  patchPath, logicalPath, layerSetContext, identifier);

			PrepareLayerHive(CallPrepareBaseLayerHiveInjector, logicalPath, layerSetContext, patchPath, identifier);
		}

		public void PrepareAppLayerHive(string patchPath, string logicalPath, LayerSetContext layerSetContext, ImageIdentifier identifier)
		{
			logger.InfoFormat("PrepareAppLayerHive(patchPath={0}, logicalPath={1}, whichLayerSet={2}, identifier={3}",
							  patchPath, logicalPath, layerSetContext, identifier);

			PrepareLayerHive(CallPrepareAppLayerHiveInjector, logicalPath, layerSetContext, patchPath, identifier);
		}

		/// <summary>
		/// Lets PrepareLayerHive share the loading steps while the caller chooses the injector
		/// method.
		/// </summary>
		private delegate void PrepareLayerHiveDelegate(string logicalPath, LayerSetContext layerSetContext, bool isSystemHive, ImageIdentifier identifier);

		/// <summary>
		/// Only the patch hive is loaded; the delegate runs while it is loaded and receives the
		/// system-hive flag so it can resolve the control-set path.
		/// </summary>
		private void PrepareLayerHive(PrepareLayerHiveDelegate prepareLayerHiveHive, string logicalPath, LayerSetContext layerSetContext, string patchPath,
									  ImageIdentifier identifier)
		{
			string keyName = beeKeeper.GetHiveKey(logicalPath).keyName;
			bool isSystemHive = IsSystemHiveKeyName(keyName);

			SetRegistryPaths(keyName);

			using (T.Self.CreateLoadedHive(registryPatchKey, patchPath))
			{
				prepareLayerHiveHive(logicalPath, layerSetContext, isSystemHive, identifier);
			}
		}

		private void CallPrepareBaseLayerHiveInjector(string logicalPath, LayerSetContext layerSetContext, bool isSystemHive, ImageIdentifier identifier)
		{
			string actualKeyPath = ActualKeyPath(registryPatchKey, isSystemHive);
			injector.PrepareBaseLayerHive(logicalPath, layerSetContext, actualKeyPath, identifier, T.Self.GetManifestCatalog());
		}

		private void CallPrepareAppLayerHiveInjector(string logicalPath, LayerSetContext layerSetContext, bool isSystemHive, ImageIdentifier identifier)
		{
			string actualKeyPath = ActualKeyPath(registryPatchKey, isSystemHive);
			injector.PrepareAppLayerHive(logicalPath, layerSetContext, actualKeyPath, identifier, T.Self.GetManifestCatalog());
		}

		public void Superimpose(string patchPath, string mergeTargetPath, string logicalPath,
								LayerSetContext layerSetContext, ImageIdentifier identifier, bool isBaseImage)
		{
			logger.InfoFormat("Superimpose(patchPath={0}, mergeTargetPath={1}, logicalPath={2}, whichLayerSet={3}, identifier={4}, isBaseImage={5}",
							  patchPath, mergeTargetPath, logicalPath, layerSetContext, identifier, isBaseImage);
			string keyName = beeKeeper.GetHiveKey(logicalPath).keyName;
			bool isSystemHive = IsSystemHiveKeyName(keyName);

			SetRegistryPaths(keyName);
			
			using (T.Self.CreateLoadedHive(registryTargetKey, mergeTargetPath))
			using (T.Self.CreateLoadedHive(registryPatchKey, patchPath))
			{
				// The merge runs before the injector call, so the injector sees the already merged
				// target.
				Superimpose(logicalPath, isSystemHive, isBaseImage);

				CallSuperimposeInjector(logicalPath, layerSetContext, isSystemHive, identifier);
			}
		}

		private void CallSuperimposeInjector(string logicalPath, LayerSetContext layerSetContext, bool isSystemHive, ImageIdentifier identifier)
		{
			injector.OnSuperimposeRegistryMerge(logicalPath, layerSetContext,
																				ActualKeyPath(registryPatchKey, isSystemHive),
																				ActualKeyPath(registryTargetKey, isSystemHive),
																				T.Self.GetManifestCatalog(), identifier);
		}

		/// <summary>
		/// Each name is a fixed prefix plus the hive key name; for keyName "software" all five end
		/// in "software", so hives with different names get different key names.
		/// </summary>
		private void SetRegistryPaths(string keyName)
		{
			registryTargetKey = "MirageRegistryTarget" + keyName;
			registryPatchKey = "MirageRegistryPatch" + keyName;
			registryChangesetKey = "MirageRegistryChangeset" + keyName;
			registryOriginalKey = "MirageRegistryOriginal" + keyName;
			registryOldKey = "MirageRegistryOld" + keyName;
		}

		/// <summary>
		/// Builds the delete list first with the BiApply sieve, then merges the changeset into the
		/// target, and finally prunes the target. With an empty changeset only the pruning step
		/// runs; with no old hive, pruning is skipped.
		/// </summary>
		private void ApplyPatch(string logicalPath, bool systemHive,
								bool oldBiOrLayersExists, bool isChangesetEmpty, bool isNewBiInChangeset)
		{
			IHiveSieve hiveSieve = T.Self.CreateHiveSieve(logicalPath, HiveSieveRulesType.BiApply);

			// With no base image on the server, the sieve gets the extra rules from
			// AddAppWithoutBaseRulesToSieve; the delete list below is computed with this sieve.
			if(IsAppWithoutBase())
			{
				hiveSieve.AddAppWithoutBaseRulesToSieve();
			}
			
			// Computed before hiveSieve may be replaced below, so the subtraction always uses the
			// BiApply sieve.
			HiveDeleteList deleteList = CalculateHiveDeleteList(logicalPath, systemHive, oldBiOrLayersExists, hiveSieve);
			string mergeToHive = ActualKeyPath(registryTargetKey, systemHive);

			string hivePatch;
			if (!isChangesetEmpty)
			{
				hivePatch = ActualKeyPath(registryChangesetKey, systemHive);

				// A changeset that carries a new Bi keeps the BiApply sieve; otherwise the
				// changeset is merged under LayerApply rules.
				if (!isNewBiInChangeset)
				{
					hiveSieve = T.Self.CreateHiveSieve(logicalPath, HiveSieveRulesType.LayerApply);
				}

				using (INativeKey mergeTarget = OpenNativeKey(mergeToHive, Win32Defs.RegSAM.Read | Win32Defs.RegSAM.Write))
				using (INativeKey mergeFrom = OpenNativeKey(hivePatch, Win32Defs.RegSAM.Read))
				{
					T.Self.MergeRegistry(mergeFrom, mergeTarget, hiveSieve, "");
				}
			}

			if (deleteList != null)
			{
				// Pruning comes after the merge, so entries listed for deletion are removed even
				// if the changeset merge just wrote them.
				T.Self.PruneRegistry(mergeToHive, deleteList);
			}
		}

		/// <summary>
		/// Returns null when there is no old hive, which ApplyPatch treats as nothing to prune.
		/// </summary>
		private HiveDeleteList CalculateHiveDeleteList(string logicalPath, bool systemHive, bool oldBiOrLayersExists, IHiveSieve hiveSieve)
		{
			if (!oldBiOrLayersExists)
			{
				return null;
			}

			HiveDeleteList deleteList;
			Subtract(systemHive, out deleteList, hiveSieve);

			if(IsAppWithoutBase())
			{
				IHiveSieve createHiveSieve = T.Self.CreateHiveSieve(logicalPath, HiveSieveRulesType.LayerApply);
				// With no base, entries matched by a LayerApply sieve are taken out of the delete
				// list through T.Self.PruneFromDeleteList.
				PruneFromDeleteList(deleteList, createHiveSieve);
			}

			return deleteList;
		}

		private static bool IsAppWithoutBase()
		{
			// True when the container does not have a Bi, as reported by
			// ContainerLore.ServerHasBi.
			return !ContainerLore.ServerHasBi(T.Self.GetContainer());
		}

		private void PruneFromDeleteList(HiveDeleteList deleteList, IHiveSieve createHiveSieve)
		{
			T.Self.PruneFromDeleteList(deleteList, createHiveSieve);
		}

		private void Superimpose(string logicalPath, bool systemHive, bool isBaseImage)
		{
			string actualSuperimposer = ActualKeyPath(registryTargetKey, systemHive);
			string actualMergeFrom = ActualKeyPath(registryPatchKey, systemHive);

			// isBaseImage picks the sieve rule type through HiveSieve.GetHiveSieveRulesType.
			HiveSieveRulesType hiveSieveRulesType = HiveSieve.GetHiveSieveRulesType(isBaseImage);
			IHiveSieve sieve = T.Self.CreateHiveSieve(logicalPath, hiveSieveRulesType);

			// The target key is opened for read and write; the patch key is only read.
			using (INativeKey superimposer = OpenNativeKey(actualSuperimposer, Win32Defs.RegSAM.Read | Win32Defs.RegSAM.Write))
			using (INativeKey mergeFrom = OpenNativeKey(actualMergeFrom, Win32Defs.RegSAM.Read))
			{
				T.Self.MergeRegistry(mergeFrom, superimposer, sieve, "");
			}
		}

		private void CallPostInjector(string logicalPath, string oldPath, bool isSystem, bool isChangesetEmpty)
		{
			// A null path for the old hive or an empty changeset reaches the injector as a null
			// key path.
			string actualOld = null;
			if (oldPath != null)
			{
				actualOld = ActualKeyPath(registryOldKey, isSystem);
			}

			string actualChangeset = isChangesetEmpty ? null : ActualKeyPath(registryChangesetKey, isSystem);

			// Runs after ApplyPatch, so the target key path passed here already holds the merged
			// result.
			injector.OnBiRegistryMerge(logicalPath, ActualKeyPath(registryOriginalKey, isSystem), ActualKeyPath(registryPatchKey, isSystem),
															  actualChangeset, ActualKeyPath(registryTargetKey, isSystem), actualOld, T.Self.GetManifestCatalog());
		}

		private void CallPreInjector(string logicalPath, string oldPath, bool isSystem, bool isChangesetEmpty, CommitOperation operation)
		{
			string actualOld = null;
			if (oldPath != null)
			{
				actualOld = ActualKeyPath(registryOldKey, isSystem);
			}

			string actualChangeset = isChangesetEmpty ? null : ActualKeyPath(registryChangesetKey, isSystem);

			// Same key paths as the post-merge call, plus the commit operation; the target has not
			// been patched yet.
			injector.OnPreBiRegistryMerge(logicalPath, ActualKeyPath(registryOriginalKey, isSystem), ActualKeyPath(registryPatchKey, isSystem),
																	actualChangeset, ActualKeyPath(registryTargetKey, isSystem), actualOld,
																	T.Self.GetManifestCatalog(), operation);
		}

		/// <summary>
		/// Compares the patch key with the old key under the given sieve and returns the result as
		/// the delete list; both keys are opened read-only.
		/// </summary>
		private void Subtract(bool systemHive, out HiveDeleteList deleteList, IHiveSieve hiveSieve)
		{
			string actualMergeFrom = ActualKeyPath(registryPatchKey, systemHive);
			string actualMergeTo = ActualKeyPath(registryOldKey, systemHive);

			using (INativeKey mergeFrom = OpenNativeKey(actualMergeFrom, Win32Defs.RegSAM.Read))
			using (INativeKey mergeTo = OpenNativeKey(actualMergeTo, Win32Defs.RegSAM.Read))
			{
				deleteList = T.Self.SubtractRegistry(mergeFrom, mergeTo, hiveSieve);
			}
		}

		/// <summary>
		/// Non-system hives use the key name unchanged; system hive names are redirected through
		/// GetDefaultControlSet.
		/// </summary>
		private string ActualKeyPath(string path, bool isSystemHive)
		{
			if (!isSystemHive)
			{
				return path;
			}

			return beeKeeper.GetDefaultControlSet(path);
		}

		private INativeKey OpenNativeKey(string key, Win32Defs.RegSAM desiredAccess)
		{
			// Every key name used by this class is resolved under HKEY_LOCAL_MACHINE.
			return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, key, desiredAccess);
		}

		private bool IsSystemHiveKeyName(string keyName)
		{
			// Ordinal, case-insensitive comparison, so "SYSTEM" and "System" match too.
			return String.Compare(keyName, "system", StringComparison.OrdinalIgnoreCase) == 0;
		}

		private bool IsSoftwareHiveKeyName(string keyName)
		{
			return String.Compare(keyName, "software", StringComparison.OrdinalIgnoreCase) == 0;
		}

		private void PreserveAndInitializeConfigValues(string newSoftwareHivePath, CommitOperation operation)
		{
			logger.DebugFormat("PreserveAndInitializeConfigValues");
			// The staged software hive is loaded under a fixed key name, which the
			// SetFutureConfig* methods open again for each write.
			using (T.Self.CreateLoadedHive("MirageSoftware", newSoftwareHivePath))
			{
				// Preserve runs before Initialize, so initialized values win: during a Migration a
				// preserved LightScan is overwritten with 1.
				PreserveSomeClientConfigurationValues(operation);

				InitializeSomeClientConfigurationValues(operation);
			}
		}

		private void SetStreamingValueIfNeeded(string newSystemHivePath)
		{
			logger.DebugFormat("SetStreamingValueIfNeeded");
			// Without a streaming manifest, the system hive is never loaded.
			if (T.Self.GetManifestCatalog().StreamingManifest == null)
			{
				return;
			}

			using (T.Self.CreateLoadedHive("MirageSystem", newSystemHivePath))
			{
				string actualSystemHivePath = beeKeeper.GetDefaultControlSet("MirageSystem");
				// The services subkey is found inside the staged hive's default control set, not
				// in the running system's.
				string serviceKeyPath = PathUtils.FullPath(actualSystemHivePath, "Services\\Mirage");

				using (INativeKey serviceKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, serviceKeyPath, Win32Defs.RegSAM.AllAccess))
				{
					// Writes the DWORD StreamingModeBlock = 1 into the staged hive.
					serviceKey.SetValue(NativeRegistryValue.FromDword("StreamingModeBlock", 1));
				}
			}
		}

		/// <summary>
		/// The operation parameter is not read here; only values present in the current
		/// configuration are copied.
		/// </summary>
		private void PreserveSomeClientConfigurationValues(CommitOperation operation)
		{
			PreserveConfigInt32Value("FullScan");
			PreserveConfigInt32Value("LightScan");
			PreserveConfigInt32Value("ContainerId");
			PreserveConfigStringValue("ServerId");
			PreserveConfigStringValue("LastPreShutdownPersistentVssSnapshotId");
			PreserveConfigStringValue("LocalContainerId");
			PreserveConfigStringValue("LastBios");
			PreserveConfigStringValue("LastUuid");
		}

		private void InitializeSomeClientConfigurationValues(CommitOperation operation)
		{
			InjectCommitBits(operation);

			SetFutureConfigInt32Value("RelaxPnp", 1);
			SetFutureConfigInt32Value("Unclean", 0);
			SetFutureConfigInt32Value("StoredWarmupBaseLayer", -1);
			SetFutureConfigStringValue("StoredWarmupAppLayers", "");
			// Records the system folder of the environment this code runs in.
			SetFutureConfigStringValue("OldSystemFolder", T.Self.GetFolderPath(Environment.SpecialFolder.System));
			SetFutureConfigStringValue("LastOsVersion", GetOsVersionString());
			SetLastUploadTimes(operation);
		}

		private string GetOsVersionString()
		{
			var osVersion = T.Self.GetOsVersion();
			// Only major and minor are kept; for example, version 10.0.19045 gives "10.0".
			return string.Format("{0}.{1}", osVersion.Version.Major, osVersion.Version.Minor);
		}

		private void SetLastUploadTimes(CommitOperation operation)
		{
			// For CommitOperation.All, the upload tick values are left as they are; any other
			// operation resets all three to 0.
			if(operation == CommitOperation.All)
			{
				return;
			}

			SetFutureConfigInt64Value("LastUploadTicks", 0);
			SetFutureConfigInt64Value("LastUploadSnapshotTicks", 0);
			SetFutureConfigInt64Value("LastFullUploadTicks", 0);
		}

		private void InjectCommitBits(CommitOperation operation)
		{
			switch (operation)
			{
				// Migration also forces LightScan to 1, replacing any value copied by
				// PreserveSomeClientConfigurationValues.
				case CommitOperation.Migration:
					SetFutureConfigInt32Value("LightScan", 1);

					SetFutureConfigBoolValue("RunPostMigration", true);

					SetFutureConfigBoolValue("RunPostAppLayer", true);
					break;
				case CommitOperation.DownloadImage:
				case CommitOperation.Rebase:
					SetFutureConfigBoolValue("RunPostBI", true);

					SetFutureConfigBoolValue("RunPostAppLayer", true);
					break;
			}

			// Stores the enum member's name, for example "Rebase".
			SetFutureConfigStringValue("NextCommitOperation", operation.ToString());
			
			SetFutureConfigBoolValue("RunPostCommitScript", true);
		}

		private void PreserveConfigInt32Value(string valueName)
		{
			// int.MaxValue is the missing-value sentinel, so a stored value equal to int.MaxValue
			// is treated as absent and is not copied.
			int value = onlineConfig.GetInt32Value(valueName, int.MaxValue);
			if (value == int.MaxValue)
			{
				logger.DebugFormat("Not preserving {0} because it doesn't exist.", valueName);
				return;
			}
			SetFutureConfigInt32Value(valueName, value);
		}

		private void SetFutureConfigInt32Value(string valueName, int value)
		{
			logger.DebugFormat("Setting future config Int32 value {0} to {1}", valueName, value);
			// Each write opens and disposes its own configuration on the staged software key, so
			// these setters are only meaningful while PreserveAndInitializeConfigValues keeps that
			// hive loaded.
			using (IVolatileConfiguration volatileConfiguration = T.Self.CreateVolatileConfiguration("MirageSoftware"))
			{
				volatileConfiguration.SetInt32Value(valueName, value);
			}
		}

		private void SetFutureConfigBoolValue(string valueName, bool value)
		{
			logger.DebugFormat("Setting future config bool value {0} to {1}", valueName, value);
			using (IVolatileConfiguration volatileConfiguration = T.Self.CreateVolatileConfiguration("MirageSoftware"))
			{
				volatileConfiguration.SetBoolValue(valueName, value);
			}
		}

		private void SetFutureConfigInt64Value(string valueName, long value)
		{
			logger.DebugFormat("Setting future config Int64 value {0} to {1}", valueName, value);
			using (IVolatileConfiguration volatileConfiguration = T.Self.CreateVolatileConfiguration("MirageSoftware"))
			{
				volatileConfiguration.SetInt64Value(valueName, value);
			}
		}

		private void PreserveConfigStringValue(string valueName)
		{
			// Null marks a missing value, but an empty string is still copied.
			string value = onlineConfig.GetStringValue(valueName, null);
			if (value == null)
			{
				logger.DebugFormat("Not preserving {0} because it doesn't exist.", valueName);
				return;
			}

			SetFutureConfigStringValue(valueName, value);
		}

		private void SetFutureConfigStringValue(string valueName, string value)
		{
			logger.DebugFormat("Setting future config string value {0} to {1}", valueName, value);
			using (IVolatileConfiguration volatileConfiguration = T.Self.CreateVolatileConfiguration("MirageSoftware"))
			{
				volatileConfiguration.SetStringValue(valueName, value);
			}
		}
	}
}
