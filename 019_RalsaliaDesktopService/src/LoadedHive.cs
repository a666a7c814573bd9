/*
 * Loads a registry hive file under a subkey of HKEY_LOCAL_MACHINE for the lifetime of a LoadedHive
 * and unloads it on Dispose. Before loading, any hive already mounted at that subkey is unloaded,
 * and UnloadAllMirageHives does the same for every path in Constants.MirageHiveKeyPaths. On
 * Windows XP the plain registry unload is used; elsewhere a failed unload falls back to a forced
 * one. If unloading still fails, or the key remains afterwards, Dispose throws
 * RebootRequiredException.
 */
using System;
using System.ComponentModel;
using Microsoft.Win32;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;

namespace Ralsalia.Desktop.Service
{
    public class LoadedHive : ILoadedHive
    {
        private static ILogger logger = LogFactory.GetLogger(typeof (LoadedHive));
        private string subKey;
        private IWin32Registry registry = T.Self.GetWin32Registry();
        /// <summary>
        /// Cleared when no file is given, which makes Dispose a no-op.
        /// </summary>
        private bool shouldUnload = true;

        public LoadedHive(string subKey, string filePath)
        {
            // A null filePath loads nothing and leaves subKey unset.
            if (filePath == null)
            {
                shouldUnload = false;
                return;
            }
            this.subKey = subKey;
            // Clearing first means RegLoadKey does not meet a hive left at the same subkey.
            SafeClearPathForKey(subKey);
            logger.InfoFormat("Loading hive file {0}, subkey {1}, ", filePath, subKey);
            registry.RegLoadKey(Win32Defs.HKEY_LOCAL_MACHINE, subKey, filePath);
        }

        public static void UnloadAllMirageHives()
        {
            foreach (var subKey in Constants.MirageHiveKeyPaths)
            {
                SafeClearPathForKey(subKey);
            }
        }

        private static void SafeClearPathForKey(string subKey)
        {
            // A successful unload means a hive was still mounted, hence the warning. The two
            // caught exception types are only traced because the key may simply not be loaded; any
            // other exception propagates.
            try
            {
                UnloadKey(subKey);
                logger.WarnFormat("Found old key loaded: {0}", subKey);
            }
            catch (Win32Exception ex)
            {
                logger.TraceFormat("Failed to unload key {0} -- might not have been loaded, win32 error: {1}", subKey, ex.Message);
            }
            catch (UtilityWrapper.UtilityWrapperException ex)
            {
                logger.TraceFormat("Failed to unload key {0} -- might not have been loaded, utility error: {1}", subKey, ex.Message);
            }
        }

        private static void UnloadKey(string subKey)
        {
            logger.DebugFormat("Unloading hive from key: {0}", subKey);
            if (IsXp())
            {
                RegUnloadKey(subKey);
            }
            else
            {
                Win7UnloadKey(subKey);
            }
        }

        private static void RegUnloadKey(string subKey)
        {
            T.Self.GetWin32Registry().RegUnLoadKey(Win32Defs.HKEY_LOCAL_MACHINE, subKey);
        }

        private static void Win7UnloadKey(string subKey)
        {
            try
            {
                RegUnloadKey(subKey);
            }
            catch (Win32Exception ex)
            {
                // It's a bug that http://support.microsoft.com/kb/974883 refers to.
                // So we'll try to unload it anyway as a last resort.
                logger.TraceFormat("Win7UnloadKey Failed to unload key {0} -- might not have been loaded, win32 message: {1}", subKey, ex.Message);
                // Only a Win32Exception triggers the forced unload; any failure from
                // ForceUnloadHive itself propagates to the caller.
                T.Self.ForceUnloadHive(subKey);
            }
        }

        private static bool IsXp()
        {
            // Major version 5 is treated as XP; every other version takes the Win7UnloadKey path.
            return T.Self.GetOsVersion().Version.Major == 5;
        }

        /// <summary>
        /// Unload errors of any type are turned into RebootRequiredException, and so is a key that
        /// can still be opened for reading after the unload.
        /// </summary>
        public void Dispose()
        {
            if (!shouldUnload)
            {
                return;
            }
            try
            {
                UnloadKey(subKey);
            }
            catch (Exception ex)
            {
                logger.TraceFormat("Failed to unload key {0}, error message: {1}. Asking for reboot", subKey, ex.Message);
                throw new RebootRequiredException(RebootRequestType.NeedSystemBoot,
                    string.Format("Failed to unload {0}, reboot required", subKey));
            }
            if (KeyExists(subKey))
            {
                logger.WarnFormat("After unloading hive, key {0} still exists. Asking for reboot.", subKey);
                throw new RebootRequiredException(RebootRequestType.NeedSystemBoot,
                    string.Format("Key exists after unload {0}, reboot required", subKey));
            }
        }

        private bool KeyExists(string subKey)
        {
            using (var key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, subKey, Win32Defs.RegSAM.Read))
            {
                // The handle is disposed by the using block; only whether the key opened matters.
                return key != null;
            }
        }
    }
}
