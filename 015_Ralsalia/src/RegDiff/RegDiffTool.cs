/*
 * Compares two registry hive files by mounting both under temporary keys beneath
 * HKEY_LOCAL_MACHINE and walking them, writing one tab-separated line per difference to the output
 * writer and diagnostics to the error writer. The constructor loads the XML filter policy into a
 * sieve and mounts both hives. Go then scans the new hive against the old, and afterwards the old
 * against the new, with scanNew, scanTargetKey and otherTargetKey telling every helper which side
 * is which. Under a ControlSet key only each hive's default control set is walked, and paths are
 * mapped to the other hive's default set and stripped of their number before filtering and
 * de-duplication. Key-level checks (security, class, flags, extra key information) report only in
 * the first pass, while values and one-sided keys are checked in both passes, with two shared
 * lists keeping a path from printing twice.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.IO;
using Ralsalia.Desktop;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace RegDiff
{
	public class RegDiffTool : IDisposable
	{
		/// <summary>
		/// Values are passed straight to NtQueryKey, so members must keep their order and implicit
		/// numbering from zero; only KeyFlagsInformation, KeyVirtualizationInformation and
		/// KeyHandleTagsInformation are queried here.
		/// </summary>
		public enum KEY_INFORMATION_CLASS : uint
		{
			KeyBasicInformation,
			KeyNodeInformation,
			KeyFullInformation,
			KeyNameInformation,
			KeyCachedInformation,
			KeyFlagsInformation,
			KeyVirtualizationInformation,
			KeyHandleTagsInformation,
			MaxKeyInfoClass
		}

		/// <summary>
		/// Returns an NTSTATUS as a raw uint, where 0 is success; when Length is too small it
		/// reports the needed size in ResultLength, which GetKeyInfo relies on.
		/// </summary>
		[DllImport("ntdll.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern uint NtQueryKey(
			IntPtr KeyHandle,
			RegDiffTool.KEY_INFORMATION_CLASS KeyInformationClass,
			[In, Out] byte[] KeyInformation,
			uint Length,
			out uint ResultLength
			);
		

		/// <summary>
		/// Used as sets of paths with the ControlSet number removed; the int value is always 0.
		/// They persist across both passes of Go, so a value differing in both hives prints in the
		/// first pass and is skipped in the second.
		/// </summary>
		private readonly IDictionary<string, int> keyConflictList = new SortedList<string, int>(StringComparer.InvariantCulture);
		private readonly IDictionary<string, int> valConflictList = new SortedList<string, int>(StringComparer.InvariantCulture);

		/// <summary>
		/// The filter is loaded before the hives, and both hives stay mounted until Dispose is
		/// called.
		/// </summary>
		public RegDiffTool(string oldHivePath, string newHivePath, TextWriter output, TextWriter errors, Action<string> updateStatus)
		{
			this.outputWriter = output;
			this.errorWriter = errors;
			this.updateStatusAction = updateStatus;
			this.oldHivePath = oldHivePath;
			this.newHivePath = newHivePath;
			LoadSieve();
			LoadHives();
		}
		

		/// <summary>
		/// A non-null folder turns on security-descriptor comparison in RecursiveScanKey; with null
		/// that check is skipped and no buffer files are written.
		/// </summary>
		public void SetSecurityBuffersPath(string securityBuffersPath)
		{
			this.securityBuffersPath = securityBuffersPath;
		}

		/// <summary>
		/// Any exception while locating or reading the policy file beside the executable yields an
		/// empty policy with no include or exclude rules instead of propagating.
		/// </summary>
		private ImageArea LoadFilterPolicy()
		{
			try
			{
				var filePath = DirName(MyExecutablePath()) + "\\Ralsalia.Desktop.RegDiff.xml";
				return T.Self.XmlDeserializeObject<ImageArea>(filePath);
			}
			catch (Exception)
			{
				return new ImageArea()
				{
					ExcludeList = new RulesDirectory[0],
					IncludeList = new RulesDirectory[0]
				};
			}
		}

		private static string DirName(string path)
		{
			// Keeps everything before the last backslash, e.g. a\b\tool.exe gives a\b; a path with
			// no backslash makes Substring throw, which LoadFilterPolicy catches.
			return path.Substring(0, path.LastIndexOf("\\"));
		}

		private string MyExecutablePath()
		{
			// 0x8000 characters covers the longest extended-length Windows path; a return of 0
			// means the call failed.
			var sb = new StringBuilder(0x8000);
			var hModule = IntPtr.Zero; // NULL indicates current process
			uint nLength = Ralsalia.Common.Win32Interop.Win32Imports.GetModuleFileNameW(hModule, sb, (uint)sb.Capacity);
			if (nLength == 0)
				throw new Exception("Failed to get module file name");
			return sb.ToString();
		}

		private void LoadSieve()
		{
			var imageArea = LoadFilterPolicy();
			IMacroExpander expander = new RegMacroExpander();
			sieve = new Sieve(imageArea, expander);
		}

		public void Dispose()
		{
			UnloadHives();
		}

		/// <summary>
		/// If the second hive fails to load, the first is disposed before rethrowing so no
		/// temporary hive stays mounted.
		/// </summary>
		private void LoadHives()
		{
			oldHive = T.Self.CreateLoadedHive(TempOldHiveTargetKey, oldHivePath);
			try
			{
				newHive = T.Self.CreateLoadedHive(TempNewHiveTargetKey, newHivePath);
			}
			catch
			{
				oldHive.Dispose();
				throw;
			}
		}

		private void UnloadHives()
		{
			oldHive.Dispose();
			newHive.Dispose();
		}

		/// <summary>
		/// Names of the temporary keys under HKEY_LOCAL_MACHINE where the hives are mounted; every
		/// registry path built here is relative to HKLM and starts with one of them.
		/// </summary>
		private const string TempOldHiveTargetKey = "MirageOldHiveTarget";
		private const string TempNewHiveTargetKey = "MirageNewHiveTarget";

		private readonly string oldHivePath;
		private readonly string newHivePath;
		/// <summary>
		/// Direction of the current pass: true while the new hive is walked and compared with the
		/// old. Several checks return early when false so they report once.
		/// </summary>
		private bool scanNew;
		private string scanTargetKey;
		private string otherTargetKey;
		private ILoadedHive oldHive;
		private ILoadedHive newHive;
		private ISieve sieve;
		private TextWriter outputWriter;
		private TextWriter errorWriter;
		private string securityBuffersPath;
		private Action<string> updateStatusAction;
		
		/// <summary>
		/// Two passes are needed: the first finds what exists in the new hive, the second what
		/// exists in the old one. Each starts at the hive root as "", so child paths come out as
		/// "\Child".
		/// </summary>
		public void Go()
		{
			OutputTableHeader();
			scanNew = true;
			scanTargetKey = TempNewHiveTargetKey;
			otherTargetKey = TempOldHiveTargetKey;
			RecursiveScanKey("");
			
			scanNew = false;
			scanTargetKey = TempOldHiveTargetKey;
			otherTargetKey = TempNewHiveTargetKey;
			RecursiveScanKey("");
		}

		private void OutputTableHeader()
		{
			OutputConflictLine("key/val", "Reason", "path", "old", "new");
		}

		/// <summary>
		/// Depth-first walk of one hive. Recursion stops at a key that exists on only one side, so
		/// a created or deleted subtree is reported once, at its top key.
		/// </summary>
		private void RecursiveScanKey(string keyName)
		{
			updateStatusAction.Invoke(keyName);
			// ControlSet keys other than this hive's Select\Default entry are skipped, e.g. with
			// Default 1 only "\ControlSet001..." is walked.
			var isControlSet = keyName.StartsWith("\\ControlSet");
			if (isControlSet && !keyName.StartsWith("\\ControlSet" + DefaultControlSetStringIndex(scanTargetKey)))
			{
				errorWriter.WriteLine("Skipping non-selected ControlSet {0}", keyName);
				return;
			}
			var scanTargetKeyPath = MakeKeyPath(scanTargetKey, keyName);
			// The counterpart path uses the other hive's own default set, so ControlSet001 in one
			// hive can be compared with ControlSet002 in the other.
			var otherTargetKeyPath = MakeTargetKeyPath(isControlSet, otherTargetKey, keyName);
			
			using (var curScanKey = OpenNativeKey(scanTargetKeyPath))
			using (var curOtherKey = OpenNativeKey(otherTargetKeyPath))
			{
				// Null means the scan side could not be opened (OpenNativeKey logs access denied);
				// the subtree is skipped rather than reported as deleted.
				if (curScanKey == null)
				{
					errorWriter.WriteLine("* Failed opening key {0} while scanning... (in {1})", keyName, scanTargetKey);
					return;
				}

				// True here means both keys exist, since a null scan key has already returned.
				if (IsEqualKeyExistance(curScanKey, curOtherKey))
				{
					if (securityBuffersPath != null)
					{
						// Runs in both passes, so differing buffers are written to files twice,
						// but only the first pass prints a line.
						if (!IsEqualKeySecurityBuffer(keyName, curScanKey, curOtherKey))
						{
							OutputConflictKeySecurity(keyName);
						}
					}

					CheckKeyClassConflict(keyName, curScanKey, curOtherKey);
					CheckKeyFlagsConflict(keyName, curScanKey, curOtherKey);
					CheckKeyInformationConflict(keyName, curScanKey, curOtherKey);
					// Only the scan side's values and subkeys are enumerated; ones present only in
					// the other hive are found by the opposite pass.
					for (int i = 0; i < curScanKey.NumValues; i++)
						CheckConflictValue(keyName, curScanKey.GetValue(i), curOtherKey);
					for (int i = 0; i < curScanKey.NumSubKeys; i++)
						RecursiveScanKey(MakeKeyPath(keyName, curScanKey.GetSubKeyName(i)));
				}
				else
				{
					OutputConflictKey(keyName, curScanKey, curOtherKey);
				}

			}
		}

		private string MakeTargetKeyPath(bool isControlSet, string loadedKeyPath, string keyName)
		{
			if (isControlSet)
			{
				keyName = ReplaceControlSet(keyName, loadedKeyPath);
				
			}
			return MakeKeyPath(loadedKeyPath, keyName);
		}

		private string ReplaceControlSet(string keyName, string loadedKeyPath)
		{
			string defaultControlSetString = GetDefaultControlSet(loadedKeyPath);
			// Swaps the leading "\ControlSetNNN" for the other hive's default set, e.g.
			// "\ControlSet001\Enum" with default 2 becomes "\ControlSet002\Enum"; the cut length
			// of 14 assumes three digits.
			return defaultControlSetString + keyName.Substring(defaultControlSetString.Length);
		}

		private string GetDefaultControlSet(string loadedKeyPath)
		{
			string defaultControlSetStringIndex = DefaultControlSetStringIndex(loadedKeyPath);
			return string.Format("\\ControlSet{0}", defaultControlSetStringIndex);
		}

		private string DefaultControlSetStringIndex(string loadedKeyPath)
		{
			// Zero-padded to three digits, e.g. 1 becomes "001".
			return DefaultControlSetIndex(loadedKeyPath).ToString("000");
		}

		private uint DefaultControlSetIndex(string loadedSystemKey)
		{
			// The Select key's Default value is read relative to HKEY_LOCAL_MACHINE and its first
			// four bytes are taken as an unsigned 32-bit number.
			string selectKeyPath = loadedSystemKey + @"\\Select";
			using (INativeKey defaultControlSetKey = T.Self.CreateNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, selectKeyPath, Win32Defs.RegSAM.QueryValue | Win32Defs.RegSAM.Read))
			{
				NativeRegistryValue defaultControlSetValue = defaultControlSetKey.GetValue("Default");
				byte[] databuf = defaultControlSetValue.data;
				int index = 0;
				return BitConverter.ToUInt32(databuf, index);
			}
		}

		/// <summary>
		/// A key counts as filtered when the sieve reports it in the sieve; filtered keys produce
		/// no output. The ControlSet number is removed so policy rules need no number.
		/// </summary>
		private bool IsFilteredKey(string path)
		{
			var pathWithoutControlSet = RemoveControlSetNumber(path);
			return !sieve.IsDirectoryNotInSieve(pathWithoutControlSet);
		}

		private bool IsFilteredVal(string keyPath, string val)
		{
			var pathWithoutControlSet = RemoveControlSetNumber(keyPath);
			return !sieve.IsFileNotInSieve(pathWithoutControlSet, val);
		}

		private void OutputConflictKey(string keyName, INativeKey curScanKey, INativeKey curOtherKey)
		{
			if (IsFilteredKey(keyName))
				return;

			if (scanNew)
			{
				OutputConflictKeyInOrder(keyName, curScanKey, curOtherKey);
			}
			else
			{
				OutputConflictKeyInOrder(keyName, curOtherKey, curScanKey);
			}
		}

		/// <summary>
		/// newKey and oldKey arrive already ordered by OutputConflictKey. With both present the
		/// reason stays "*UNKNOWN", though RecursiveScanKey only calls this when exactly one
		/// exists.
		/// </summary>
		private void OutputConflictKeyInOrder(string keyName, INativeKey newKey, INativeKey oldKey)
		{
			var pathWithoutControlSet = RemoveControlSetNumber(keyName);

			if (keyConflictList.ContainsKey(pathWithoutControlSet))
				return;

			keyConflictList.Add(pathWithoutControlSet, 0);

			var changeReason = "*UNKNOWN";
			if (newKey == null && oldKey != null)
			{
				changeReason = "*Deleted";
			}
			else if (newKey != null && oldKey == null)
			{
				changeReason = "*Created";
			}

			OutputConflictLine("key", changeReason, keyName);
		}

		private void OutputConflictKeySecurity(string keyName)
		{
			if (!scanNew)
				return;
			if (IsFilteredKey(keyName))
				return;

			var changeReason = "*SECURITY";
			OutputConflictLine("key", changeReason, keyName);
		}

		private void OutputConflictLine(string keyOrValue, string changeReason, string keyName)
		{
			OutputConflictLine(keyOrValue, changeReason, keyName, "--", "--");
		}

		private void OutputConflictLine(string keyOrValue, string changeReason, string keyName, string oldVal, string newVal)
		{
			outputWriter.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}", keyOrValue, changeReason, keyName, oldVal, newVal);
		}
		
		/// <summary>
		/// "\ControlSet001\Services" becomes "\ControlSet\Services" by cutting the 14-character
		/// prefix; other names are returned unchanged.
		/// </summary>
		private string RemoveControlSetNumber(string name)
		{
			var controlSetString = "\\ControlSet";
			var offset = "\\ControlSet000";

			var startsWithControlSet = name.StartsWith(controlSetString);
			return startsWithControlSet ? controlSetString + name.Substring(offset.Length) : name;
		}

		/// <summary>
		/// The scan-side value is matched by name in the other key; a missing other key or value
		/// gives null, which counts as a difference. Arguments are swapped in the second pass so
		/// OutputConflictValue always gets (new, old).
		/// </summary>
		private void CheckConflictValue(string keyName, NativeRegistryValue curScanValue, INativeKey curOtherKey)
		{
			var valFromOther = GetValue(curOtherKey, curScanValue.name);
			if (!AreEqualValues(curScanValue, valFromOther))
			{
				if (scanNew)
				{
					OutputConflictValue(keyName, curScanValue.name, curScanValue, valFromOther);
				}
				else
				{
					OutputConflictValue(keyName, curScanValue.name, valFromOther, curScanValue);
				}
			}
		}

		/// <summary>
		/// Two nulls are equal and one null is not; otherwise NativeRegistryValue.Equals decides.
		/// </summary>
		private bool AreEqualValues(NativeRegistryValue val1, NativeRegistryValue val2)
		{
			if (val1 == null && val2 != null)
				return false;
			if (val2 == null && val1 != null)
				return false;
			if (val1 == null && val2 == null)
				return true;
			return val1.Equals(val2);
		}

		/// <summary>
		/// Filtering is checked before de-duplication, so filtered values never enter
		/// valConflictList.
		/// </summary>
		private void OutputConflictValue(string keyName, string valName, NativeRegistryValue newValue, NativeRegistryValue oldValue)
		{
			if (IsFilteredVal(keyName, valName))
				return;

			var valPath = MakeKeyPath(keyName, valName);
			var pathWithoutControlSet = RemoveControlSetNumber(valPath);
			if (valConflictList.ContainsKey(pathWithoutControlSet))
				return;

			valConflictList.Add(pathWithoutControlSet, 0);

			if (newValue == null && oldValue != null)
			{
				OutputValExistanceConflict("*Deleted", newValue, oldValue, valPath);
				return;
			}
			
			if (newValue != null && oldValue == null)
			{
				OutputValExistanceConflict("*Created", newValue, oldValue, valPath);
				return;
			}

			// Both values are non-null here: existence differences returned above, and two nulls
			// never reach this method.
			OutputDataConflicts(newValue, oldValue, valPath);

		}

		private void OutputValExistanceConflict(string conflict, NativeRegistryValue newValue, NativeRegistryValue oldValue, string valPath)
		{
			var oldVal = new ValueFormatter(oldValue);
			var newVal = new ValueFormatter(newValue);
			OutputConflictLine("val", conflict, valPath, oldVal.Type + " : " + oldVal.Data, newVal.Type + " : " + newVal.Data);
		}

		/// <summary>
		/// May print more than one line: a size difference prints and then the bytes are still
		/// compared. A type difference prints only the type line.
		/// </summary>
		private void OutputDataConflicts(NativeRegistryValue newValue, NativeRegistryValue oldValue, string valPath)
		{
			var conflict = "UNKNOWN";
			// oldValue is never null here, so conflict becomes "modified" whenever Equals
			// disagrees.
			if (oldValue != null && !newValue.Equals(oldValue))
			{
				conflict = "modified";
			}

			if (newValue.type != oldValue.type)
			{
				OutputTypeConflict(newValue, oldValue, conflict, valPath);
				return;
			}

			if (newValue.dataSize != oldValue.dataSize)
			{
				OutputDataSizeConflict(newValue, oldValue, conflict, valPath);
			}
			
			if (!EqualData(newValue.data, oldValue.data))
			{
				OutputDataConflict(newValue, oldValue, conflict, valPath);
				return;
			}

			// Reached when Equals called the values different while type, size and bytes all
			// match; the line carries no old or new columns.
			OutputConflictLine("val", "*UNKNOWN", valPath);
		}

		private void OutputTypeConflict(NativeRegistryValue newValue, NativeRegistryValue oldValue, string changeVerb, string valPath)
		{
			var oldVal = new ValueFormatter(oldValue);
			var newVal = new ValueFormatter(newValue);
			OutputConflictLine("val", "*Type " + changeVerb, valPath, oldVal.Type + " : " + oldVal.Data, newVal.Type + " : " + newVal.Data);
		}

		private void OutputDataSizeConflict(NativeRegistryValue newValue, NativeRegistryValue oldValue, string changeVerb, string valPath)
		{
			var oldVal = new ValueFormatter(oldValue);
			var newVal = new ValueFormatter(newValue);
			var newTypeString = string.Format("val({0})", newVal.Type);
			OutputConflictLine(newTypeString, "*DataSize " + changeVerb, valPath, oldVal.DataSize, newVal.DataSize);
		}

		private void OutputDataConflict(NativeRegistryValue newValue, NativeRegistryValue oldValue, string changeVerb, string valPath)
		{
			var oldVal = new ValueFormatter(oldValue);
			var newVal = new ValueFormatter(newValue);
			var newTypeString = string.Format("val({0})", newVal.Type);
			OutputConflictLine(newTypeString, "*Data " + changeVerb, valPath, oldVal.Data, newVal.Data);
		}

		/// <summary>
		/// Hex dump with a trailing space, e.g. {0x01, 0xAB} gives "01 ab "; null gives "(null)".
		/// </summary>
		private string DataToString(byte[] data)
		{
			if (data == null)
				return "(null)";

			string s = "";
			foreach (var b in data)
			{
				s += string.Format("{0:x2} ", b);
			}
			return s;
		}

		/// <summary>
		/// Two nulls are equal and a null never equals an array; the empty arrays GetKeyInfo
		/// returns on failure compare equal.
		/// </summary>
		private bool EqualData(byte[] data1, byte[] data2)
		{
			if (data1 == null || data2 == null)
				return data1 == data2;

			if (data1.Length != data2.Length)
				return false;
			for (int i = 0; i < data1.Length; i++)
			{
				if (data1[i] != data2[i])
					return false;
			}
			return true;
		}

		/// <summary>
		/// A Win32Exception from the lookup, such as for a value that does not exist, is treated as
		/// absence.
		/// </summary>
		private NativeRegistryValue GetValue(INativeKey key, string valName)
		{
			try
			{
				if (key == null)
					return null;
				return key.GetValue(valName);
			}
			catch (Win32Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Existence is probed first so a missing key returns null without an exception; error code
		/// 5 (access denied) is logged, and any Win32Exception yields null.
		/// </summary>
		private INativeKey OpenNativeKey(string keyName)
		{
			try
			{
				if (!DoesKeyExist(keyName))
					return null;
				return T.Self.CreateNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyName, Win32Defs.RegSAM.QueryValue | Win32Defs.RegSAM.Read);
			}
			catch (Win32Exception e)
			{
				if (e.NativeErrorCode == 5)
				{
					errorWriter.WriteLine("* Access denided while opening key {0}", keyName);
				}
				return null;
			}
		}

		/// <summary>
		/// The handle is closed before the result is returned, and the close runs even when the
		/// open failed.
		/// </summary>
		private bool DoesKeyExist(string keyName)
		{
			IntPtr lResult;
			var exists = T.Self.GetWin32Registry().RegOpenKey(Win32Defs.HKEY_LOCAL_MACHINE, keyName, Win32Defs.RegSAM.QueryValue | Win32Defs.RegSAM.Read, out lResult);
			T.Self.GetWin32Registry().RegCloseKey(lResult);
			return exists;
		}

		/// <summary>
		/// Joins with one backslash; an empty targetKey gives a path starting with "\", as for
		/// top-level children in RecursiveScanKey.
		/// </summary>
		private string MakeKeyPath(string targetKey, string curKeyName)
		{
			return targetKey + "\\" + curKeyName;
		}

		/// <summary>
		/// True when both exist or both are missing.
		/// </summary>
		private bool IsEqualKeyExistance(INativeKey key1, INativeKey key2)
		{
			if (key1 == null && key2 != null)
				return false;
			if (key2 == null && key1 != null)
				return false;
			return true;
		}
		
		private void CheckKeyClassConflict(string keyName, INativeKey curScanKey, INativeKey curOtherKey)
		{
			if (!scanNew)
				return;
			// Class strings are compared before filtering; this check and the two after it print
			// old in the fourth column and new in the fifth.
			if (curScanKey.ClassString == curOtherKey.ClassString)
				return;
			if (IsFilteredKey(keyName))
				return;

			var changeReason = "*CLASS";
			OutputConflictLine("key", changeReason, keyName, curOtherKey.ClassString, curScanKey.ClassString);
		}

		private void CheckKeyFlagsConflict(string keyName, INativeKey curScanKey, INativeKey curOtherKey)
		{
			if (!scanNew)
				return;

			if (IsFilteredKey(keyName))
				return;

			// A failed query logs and yields 0, so a failure on one side shows up as a flags
			// change.
			var scanFlags = GetKeyFlags(keyName, curScanKey.UnsafeHandle);
			var otherFlags = GetKeyFlags(keyName, curOtherKey.UnsafeHandle);

			if (scanFlags == otherFlags)
				return;

			var changeReason = "*FLAGS";
			OutputConflictLine("key", changeReason, keyName, KeyFlagsToString(otherFlags), KeyFlagsToString(scanFlags));
		}

		private void CheckKeyInformationConflict(string keyName, INativeKey curScanKey, INativeKey curOtherKey)
		{
			if (!scanNew)
				return;

			if (IsFilteredKey(keyName))
				return;

			// Each of the three classes is compared separately and may print its own line.
			CheckKeyInformationConflict(keyName, curScanKey, curOtherKey, KEY_INFORMATION_CLASS.KeyFlagsInformation);
			CheckKeyInformationConflict(keyName, curScanKey, curOtherKey, KEY_INFORMATION_CLASS.KeyVirtualizationInformation);
			CheckKeyInformationConflict(keyName, curScanKey, curOtherKey, KEY_INFORMATION_CLASS.KeyHandleTagsInformation);
		}

		private void CheckKeyInformationConflict(string keyName, INativeKey curScanKey, INativeKey curOtherKey, KEY_INFORMATION_CLASS infoClass)
		{
			var scanInfo = GetKeyInfo(keyName, curScanKey.UnsafeHandle, infoClass);
			var otherInfo = GetKeyInfo(keyName, curOtherKey.UnsafeHandle, infoClass);

			if (EqualData(scanInfo, otherInfo))
				return;

			// e.g. "*INFO(KeyVirtualizationInformation)", with both buffers printed as hex.
			var changeReason = string.Format("*INFO({0})", infoClass);
			OutputConflictLine("key", changeReason, keyName, DataToString(otherInfo), DataToString(scanInfo));
		}

		/// <summary>
		/// Byte-by-byte comparison; on any difference both buffers are saved as files before
		/// returning false.
		/// </summary>
		private bool IsEqualKeySecurityBuffer(string keyName, INativeKey key1, INativeKey key2)
		{
			var key1SecurityBuffer = key1.GetSecurityBuffer();
			var key2SecurityBuffer = key2.GetSecurityBuffer();

			if (key1SecurityBuffer.Length != key2SecurityBuffer.Length)
			{
				WriteSecurityBuffers(keyName, key1SecurityBuffer, key2SecurityBuffer);
				return false;
			}

			for (int i = 0; i < key1SecurityBuffer.Length; i++)
			{
				if (key1SecurityBuffer[i] != key2SecurityBuffer[i])
				{
					WriteSecurityBuffers(keyName, key1SecurityBuffer, key2SecurityBuffer);
					return false;
				}
			}

			return true;
		}

		private void WriteSecurityBuffers(string keyName, byte[] oldBuf, byte[] newBuf)
		{
			WriteBinaryFile(oldBuf, keyName, "old");
			WriteBinaryFile(newBuf, keyName, "new");
		}

		private void WriteBinaryFile(byte[] buf, string keyName, string side)
		{
			// Backslashes become underscores so the key path fits in one file name, e.g.
			// "\Software\X" gives "secbuf__Software_X_new.bin"; FileMode.Create replaces a file of
			// the same name.
			keyName = keyName.Replace("\\", "_");
			var fileName = string.Format("{0}\\secbuf_{1}_{2}.bin", securityBuffersPath, keyName, side);
			using (FileStream fs = new FileStream(fileName, FileMode.Create))
			using (BinaryWriter w = new BinaryWriter(fs))
			{
				w.Write(buf);
				w.Close();
			}
		}
		
		private static string KeyFlagsToString(byte flags)
		{
			// The first field shows whether any bit is set at all, then bits 0x02, 0x04 and 0x08
			// are listed by name.
			return string.Format("({0}) REG_KEY_DONT_VIRTUALIZE:{1}, REG_KEY_DONT_SILENT_FAIL:{2}, REG_KEY_RECURSE_FLAG:{3}", FlagStatus(flags), FlagStatus(flags & 0x02), FlagStatus(flags & 0x04), FlagStatus(flags & 0x08));
		}

		private static string FlagStatus(int flag)
		{
			return flag != 0 ? "Set" : "Clear";
		}

		private byte[] GetKeyInfo(string keyName, IntPtr keyHandle, KEY_INFORMATION_CLASS infoClass)
		{
			uint etype = 0;
			uint ReturnedLength;
			// The first call passes length 0, so only the required size comes back.
			var KeyInformation = new byte[1];
			// First call to NtQueryKey with default buffer length to get actual length
			var status = NtQueryKey(keyHandle, infoClass, KeyInformation, etype, out ReturnedLength);

			// Only STATUS_BUFFER_OVERFLOW and STATUS_BUFFER_TOO_SMALL mean the size was reported;
			// any other status, success included, is logged and gives an empty array, which
			// EqualData treats as equal to another failure.
			if (status != 0x80000005 && status != 0xc0000023)
			{
				errorWriter.WriteLine("* Failed getting key information size ({0}) for key {1}: {2}", infoClass, keyName, status);
				return new byte[0];
			}

			etype = ReturnedLength;

			// Sized from ResultLength; the second call must then return status 0.
			KeyInformation = new byte[etype];

			// Second call to NtQueryKey to get the actual data we're looking for
			status = NtQueryKey(keyHandle, infoClass, KeyInformation, etype, out ReturnedLength);

			if (status != 0)
			{
				errorWriter.WriteLine("* Failed getting key information ({0}) for key {1}: {2}", infoClass, keyName, status);
				return new byte[0];
			}
			return KeyInformation;
		}

		private byte GetKeyFlags(string keyName, IntPtr keyHandle)
		{
			uint ReturnedLength;
			// Fixed 12-byte reply of which only the byte at offset 8 is used; a failure logs and
			// returns 0.
			var KeyFlags = new byte[12];
			var status = NtQueryKey(keyHandle, KEY_INFORMATION_CLASS.KeyFlagsInformation, KeyFlags, 12, out ReturnedLength);

			if (status != 0)
			{
				errorWriter.WriteLine("* Failed getting key flags for key {0}: {1}", keyName, status);
				return 0;
			}

			return KeyFlags[8];
		}
	}

	/// <summary>
	/// Renders a possibly null NativeRegistryValue as column text; a null value gives "--" from
	/// every property.
	/// </summary>
	class ValueFormatter
	{
		private readonly NativeRegistryValue val;

		/// <summary>
		/// Indexed by type number, so it must stay in the same order as RegValueType.
		/// </summary>
		private readonly string[] RegValueNames = new string[]
		{
			"REG_NONE",
			"REG_SZ",
			"REG_EXPAND_SZ",
			"REG_BINARY",
			"REG_DWORD",
			"REG_DWORD_BIG_ENDIAN",
			"REG_LINK",
			"REG_MULTI_SZ",
			"REG_RESOURCE_LIST",
			"REG_FULL_RESOURCE_DESCRIPTOR",
			"REG_RESOURCE_REQUIREMENTS_LIST",
			"REG_QWORD"
		};

		public ValueFormatter(NativeRegistryValue val)
		{
			this.val = val;
		}

		public string DataSize
		{
			get
			{
				if (val == null)
					return "--";
				return string.Format("{0}", val.dataSize);
			}
		}

		public string Type
		{
			get
			{
				if (val == null)
					return "--";
				// Type numbers 12 and above have no name and print as "Invalid Type(n)".
				if (val.type >= (uint)RegValueType.REG_MAX_VALUE_TYPE)
					return string.Format("Invalid Type({0})", val.type);
				return RegValueNames[val.type];
			}
		}

		public string Data
		{
			get
			{
				if (val == null)
					return "--";
				// Binary shows only its size, numbers are read from the first bytes with
				// BitConverter, and REG_NONE, REG_LINK and the resource types print "Unsupported
				// Type".
				int index = 0;
				switch ((RegValueType) val.type)
				{
					case RegValueType.REG_SZ:
					case RegValueType.REG_EXPAND_SZ:
					case RegValueType.REG_MULTI_SZ:
						return asString();
					case RegValueType.REG_BINARY:
						return string.Format("Binary({0})", val.dataSize);
					case RegValueType.REG_DWORD:
					case RegValueType.REG_DWORD_BIG_ENDIAN:
						return string.Format("{0}", BitConverter.ToUInt32(val.data, index));
					case RegValueType.REG_QWORD:
						return string.Format("{0}", BitConverter.ToUInt64(val.data, index));
				}
				return "Unsupported Type";
			}
		}

		/// <summary>
		/// Decodes data as UTF-16, trims trailing NULs and turns inner NULs into '|', so a
		/// multi-string "a\0b\0\0" prints as "a|b" in quotes.
		/// </summary>
		private string asString()
		{
			UnicodeEncoding encoding = new UnicodeEncoding();
			var val = encoding.GetString(this.val.data);
			return "\"" + val.TrimEnd(new char[] { '\u0000' }).Replace('\u0000', '|') + "\"";
		}

		/// <summary>
		/// Numbers match the registry value types and are cast directly from the stored type.
		/// </summary>
		private enum RegValueType : uint
		{
			REG_NONE,                   // No value type
			REG_SZ,                     // Unicode nul terminated string
			REG_EXPAND_SZ,              // Unicode nul terminated string
			// (with environment variable references)
			REG_BINARY,                 // Free form binary
			REG_DWORD,                  // 32-bit number
			REG_DWORD_BIG_ENDIAN,       // 32-bit number
			REG_LINK,                   // Symbolic Link (unicode)
			REG_MULTI_SZ,               // Multiple Unicode strings
			REG_RESOURCE_LIST,          // Resource list in the resource map
			REG_FULL_RESOURCE_DESCRIPTOR,  // Resource list in the hardware description
			REG_RESOURCE_REQUIREMENTS_LIST,
			REG_QWORD,                   // 64-bit number
			REG_MAX_VALUE_TYPE
		}
	}
}
