/*
 * Runs as a console program that reads an XML instruction file listing driver packages and applies
 * them to an offline image volume. Main configures logging, requires exactly one argument, sets up
 * the world and passes the path to OfflinePrepareDriverStore. Go opens the hint pipe and announces
 * this process, deserializes the instructions into packagesToHandle, loads the driver store
 * library, then runs install, unpublish, publish and uninstall in that fixed order. Each
 * per-package call catches its own exception and sets failedDriverOperation, so one bad package
 * does not stop the rest, and the flag becomes exit code 1.
 */
using System;
using System.IO;

using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using log4net;

namespace Ralsalia.Desktop.Shims.DriverStoreUtil
{
    public class DriverStoreUtil
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (DriverStoreUtil));

        /// <summary>
        /// Filled by ReadInstructionsFile; every later step reads it, so it must be set before
        /// LoadDriverStoreLibrary and the four package passes.
        /// </summary>
        private DriverStorePackages packagesToHandle;
        /// <summary>
        /// Stays null until OpenDriverBypass runs; CloseDriverBypass checks for null, so a failure
        /// before the pipe exists skips the end announcement.
        /// </summary>
        private IHintPipe hintPipe;
        /// <summary>
        /// Set by any failed package operation or by an exception escaping Go, and never cleared,
        /// so a single failure makes the run return 1.
        /// </summary>
        private bool failedDriverOperation;

        public static int Main(string[] args)
        {
            string logConfigFilePath = LogAdapter.GetLog4NetConfigFilePath();
            log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(logConfigFilePath));

            // Any count other than one, including zero, prints usage and returns -1 before the
            // world is set up.
            if (args.Length != 1)
            {
                Usage(args);
                return -1;
            }

            string pathPrefix = args[0];
            // Runs before the instance is created, so the world set here is in place for every
            // T.Self call that follows.
            InitializeWorld();

            var self = new DriverStoreUtil();
            return self.OfflinePrepareDriverStore(pathPrefix);
        }

        private static void InitializeWorld()
        {
            T.SetWorld(new Real());
            Real.CreateBasicSingletons();
        }

        public int OfflinePrepareDriverStore(String path)
        {
            SafeGo(path);

            // 0 means every package call succeeded; 1 covers both a per-package failure and an
            // exception that stopped Go partway.
            if (failedDriverOperation)
            {
                return 1;
            }

            return 0;
        }

        private void SafeGo(String path)
        {
            try
            {
                Go(path);
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Failed to handle driver packages: {0}", e);
                failedDriverOperation = true;
            }
            finally
            {
                // Runs whether Go finished, threw before the pipe was opened, or threw midway, so
                // the announced process id is withdrawn in each case.
                CloseDriverBypass();
            }

            return;
        }

        private void Go(String path)
        {
            /* Open the bypass before attempting any driver operations.
             */
            OpenDriverBypass();

            // An exception here skips every later step; SafeGo records it and the run returns 1.
            ReadInstructionsFile(path);
            logger.InfoFormat("Starting driver store util. LibPath: {0},  OfflineImageArea: {1}, IsFuture64: {2}",
                                packagesToHandle.DriverStoreDllPath,
                                packagesToHandle.OfflineImageAreaVolumePath,
                                packagesToHandle.IsFutureSystem64);
            // Loaded before any package pass, since all four passes call into it.
            LoadDriverStoreLibrary();

            /* Offline-handling order:
             * 1. Install the new driver packages.
             * 2. Unpublish driver packages that the new ones replace
             * 3. Publish the new packages
             * 4. Uninstall the old replaced packages
             */

            InstallOfflinePackages();
            UnpublishOfflinePackages();
            PublishOfflinePackages();
            UninstallOfflinePackages();
        }

        private void CloseDriverBypass()
        {
            /* Tell the driver that this process is ended.
             */
            if (hintPipe == null)
                return;

            try
            {
                // The id -1 carries the end notice; a failure here is only logged, so Dispose
                // below still runs.
                hintPipe.AnnounceAuxiliaryPid(-1);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to announce process end to the driver: {0}", e);
            }
            finally
            {
                hintPipe.Dispose();
            }
        }

        private void OpenDriverBypass()
        {
            hintPipe = T.Self.CreateHintPipe();
            hintPipe.Connect("\\MirageNewHintPort");
            // The real process id is sent right after connecting and before any driver operation,
            // which is the order Go relies on.
            hintPipe.AnnounceAuxiliaryPid(T.Self.GetCurrentProcessId());
        }

        private void ReadInstructionsFile(String instructionsFilePath)
        {
            packagesToHandle = T.Self.XmlDeserializeObject<DriverStorePackages>(instructionsFilePath);
        }

        private void LoadDriverStoreLibrary()
        {
            T.Self.LoadDriverStoreLib(packagesToHandle.DriverStoreDllPath);
        }

        private void InstallOfflinePackages()
        {
            // A list absent from the instructions leaves this null, so the pass is skipped instead
            // of throwing; the other three passes use the same guard.
            if (packagesToHandle.InstallPackages == null)
                return;

            foreach (SingleDriverStorePackage installPackage in packagesToHandle.InstallPackages) 
                SafeInstallDriver(installPackage);
        }

        private void SafeInstallDriver(SingleDriverStorePackage installPackage)
        {
            try
            {
                // Install passes IsInbox and the image's IsFutureSystem64 flag; publish and
                // unpublish pass only the volume and INF path.
                T.Self.OfflineInstallDriverPackage(packagesToHandle.OfflineImageAreaVolumePath, installPackage.InfPath, installPackage.IsInbox, packagesToHandle.IsFutureSystem64);
            }
            catch (Exception e)
            {
                // The flag is set but the loop goes on, so later packages and later passes still
                // run.
                failedDriverOperation = true;
                logger.WarnFormat("Failed installing driver {0} (isInbox {1}): {2}",
                                    installPackage.InfPath,
                                    installPackage.IsInbox,
                                    e);
            }
        }

        private void PublishOfflinePackages()
        {
            if (packagesToHandle.PublishPackages == null)
                return;

            foreach (SingleDriverStorePackage publishPackage in packagesToHandle.PublishPackages)
                SafePublishOfflinePackage(publishPackage);
        }

        private void SafePublishOfflinePackage(SingleDriverStorePackage publishPackage)
        {
            try
            {
                T.Self.OfflinePublishInboxDriver(packagesToHandle.OfflineImageAreaVolumePath, publishPackage.InfPath);
            }
            catch (Exception e)
            {
                failedDriverOperation = true;
                logger.WarnFormat("Failed publishing driver {0} : {1}",
                                    publishPackage.InfPath,
                                    e);
            }
        }

        private void UnpublishOfflinePackages()
        {
            if (packagesToHandle.UnpublishPackages == null)
                return;

            foreach (SingleDriverStorePackage unpublishPackage in packagesToHandle.UnpublishPackages)
                SafeUnpublishOfflinePackage(unpublishPackage);
        }

        private void SafeUnpublishOfflinePackage(SingleDriverStorePackage unpublishPackage)
        {
            try
            {
                T.Self.OfflineUnpublishInboxDriver(packagesToHandle.OfflineImageAreaVolumePath, unpublishPackage.InfPath);
            }
            catch (Exception e)
            {
                failedDriverOperation = true;
                logger.WarnFormat("Failed unpublishing driver {0} : {1}",
                                    unpublishPackage.InfPath,
                                    e);
            }
        }

        private void UninstallOfflinePackages()
        {
            if (packagesToHandle.UninstallPackages == null)
                return;

            foreach (SingleDriverStorePackage uninstallPackage in packagesToHandle.UninstallPackages)
                SafeUninstallPackage(uninstallPackage);
        }

        private void SafeUninstallPackage(SingleDriverStorePackage uninstallPackage)
        {
            try
            {
                // Uninstall passes IsInbox but not IsFutureSystem64, unlike install.
                T.Self.OfflineUninstallDriverPackage(packagesToHandle.OfflineImageAreaVolumePath, uninstallPackage.InfPath, uninstallPackage.IsInbox);
            }
            catch (Exception e)
            {
                failedDriverOperation = true;
                logger.WarnFormat("Failed uninstalling driver {0} (isInbox {1}): {2}",
                                    uninstallPackage.InfPath,
                                    uninstallPackage.IsInbox,
                                    e);
            }
        }

        private static void Usage(String[] args)
        {
            Console.Error.WriteLine("Usage: <path>");
            // Joins the arguments with commas, so a call with no arguments logs an empty list.
            logger.ErrorFormat("Bad usage: {0}", String.Join(", ", args));
        }
    }
}
