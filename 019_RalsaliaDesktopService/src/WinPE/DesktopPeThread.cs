/*
 * Runs the desktop service under Windows PE. SafeRun sets up the environment objects, loads the
 * mini-filter and assigns the future OS volume letter unless a registry flag marks the environment
 * ready. It then starts the desktop service thread, waits for it to end and restarts the device.
 * An exception in any step is logged and ends SafeRun, so the restart is skipped whenever an
 * earlier step throws.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Management;
using System.Collections;

using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;


using System.Xml.Serialization;
using System.Diagnostics;
using Ralsalia.Common.Logger;
using Ralsalia.Common.DesktopUtils;

using CommonConst = Ralsalia.Common.Constants;

using static Ralsalia.Common.Manifest.ManifestOperations;
using Ralsalia.Common.Resources;
using Ralsalia.Common;
using Ralsalia.Agent;
using System.Security.Principal;
using Ralsalia.Common.SerializedObjects;



namespace Ralsalia.Desktop.Service.WinPE
{
    public class DesktopPeThread
    {
        private static Ralsalia.Common.Logger.ILogger logger = Ralsalia.Common.Logger.LogFactory.GetLogger(typeof(DesktopPeThread));

        private DesktopThreadBegetter threadBegetter;
        private IDesktopService desktopService;

        public void SafeRun()
        {
            try
            {
                InitializeRealWorld();
                LoadMiniFilterDriver();

                PrepareWinPe();

                CreateDesktopServiceThread();
                // Blocks until the service thread ends, so the restart only happens afterwards.
                threadBegetter.Join();

                RestartDevice();
            }
            catch (Exception e)
            {
                // Guards logging inside the catch, which must not throw again.
                if (logger != null)
                {
                    logger.ErrorFormat("Caught exception on start, Error: {0}. Stack: {1}", e.Message, e.StackTrace);
                }
            }
        }

        private static void RestartDevice()
        {
            logger.Debug("Starting restart flow");
            T.Self.GetWindowsRestarter().ExecuteRestart(true);
        }

        private void PrepareWinPe()
        {
            // When the flag is true, the volume letter is assumed to be already in place and is
            // not assigned again.
            if (IsWinPeVolumeEnvReady())
            {
                return;
            }

            TryToSetFutureOsVolumeLetter();            
        }

        private static void TryToSetFutureOsVolumeLetter()
        {
            // A false result is logged and otherwise ignored, so startup continues without the
            // letter.
            if (!T.Self.AssignLetterToFutureOsVolume())
            {
                logger.Info("Desired OS drive letter is not assigned to any volume");
                return;
            }

            logger.Trace("Desired OS drive letter was assigned");
        }

        private bool IsWinPeVolumeEnvReady()
        {
            string registryKeyPath = PathUtils.FullPath("HKEY_LOCAL_MACHINE", "software",
                "\\Ralsalia\\Mirage Desktop Service");
            // If the key is missing, Registry.GetValue returns null, and Convert.ToBoolean turns
            // null into false, which here equals the default.
            return GetRegistryBoolWithoutSingletons(registryKeyPath
                , "BareMetalEnvironmentReady", false);
        }

        /// <summary>
        /// Reads the registry directly through Microsoft.Win32.Registry. Text that
        /// Convert.ToBoolean cannot read, such as "yes", throws, is logged and gives defaultValue.
        /// </summary>
        private bool GetRegistryBoolWithoutSingletons(string keyPath, string valueName, bool defaultValue)
        {
            try
            {
                return Convert.ToBoolean(Registry.GetValue(keyPath, valueName, defaultValue));
            }
            catch (Exception e)
            {
                logger.WarnFormat("Unable to get registry value {0} in key {1}. Error: {2}", valueName, keyPath, e.Message);
                return defaultValue;
            }
        }

        private void LoadMiniFilterDriver()
        {
            var win32Api = T.Self.GetWin32Api();
            win32Api.FilterLoad("Mirage");
        }

        protected void InitializeRealWorld()
        {
            // The instance is not kept; the constructor's work is all that is used.
            new RealForWinPe();
        }

        private void CreateDesktopServiceThread()
        {
            threadBegetter = new DesktopThreadBegetter();
            desktopService = threadBegetter.CreateThread();
        }
    }
}
