/*
 * Builds a map from PE file paths to Windows Installer product ids by walking the registry under
 * HKLM Installer\UserData. The private constructor does all the work. For each subkey of UserData
 * it opens Components; for each component subkey it reads every value. The value name is taken as
 * the product id and the value data as a path, and a pair is kept only if its path passes
 * NormalizePath. GetDllProductIdsMap is the only entry point and returns the collected pairs as an
 * array.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class MsiMiner
    {
        public static DllProductId[] GetDllProductIdsMap()
        {
            try
            {
                // A Win32Exception that escapes the constructor becomes a DesktopServiceException
                // with FAILED_PARSING_MSI_DATABASE. A Win32Exception inside a single component is
                // logged and skipped by SafeMineComponent, so it does not end the scan.
                return AsArray(new MsiMiner().DllProductIds);
            }
            catch (Win32Exception e)
            {
                logger.DebugFormat("Failed GetDllProductIdsMap {0}", e.Message);
                logger.Trace(e.ToString());
                throw new DesktopServiceException(EventCodes.MajorCode.FAILED_PARSING_MSI_DATABASE, EventCodes.MinorCode.NONE);
            }
        }

        private static DllProductId[] AsArray(HashSet<DllProductId> hashset)
        {
            return new List<DllProductId>(hashset).ToArray();
        }

        private MsiMiner()
        {
            DllProductIds = new HashSet<DllProductId>();

            // open UserData key in registry
            using (var userDataKey = OpenUserDataKey())
            {
                // foreach subkey which is the user's sid
                var userSids = userDataKey.GetSubKeyNames();
                foreach (var userSid in userSids)
                {
                    MineUserData(userDataKey, userSid);
                }
            }
        }

        private INativeKey OpenUserDataKey()
        {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData",
                Win32Defs.RegSAM.Read);
        }

        private void MineUserData(INativeKey userDataKey, string subkeyName)
        {
            using (var userSidKey = userDataKey.OpenSubKey(subkeyName, Win32Defs.RegSAM.Read))
            {
                // A using statement accepts a null key, so this early return disposes nothing.
                if (userSidKey == null)
                {
                    logger.WarnFormat("MineUserData: Couldn't open key {0}", subkeyName);
                    return;
                }
                // Components is opened outside a using statement and disposed in the finally
                // block, whether or not mining throws. A SID key with no Components subkey is
                // skipped.
                var compKey = userSidKey.OpenSubKey("Components", Win32Defs.RegSAM.Read);
                try
                {
                    if (compKey != null)
                    {
                        var componentIds = compKey.GetSubKeyNames();
                        foreach (var componentId in componentIds)
                        {
                            SafeMineComponent(compKey, componentId);
                        }
                    }
                }
                finally
                {
                    if (compKey != null)
                    {
                        compKey.Dispose();
                    }
                }
            }
        }

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MsiMiner));

        private void SafeMineComponent(INativeKey componentsKey, string componentId)
        {
            try
            {
                MineComponent(componentsKey, componentId);
            }
            catch (Win32Exception e)
            {
                logger.WarnFormat("Failed mining component {0} : {1}", componentId, e);
            }
        }

        private void MineComponent(INativeKey componentsKey, string componentId)
        {
            using (var componentKey = componentsKey.OpenSubKey(componentId, Win32Defs.RegSAM.Read))
            {
                if (componentKey == null)
                {
                    logger.WarnFormat("Failed mining component {0}", componentId);
                    return;
                }
                // Values are read by index from 0 to NumValues - 1, and each value becomes one
                // candidate product id and path pair.
                for (int i = 0; i < componentKey.NumValues; i++)
                {
                    var value = componentKey.GetValue(i);
                    MineValue(value);
                }
            }
        }

        private void MineValue(NativeRegistryValue value)
        {
            string productId = value.name;
            string compValue = NativeRegistryValue.AsString(value);

            string dllPath = NormalizePath(compValue);
            if (dllPath == null)
            {
                return;
            }

            var dllProductId = new DllProductId() { DllPath = dllPath, ProductId = productId };
            logger.VerboseFormat("DllPath {0} ProductId {1}", dllProductId.DllPath, dllProductId.ProductId);
            DllProductIds.Add(dllProductId);
        }

        private string NormalizePath(string path)
        {
            // Only data ending with one of FileExtensions.PeExtensions, compared ignoring case, is
            // considered further. For example, ".DLL" matches ".dll" if that extension is listed.
            if (!HasPeFileExtension(path))
            {
                return null;
            }
            
            // Example: "C?\Windows\app.dll" becomes "C:\Windows\app.dll". Replace changes every
            // '?' in the string, and a path taken this way skips the IsDosPath check.
            if (path[1] == '?')
            {
                return path.Replace('?', ':');
            }

            // Any other path is kept only when PathUtils.IsDosPath accepts it; otherwise the value
            // is dropped.
            if (!PathUtils.IsDosPath(path))
            {
                return null;
            }
            return path;
        }

        private bool HasPeFileExtension(string path)
        {
            foreach (string ext in FileExtensions.PeExtensions)
            {
                if (path.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private HashSet<DllProductId> DllProductIds { get; set; }
    }
}
