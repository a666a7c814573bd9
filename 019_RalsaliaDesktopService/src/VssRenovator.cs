/*
 * Attempts to repair the Volume Shadow Copy setup in a fixed sequence. It first removes subkeys
 * under an EventSystem subscriptions registry key, then stops the vss and swprv services. It then
 * registers a series of DLLs through VssRenovatorWrappers, running vssvc.exe /register partway
 * through. Every step catches and logs its own failure, so later steps run regardless. FixVss
 * builds a fresh instance per call because allFailed is instance state. It returns true if any
 * service stop, DLL registration or vssvc run succeeded; the registry step never counts.
 */
using System;

using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;


namespace Ralsalia.Desktop.Service
{
    public class VssRenovator
    {
        private const string EventsSubscriptionsKey = @"SOFTWARE\Microsoft\EventSystem\{26c409cc-ae86-11d1-b616-00805fc79216}\Subscriptions";

        /// <summary>
        /// Limit in seconds, read from configuration once per instance and applied separately to
        /// each DLL registration and to the vssvc run.
        /// </summary>
        int fixVssTimeout;
        /// <summary>
        /// Starts true and is only ever cleared, by MarkSuccess, so one success anywhere makes
        /// FixVss return true.
        /// </summary>
        bool allFailed = true;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VssRenovator));

        private VssRenovator()
        {
            fixVssTimeout = T.Self.GetConfiguration().GetConfigInt("vssFixSingleOperationTimeoutInSeconds");
        }

        public static bool FixVss()
        {
            return new VssRenovator().Go();
        }

        /// <summary>
        /// The registry cleanup runs before the critical operations; its outcome is only logged and
        /// does not affect the result.
        /// </summary>
        private bool Go()
        {
            DeleteEventSystemRegistryKey();
            return PerformCriticalOperations();
        }

        private bool PerformCriticalOperations()
        {
            StopServices();
            RegisterDlls();
            return !allFailed;
        }

        private void DeleteEventSystemRegistryKey()
        {
            try
            {
                logger.InfoFormat("DeleteEventSystemRegistryKey: Deleting registry key {0}", EventsSubscriptionsKey);
                T.Self.NukeRegistrySubkeys(EventsSubscriptionsKey);
            }
            catch (Exception ex)
            {
                logger.InfoFormat("DeleteEventSystemRegistryKey: Deleting key failed for {0}. exception:{1}", EventsSubscriptionsKey, ex.Message);
            }
        }

        private void StopServices()
        {
            StopSingleService("vss");
            StopSingleService("swprv");
        }

        /// <summary>
        /// A stop counts as a success only if StopService returns without throwing. A failure is
        /// logged as a warning and skipped.
        /// </summary>
        private void StopSingleService(string serviceName)
        {
            try
            {
                logger.InfoFormat("StopSingleService: Stopping service {0}", serviceName);
                T.Self.StopService(serviceName);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("StopSingleService: Failed stopping service {0}. exception:{1}", serviceName, ex.Message);
                return;
            }
            MarkSuccess();
        }

        /// <summary>
        /// Runs the wrapper action through RunTillQuit with the configured timeout. It counts as a
        /// success only if RunTillQuit itself does not throw, reports no exception through its out
        /// parameter, and does not time out. action.Method.Name, e.g. "RegisterOle32", identifies
        /// the DLL in the logs.
        /// </summary>
        private void RegisterSingleDll(Action action)
        {
            logger.InfoFormat("RegisterSingleDll: Registering dll {0}", action.Method.Name);
            Exception exception = null;
            bool timeout;
            try
            {
                timeout = T.Self.RunTillQuit(action, TimeSpan.FromSeconds(fixVssTimeout), out exception);
            }
            catch (Exception ex)
            {
                logger.InfoFormat("RegisterSingleDll: RunTillQuit failed for {0}. exception:{1}", action.Method.Name, ex.Message);
                return;
            }
            // ExceptionOccurred runs first, so an inner exception is always logged, even when a
            // timeout also happened.
            if (ExceptionOccurred(action, exception) || timeout)
            {
                return;
            }
            MarkSuccess();
        }

        private static bool ExceptionOccurred(Action action, Exception runTillQuitInnerException)
        {
            if (runTillQuitInnerException != null)
            {
                logger.InfoFormat("RegisterSingleDll: RunTillQuit failed for {0}. Inner exception:{1}", action.Method.Name, runTillQuitInnerException.Message);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The steps run one after another in this order, whatever the earlier ones returned.
        /// </summary>
        private void RegisterDlls()
        {
            RegisterSingleDll(VssRenovatorWrappers.RegisterOle32);
            RegisterSingleDll(VssRenovatorWrappers.RegisterOleaut32);
            RegisterSingleDll(VssRenovatorWrappers.RegisterEventcls);
            RegisterSingleDll(VssRenovatorWrappers.RegisterVssPs);
            ExecuteVssvc();
            RegisterSingleDll(VssRenovatorWrappers.RegisterSwprv);
            RegisterSingleDll(VssRenovatorWrappers.RegisterEs);
            RegisterSingleDll(VssRenovatorWrappers.RegisterStdprov);
            RegisterSingleDll(VssRenovatorWrappers.RegisterMsXml);
            RegisterSingleDll(VssRenovatorWrappers.RegisterMsXml3);
            RegisterSingleDll(VssRenovatorWrappers.RegisterMsXml4);
        }

        private void ExecuteVssvc()
        {
            try
            {
                UnsafeExecuteVssvc();
            }
            catch (Exception ex)
            {
                logger.WarnFormat("ExecuteVssvc: Failed executing with exception {0}", ex.Message);
            }
        }

        /// <summary>
        /// Counts as a success only with no timeout and exit code 0. Exceptions propagate to
        /// ExecuteVssvc, which logs them.
        /// </summary>
        private  void UnsafeExecuteVssvc()
        {
            int exitCode;
            bool timeout = T.Self.ShellExecuteTillQuit(GetVssvcFullPath(), "/register", TimeSpan.FromSeconds(fixVssTimeout), out exitCode);
            logger.DebugFormat("SafeExecuteVssvc: Ran {0} {1} returned with exitcode {2}, timeout:{3}", GetVssvcFullPath(), "/register", exitCode, timeout);
            if (timeout || exitCode != 0)
            {
                return;
            }
            MarkSuccess();
        }

        /// <summary>
        /// Builds the path to vssvc.exe in the system directory given by the path lore.
        /// </summary>
        private static string GetVssvcFullPath()
        {
            IPathLore pathLore = T.Self.GetPathLore();
            return Ralsalia.Common.PathUtils.FullPath(pathLore.GetPath(SpecialPath.SystemDir), "vssvc.exe");
        }

        private void MarkSuccess()
        {
            allFailed = false;
        }
    }
}
