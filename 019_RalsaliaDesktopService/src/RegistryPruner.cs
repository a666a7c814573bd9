/*
 * Deletes registry values and then keys under HKEY_LOCAL_MACHINE, with each path taken from a
 * HiveDeleteList and joined to a base key. Prune runs every value deletion before any key
 * deletion. Each single deletion goes through a Safe wrapper that first polls the quit event and
 * then turns a Win32Exception into a warning in the logger and the event log, so one failed item
 * does not stop the rest. Keys, and parent keys, that cannot be opened are skipped without any
 * message.
 */
namespace Ralsalia.Desktop.Service
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;

    using Ralsalia.Common;
    using Ralsalia.Common.Logger;
    using Ralsalia.Desktop.Common;

    public class RegistryPruner
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RegistryPruner));
        private static readonly IEventLogger eventLogger = T.Self.GetEventLogger();

        public static void Prune(string baseKey, HiveDeleteList deleteList)
        {
            // Values go first because a key is only removed when it holds no values. Clearing the
            // listed values first lets a key whose listed values were its only ones pass that test
            // when its turn comes.
            PruneValues(baseKey, deleteList.values);
            PruneKeys(baseKey, deleteList.keys);
        }

        private static void PruneValues(string baseKey, IEnumerable<ValuePath> values)
        {
            foreach (var valuePath in values)
            {
                SafeDeleteValue(PathUtils.FullPath(baseKey, valuePath.KeyPath), valuePath.ValueName);
            }
        }

        private static void PruneKeys(string baseKey, IEnumerable<string> keys)
        {
            foreach (var key in keys)
            {
                SafeDeleteKey(PathUtils.FullPath(baseKey, key));
            }
        }

        private static void DeleteValue(string keyPath, string valueName)
        {
            using (var key = OpenSubKey(keyPath))
            {
                if (key == null)
                {
                    return;
                }

                key.DeleteValue(valueName);
            }
        }

        private static void SafeDeleteValue(string keyPath, string valueName)
        {
            // The quit event is polled before each deletion and outside the try, so whatever that
            // call raises is not caught by the Win32Exception handler below.
            T.Self.GetQuitEvent().CheckQuitEvent();
            try
            {
                DeleteValue(keyPath, valueName);
            }
            catch (Win32Exception w32Exception)
            {
                string messageToLog = String.Format(
                    "Failed to delete value '{0}' of key '{1}', message: {2}",
                    valueName,
                    keyPath,
                    w32Exception.Message);
                logger.WarnFormat("{0}", messageToLog);
                logger.DebugFormat("Stack Trace: {0}", new StackTrace(w32Exception));
                eventLogger.Log(
                    EventLogEntryType.Warning,
                    EventCodes.MajorCode.DESKTOP_SERVICE_GENERAL_ERROR,
                    EventCodes.MinorCode.NONE,
                    messageToLog);
            }
        }

        private static void DeleteKey(string keyPath)
        {
            var parentKey = PathUtils.DirName(keyPath);
            var keyToDelete = PathUtils.FileName(keyPath);

            // The parent is opened because the delete is issued on the parent, using the last path
            // segment as the subkey name.
            using (var key = OpenSubKey(parentKey))
            {
                if (key == null)
                {
                    return;
                }

                // A key that still has any value, or that cannot itself be opened, is left in
                // place. Its subkeys are not counted by this test.
                if (ShouldDelete(keyPath))
                {
                    key.DeleteSubKey(keyToDelete);
                }
            }
        }

        private static bool ShouldDelete(string keyPath)
        {
            using (var key = OpenSubKey(keyPath))
            {
                if (key == null)
                {
                    return false;
                }

                return key.NumValues == 0;
            }
        }

        private static void SafeDeleteKey(string keyPath)
        {
            T.Self.GetQuitEvent().CheckQuitEvent();
            try
            {
                DeleteKey(keyPath);
            }
            catch (Win32Exception w32Exception)
            {
                string messageToLog = String.Format(
                    "Failed to delete subkey '{0}', message: {1}",
                    keyPath,
                    w32Exception.Message);
                logger.WarnFormat("{0}", messageToLog);
                logger.DebugFormat("Stack Trace: {0}", new StackTrace(w32Exception));
                eventLogger.Log(
                    EventLogEntryType.Warning,
                    EventCodes.MajorCode.DESKTOP_SERVICE_GENERAL_ERROR,
                    EventCodes.MinorCode.NONE,
                    messageToLog);
            }
        }

        /// <summary>
        /// All access is requested both for the deletions and for the value count check. Every path
        /// is taken relative to HKEY_LOCAL_MACHINE.
        /// </summary>
        private static INativeKey OpenSubKey(string keyPath)
        {
            return T.Self.OpenNativeKey(
                Win32Defs.HKEY_LOCAL_MACHINE,
                keyPath,
                Win32Defs.RegSAM.AllAccess);
        }
    }
}
