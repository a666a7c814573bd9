/*
 * Builds one new hive file per local base image hive, holding only the keys and values that the
 * capture rules select from the source hive. Go walks the source hive paths. For each one it
 * resets the per-hive fields through InitHiveVariables, deletes and recreates the destination file
 * as an empty hive, then loads it under a fixed key name. Keys are cloned first, then values, both
 * read from the source root handle.
 */
using System;
using PathUtils = Ralsalia.Common.PathUtils;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
	public class CocatoAdditionalRegistryCloner
	{
		readonly ILogger logger = LogFactory.GetLogger(typeof (CocatoAdditionalRegistryCloner));

		private readonly string outputDirectory;
		private readonly string outputHiveFilePrefix;
		private readonly IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
		private readonly IBeeKeeper beeKeeper = T.Self.CreateBeeKeeper();

		/// <summary>
		/// Per-hive state, overwritten by InitHiveVariables at the start of each loop pass; the
		/// capture methods read it, so they are only valid after that call.
		/// </summary>
		private string hiveName;
		private string dstHiveKey;
		private string dstHiveFilePath;
		private IntPtr srcRootKey;
		private IEnumerable<string> keysToCapture;
		private Dictionary<string, HashSet<string>> valuesToCapture;

		public static void RegistryClone(string outputDirectory, string outputHiveFilePrefix)
		{
			new CocatoAdditionalRegistryCloner(outputDirectory, outputHiveFilePrefix).Go();
		}

		CocatoAdditionalRegistryCloner(string outputDirectory, string outputHiveFilePrefix)
		{
			this.outputDirectory = outputDirectory;
			this.outputHiveFilePrefix = outputHiveFilePrefix;
		}

		private void Go()
		{
			foreach (var srcHivePath in (T.Self.CreateBeeKeeper()).GetLocalBaseImageHivePaths())
			{
				InitHiveVariables(srcHivePath);
				// Deleting first means each run starts from an empty hive rather than adding to a
				// file left by an earlier run.
				win32FileSystem.SafeDeleteFile(dstHiveFilePath);
				T.Self.CreateEmptyRegistryHive(dstHiveFilePath);
				logger.TraceFormat("capture registry hive: {0} to {1}", hiveName, dstHiveFilePath);
				CaptureRegistryFromHive();
			}
		}

		private void InitHiveVariables(string srcHivePath)
		{
			hiveName = PathUtils.FileName(srcHivePath);
			srcRootKey = (beeKeeper.GetHiveKey(srcHivePath)).root;
			// The destination file name is the prefix followed by the source file name, placed in
			// the output directory, so each source hive gets its own output file.
			dstHiveFilePath = PathUtils.FullPath(outputDirectory, outputHiveFilePrefix + hiveName);
			dstHiveKey = "MirageCocato";

			// Only the non-regex rules are taken, so keys and values are matched by literal path.
			IHiveSieve hiveSieve = T.Self.CreateHiveSieve(hiveName, HiveSieveRulesType.CocatoCapture);
			keysToCapture = hiveSieve.GetNonRegexKeys();
			valuesToCapture = hiveSieve.GetNonRegexValues();
		}

		private static bool KeyExists(IntPtr rootKey, string keyPath)
		{
			using (var sourceKey = T.Self.OpenNativeKey(rootKey, keyPath, Win32Defs.RegSAM.Read))
			{
				return sourceKey != null;
			}
		}

		private void CaptureRegistryFromHive()
		{
			// The destination hive stays loaded only inside this block, so both capture passes
			// must run here.
			using (T.Self.CreateLoadedHive(dstHiveKey, dstHiveFilePath))
			{
				CaptureKeysAccordingToPolicy();
				CaptureValuesAccordingToPolicy();
			}
		}

		private void CaptureKeysAccordingToPolicy()
		{
			foreach (var keyToCaptureRelativePath in keysToCapture)
			{
				// Source paths are the hive name plus the rule's relative path under the source
				// root; destination paths put the same relative path under the loaded hive key.
				string keyToCapture = PathUtils.FullPath(hiveName, keyToCaptureRelativePath);
				string keyToCaptureDestPath = PathUtils.FullPath(dstHiveKey, keyToCaptureRelativePath);

				// A missing source key is logged and skipped rather than failing the whole
				// capture.
				if (!KeyExists(srcRootKey, keyToCapture))
				{
					logger.DebugFormat("Key {0} does not exist", keyToCapture);
					continue;
				}

				T.Self.CloneSubtree(srcRootKey, keyToCapture, keyToCaptureDestPath);
			}
		}

		private void CaptureValuesAccordingToPolicy()
		{
			foreach (var keyValuesRelation in valuesToCapture)
			{
				string keyName = keyValuesRelation.Key;
				IEnumerable<string> values = keyValuesRelation.Value;

				CaptureValuesUnderKey(keyName, values);
			}
		}

		private void CaptureValuesUnderKey(string keyName, IEnumerable<string> values)
		{
			foreach (var value in values)
			{
				// Unlike the key pass, the source key is not checked for existence before each
				// value is cloned.
				string keyToCaptureFullPath = PathUtils.FullPath(hiveName, keyName);
				string keyToCaptureDestPath = PathUtils.FullPath(dstHiveKey, keyName);
				T.Self.CloneValue(srcRootKey, keyToCaptureFullPath, keyToCaptureDestPath, value);
			}
		}
	}
}
